/*
 * Holds one entity's outcome in a multi-entity report, with a name that falls back to the database
 * name when the entity name is blank.
 */
using RewizorSerwis.Model;

namespace RewizorSerwis.Raporty;

/// <summary>Wynik jednego podmiotu w raporcie wielopodmiotowym.</summary>
public sealed record WynikPodmiotu(Sesja Sesja, int Wierszy, string? Pominiety, TimeSpan Trwanie,
    IReadOnlyDictionary<string, int> Statusy)
{
    public string Nazwa => string.IsNullOrWhiteSpace(Sesja.Podmiot.Nazwa) ? Sesja.Podmiot.Baza : Sesja.Podmiot.Nazwa;
}
