using RewizorSerwis.Demo;

namespace RewizorSerwis.Model;

/// <summary>Praca w jednej bazie: program, serwer, podmiot i operator z logowania.</summary>
public sealed class Sesja
{
    /// <summary>Przy <paramref name="zapisFolder"/> = false sesja powstaje bez zapisu do folderu.</summary>
    public Sesja(ProgramInsert program, DaneSerwera serwer, InformacjaSerwera informacjaSerwera,
        Podmiot podmiot, Operator @operator, bool zapisFolder = true)
    {
        Program = program;
        Serwer = serwer;
        InformacjaSerwera = informacjaSerwera;
        Podmiot = podmiot;
        Operator = @operator;
    }

    public ProgramInsert Program { get; }
    public DaneSerwera Serwer { get; }
    public InformacjaSerwera InformacjaSerwera { get; }
    public Podmiot Podmiot { get; }
    public Operator Operator { get; }

    public bool WeryfikujCertyfikat { get; init; }

    /// <summary>Wersja bilansu wybrana przy firmie w biurze; null, gdy nie wybiera się jej przy firmie.</summary>
    public WersjaBilansu? WersjaBilansu { get; init; }

    public string NazwaProgramu => Program.Nazwa();

    /// <summary>Sesja na danych demonstracyjnych - każdą taką sesję DaneDemo zakłada na serwerze <see cref="DaneDemo.SerwerDemo"/>.</summary>
    public bool Demo => Serwer.Serwer == DaneDemo.SerwerDemo;
}
