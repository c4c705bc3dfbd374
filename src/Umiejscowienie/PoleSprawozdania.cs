/*
 * Holds one node of a report's position tree, linked up through Nadrzedne and down through
 * Podrzedne; Sciezka follows the parent links to build the full path text.
 */
using System.Collections.ObjectModel;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Pozycja sprawozdania w drzewie pozycji.
/// </summary>
public sealed class PoleSprawozdania
{
    public required int Id { init; get; }
    public required int Poziom { init; get; }
    public required int Kolejnosc { init; get; }
    public required string Etykieta { init; get; }
    /// <summary>
    /// Czy pod tę pozycję można podpinać konta.
    /// </summary>
    public required bool Definiowalne { get; init; }

    public string Numer { get; set; } = "";
    public PoleSprawozdania? Nadrzedne { get; set; }
    public ObservableCollection<PoleSprawozdania> Podrzedne { get; } = [];

    /// <summary>
    /// An empty or null Numer gives the bare label, otherwise the number comes first: Numer "A.I"
    /// with Etykieta "Kapitał" gives "A.I Kapitał".
    /// </summary>
    public string EtykietaPelna => string.IsNullOrEmpty(Numer) ? Etykieta : Numer + " " + Etykieta;
    public string Sciezka
    {
        get
        {
            var czesci = new List<string>();
            // Walks up to a node without a parent, inserting each label at the front so the root
            // comes first in the joined path.
            for (PoleSprawozdania? w = this; w is not null; w = w.Nadrzedne) czesci.Insert(0, w.EtykietaPelna);
            return string.Join(" › ", czesci);
        }
    }

    public override string ToString() => EtykietaPelna;
}
