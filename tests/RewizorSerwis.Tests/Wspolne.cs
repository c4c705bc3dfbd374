/*
 * Shared test data: year strings, a balance-sheet report definition parsed from annotated SQL, its
 * parameter values, and a helper that flattens a tree of report fields.
 */
using RewizorSerwis.Raporty;
using RewizorSerwis.Umiejscowienie;

// The demo data is one static store that every DaneDemo.NowaPraca rebuilds.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RewizorSerwis.Tests;

/// <summary>Definicje raportów pisane przez testy (katalog wbudowany jest pusty).</summary>
internal static class Wspolne
{
    /// <summary>
    /// Read once, when the type is first used, from the machine's current date.
    /// </summary>
    public static readonly string Rok = DateTime.Today.Year.ToString();
    public static readonly string RokNastepny = (DateTime.Today.Year + 1).ToString();

    public static DefinicjaRaportu RaportBilansu { get; } = DefinicjaRaportu.Wczytaj("bilans", """
        -- @nazwa Konta niepodłączone do bilansu
        -- @opis Konta planu roku,
        -- @opis których nie ujmuje bilans.
        -- @programy RewizorGT, navireo, RewizorNexo
        -- @klucz Konto
        -- @limit 120
        -- zwykły komentarz
        -- @param RokObrotowy | lista | Rok obrotowy | SELECT robr_Symbol, robr_Symbol FROM dbo.pd_RokObrotowy
        -- @param WersjaBilansu | lista | Wersja bilansu | SELECT sf_Nazwa, sf_Nazwa FROM dbo.sf_Sprawozdanie WHERE sf_Typ = 1
        SELECT ko_Nr AS Konto FROM dbo.pk_PlanKont WHERE ko_IdRokuObrotowego = @RokObrotowy
        """);

    public static Dictionary<string, object> ParametryBilansu(string rok) =>
        new() { ["RokObrotowy"] = rok, ["WersjaBilansu"] = "Bilans" };

    /// <summary>
    /// Each field comes before its children, depth first, so A with child B with child C gives A,
    /// B, C.
    /// </summary>
    public static IEnumerable<PoleSprawozdania> Splaszcz(IEnumerable<PoleSprawozdania> pola) =>
        pola.SelectMany(p => new[] { p }.Concat(Splaszcz(p.Podrzedne)));
}
