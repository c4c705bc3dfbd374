/*
 * Pairs the list of DefinicjaKonta in Usuniete with the int values in Nieznalezione.
 */
namespace RewizorSerwis.Umiejscowienie;

public sealed record WynikUsuniecia(
    IReadOnlyList<DefinicjaKonta> Usuniete,
    IReadOnlyList<int> Nieznalezione);
