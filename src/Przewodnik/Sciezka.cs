namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Ścieżka przewodnika: identyfikator, nazwa, opis, ikona i lista kroków.
/// </summary>
/// <remarks>
/// Kroki są funkcją, nie gotową listą.
/// </remarks>
public sealed record Sciezka(
    string Id,
    string Nazwa,
    string Opis,
    string Ikona,
    Func<IReadOnlyList<Krok>> Kroki,
    bool OdLogowania = false);
