namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Funkcje, pod które daje się podpinać konta w pozycjach bilansu i rachunku wyników.
/// Drugie pole to nazwa wyświetlana.
/// </summary>
public static class Funkcje
{
    public static readonly IReadOnlyList<(string Kod, string Nazwa)> Wszystkie =
    [
        ("SaldoWn", "Saldo Wn"),
        ("SaldoMa", "Saldo Ma"),
        ("ObrotyNarastajacoWn", "Obroty narastająco Wn"),
        ("ObrotyNarastajacoMa", "Obroty narastająco Ma"),
        ("ObrotyWn", "Obroty Wn"),
        ("ObrotyMa", "Obroty Ma"),
        ("BoWn", "BO Wn"),
        ("BoMa", "BO Ma"),
    ];

    /// <summary>
    /// Funkcje od bilansu NEXO (BKZWF). Należą do <see cref="Nazwa"/> i <see cref="Poprawna"/>,
    /// ale nie do <see cref="PoprawnaGT"/>.
    /// </summary>
    public static readonly IReadOnlyList<(string Kod, string Nazwa)> Nexo =
    [
        ("SaldoWnBKZWF", "Saldo WnBKZWF"),
        ("SaldoMaBKZWF", "Saldo MaBKZWF"),
    ];

    /// <summary>
    /// An unknown code finds the default tuple, whose Nazwa is null, so the code itself is shown.
    /// </summary>
    public static string Nazwa(string kod) => Wszystkie.Concat(Nexo).FirstOrDefault(f => f.Kod == kod).Nazwa ?? kod;

    /// <summary>
    /// Codes are compared case-sensitively.
    /// </summary>
    public static bool Poprawna(string kod) => Wszystkie.Concat(Nexo).Any(f => f.Kod == kod);

    /// <summary>
    /// Poprawna dla drzewa GT - bez kodów NEXO.
    /// </summary>
    public static bool PoprawnaGT(string kod) => Wszystkie.Any(f => f.Kod == kod);

    /// <summary>
    /// Only the suffix is checked, case-sensitively, so it does not look the code up in Nexo.
    /// </summary>
    public static bool Bkzwf(string kod) => kod.EndsWith("BKZWF", StringComparison.Ordinal);
}
