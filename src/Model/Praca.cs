/*
 * Groups a non-empty list of sessions for one check, with the first as the main one and others
 * found by database name.
 */
namespace RewizorSerwis.Model;

/// <summary>Sprawdzanie obejmujące jeden lub więcej podmiotów (<see cref="Sesja"/>).</summary>
public sealed class Praca
{
    public Praca(IReadOnlyList<Sesja> sesje, bool biuro)
    {
        // Rejected here so Glowna has a first element to read.
        if (sesje.Count == 0)
        {
            throw new ArgumentException("Brak podmiotów.", nameof(sesje));
        }

        Sesje = sesje;
        Biuro = biuro;
    }

    public IReadOnlyList<Sesja> Sesje { get; }

    public bool Biuro { get; }

    /// <summary>Pierwszy podmiot.</summary>
    public Sesja Glowna => Sesje[0];

    public LiniaProgramu Linia => Glowna.Program.Linia();

    /// <summary>
    /// Case-insensitive match on the database name; null if none, first if several.
    /// </summary>
    public Sesja? Sesja(string baza) => Sesje.FirstOrDefault(s =>
        s.Podmiot.Baza.Equals(baza, StringComparison.OrdinalIgnoreCase));
}
