namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Jeden wiersz dziennika operacji.
/// </summary>
public sealed record WierszDziennika(int Id, string Konto, int IdPola, string Pozycja, string Funkcja, bool Korygujaco);

/// <summary>
/// Jedna operacja dodania lub usunięcia wierszy na jednym sprawozdaniu.
/// </summary>
public sealed class OperacjaUmiejscowienia
{
    /// <summary>
    /// These defaults are filled at creation. Values read back from storage replace them through
    /// init.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Czas { get; init; } = DateTime.Now;
    public string KontoWindows { get; init; } = Environment.UserName;

    public required RodzajOperacji Rodzaj { get; init; }
    public required string Serwer { get; init; }
    public required string Baza { get; init; }
    public required string Operator { get; init; }
    public required int IdRoku { get; init; }
    public required string Rok { get; init; }
    public required int IdSprawozdania { get; init; }
    public required string Sprawozdanie { get; init; }

    /// <summary>
    /// Typ formularza sprawozdania, potrzebny do odtworzenia kontekstu sprawozdania.
    /// </summary>
    public int TypSprawozdania { get; init; }

    public required List<WierszDziennika> Wiersze { get; init; }
    /// <summary>
    /// The only mutable property. It is set when this operation is undone, and Opis then ends with
    /// "COFNIĘTA".
    /// </summary>
    public Guid? CofnietaPrzez { get; set; }

    /// <summary>
    /// Operacja, którą ta operacja cofa.
    /// </summary>
    public Guid? Cofa { get; init; }

    public KontekstSprawozdania Kontekst => new(IdRoku, Rok, IdSprawozdania, Sprawozdanie, TypSprawozdania);

    /// <summary>
    /// One row gives "wiersz", and any other count, including 0, gives "wierszy".
    /// </summary>
    public string Opis => $"{Czas:dd.MM.yyyy HH:mm} · {(Rodzaj == RodzajOperacji.Dodanie ? "dodanie" : "usunięcie")} · " +
        $"{Wiersze.Count} {(Wiersze.Count == 1 ? "wiersz" : "wierszy")} · {Sprawozdanie} {Rok} · {Operator}" +
        (Cofa is not null ? " · (cofnięcie)" : "") + (CofnietaPrzez is not null ? " · COFNIĘTA" : "");

    public override string ToString() => Opis;
}
