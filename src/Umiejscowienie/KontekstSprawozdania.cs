namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Wybrane sprawozdanie (rok i sprawozdanie), w którym umiejscawiane są konta.
/// </summary>
public sealed record KontekstSprawozdania(
    int IdRoku,
    string Rok,
    int IdSprawozdania,
    string NazwaSprawozdania,
    int TypSprawozdania)
{
    public bool Bilans => TypSprawozdania == TypySprawozdan.Bilans;

    /// <summary>
    /// Opis okresu: dla roku liczbowego z dopiskiem "rok obrotowy", w pozostałych przypadkach sama nazwa okresu.
    /// </summary>
    public string OpisRoku => Rok.Length > 0 && char.IsDigit(Rok[0]) ? "rok obrotowy " + Rok : Rok;

    /// <summary>
    /// Only the first character is checked. A digit gives "w roku " plus Rok, anything else "w
    /// okresie " plus Rok, including an empty Rok.
    /// </summary>
    public string WRoku => Rok.Length > 0 && char.IsDigit(Rok[0]) ? "w roku " + Rok : "w okresie " + Rok;
}
