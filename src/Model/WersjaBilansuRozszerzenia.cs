namespace RewizorSerwis.Model;

/// <summary>Wersje bilansu: nazwy i wartości parametru raportu.</summary>
public static class WersjaBilansuRozszerzenia
{
    public static IReadOnlyList<WersjaBilansu> Wszystkie { get; } = Enum.GetValues<WersjaBilansu>();

    /// <summary>Nazwa sprawozdania (w GT: sf_Nazwa w sf_Sprawozdanie).</summary>
    public static string Nazwa(this WersjaBilansu wersja) => wersja switch
    {
        WersjaBilansu.Mikro => "Bilans dla jednostek mikro",
        WersjaBilansu.Male => "Bilans dla jednostek małych",
        _ => "Bilans",
    };

    /// <summary>Czy wersję bilansu wybiera się przy firmie (GT / Navireo); nexo bierze ją z parametrów okresu.</summary>
    public static bool PrzyFirmie(this ProgramInsert program) => program.SchematGT();

    /// <summary>Wartość parametru WersjaBilansu: w GT nazwa sprawozdania, w nexo id definicji bilansu.</summary>
    public static string WartoscParametru(this WersjaBilansu wersja, ProgramInsert program) =>
        program.SchematGT() ? wersja.Nazwa() : wersja switch
        {
            WersjaBilansu.Mikro => "101",
            WersjaBilansu.Male => "102",
            _ => "100",
        };
}
