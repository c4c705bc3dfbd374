namespace RewizorSerwis.Model;

/// <summary>Firma (baza) na serwerze SQL.</summary>
public sealed class Podmiot
{
    public string Baza { get; init; } = "";
    public ProgramInsert Program { get; init; }
    public string Nazwa { get; init; } = "";
    public string Nip { get; init; } = "";
    public string Ksiegowosc { get; init; } = "";

    /// <summary>Czy na firmie da się pracować (księgi rachunkowe).</summary>
    public bool Zgodny { get; init; }

    /// <summary>Powód pominięcia firmy.</summary>
    public string Uwaga { get; init; } = "";

    /// <summary>NIP i księgowość firmy; pusty, gdy żadnego z nich nie ma.</summary>
    public string Szczegoly => string.Join(" · ", new[] { Nip.Length > 0 ? "NIP " + Nip : "", Ksiegowosc }.Where(s => s.Length > 0));

    public override string ToString() => string.IsNullOrWhiteSpace(Nazwa) ? Baza : $"{Nazwa} ({Baza})";
}

/// <summary>Operator (użytkownik programu) w bazie firmy.</summary>
public sealed record Operator(string Id, string Login, string Nazwa)
{
    public override string ToString() => string.IsNullOrWhiteSpace(Nazwa) ? Login : $"{Login} - {Nazwa}";
}

/// <summary>Firmy programu na serwerze: zgodne, pominięte z powodem i liczba przejrzanych baz.</summary>
public sealed record WynikPrzegladu(IReadOnlyList<Podmiot> Zgodne, IReadOnlyList<Podmiot> Pominiete, int WszystkichBaz);
