/*
 * Holds Dodane as Id and NowaDefinicja pairs, and PominieteDuplikaty as bare NowaDefinicja
 * entries.
 */
namespace RewizorSerwis.Umiejscowienie;

public sealed record WynikDodania(
    IReadOnlyList<(int Id, NowaDefinicja Definicja)> Dodane,
    IReadOnlyList<NowaDefinicja> PominieteDuplikaty);
