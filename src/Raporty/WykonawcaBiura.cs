/*
 * Runs one report definition against every session of a Praca and merges the per-company results
 * into a single DataTable, with company name, NIP and database columns placed first. WykonajAsync
 * walks the sessions in order. For each company it asks SprawdzPodmiotAsync whether the required
 * fiscal year or statement exists, then calls WykonawcaRaportu.WykonajAsync and copies its rows.
 * The first company that returns a result fixes the column layout through NowaTabela. Each company
 * adds one WynikPodmiotu entry, whether it was copied, skipped with a reason, or failed.
 * ListaAsync gathers parameter choices from all sessions for the same multi-company run.
 */
using System.Data;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;
using RewizorSerwis.Umiejscowienie;

namespace RewizorSerwis.Raporty;

/// <summary>
/// Wykonanie raportu na wszystkich wskazanych firmach biura: ten sam raport, ta sama
/// lista parametrów, jedna tabela wynikowa z dopisanymi kolumnami podmiotu.
/// </summary>
public static class WykonawcaBiura
{
    /// <summary>
    /// Names of the three string columns added to the merged table; they sit right after the
    /// selection column and before the report's own columns.
    /// </summary>
    public const string KolumnaPodmiotu = "p_podmiot";
    public const string KolumnaNip = "p_nip";
    public const string KolumnaBazy = "p_baza";

    /// <summary>
    /// Lista wartości parametru zebrana ze wszystkich firm, bez powtórzeń.
    /// Firmy, w których lista jest niedostępna, są pomijane.
    /// </summary>
    public static async Task<IReadOnlyList<PozycjaListy>> ListaAsync(ParametrRaportu parametr,
        Praca praca, CancellationToken ct,
        IReadOnlyDictionary<string, object>? wartosci = null)
    {
        var wynik = new List<PozycjaListy>();
        string? wedlugParametrow = null;
        foreach (var sesja in praca.Sesje)
        {
            try
            {
                // The caller's values are copied for each company, so a WersjaBilansu set for one
                // session does not carry over to the next.
                var wartosciFirmy = new Dictionary<string, object>(wartosci ?? new Dictionary<string, object>());
                // WersjaBilansu is supplied only when the list query references it and the program
                // is per-company; a missing version becomes the type's default value through
                // GetValueOrDefault.
                if (parametr.ZapytanieListy.Contains("@WersjaBilansu", StringComparison.OrdinalIgnoreCase)
                    && sesja.Program.PrzyFirmie())
                    wartosciFirmy["WersjaBilansu"] = sesja.WersjaBilansu.GetValueOrDefault().WartoscParametru(sesja.Program);
                foreach (var pozycja in await WykonawcaRaportu.ListaAsync(parametr, sesja, ct, wartosciFirmy))
                    if (pozycja.Wartosc is "" or "*")
                        wedlugParametrow ??= pozycja.Etykieta.Split(':')[0].Trim();
                    else if (wynik.All(x => x.Wartosc != pozycja.Wartosc))
                        wynik.Add(pozycja);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Ostrzezenie($"Lista „{parametr.Etykieta}” z bazy {sesja.Podmiot.Baza} niedostępna.", ex);
            }
        }
        if (wedlugParametrow is not null)
            wynik.Insert(0, new PozycjaListy("*", $"{wedlugParametrow} - każda firma swoje"));
        return wynik;
    }

    public static async Task<(WynikRaportu, IReadOnlyList<WynikPodmiotu>)> WykonajAsync(
        DefinicjaRaportu raport, Praca praca,
        IReadOnlyDictionary<string, object> parametry, IProgress<string>? postep, CancellationToken ct)
    {
        // stoper times the whole run; sw, started per company, times each WynikPodmiotu entry.
        var stoper = System.Diagnostics.Stopwatch.StartNew();
        var podsumowanie = new List<WynikPodmiotu>();
        DataTable? tabela = null;
        List<KolumnaWyniku>? kolumny = null;
        // Becomes true if any company's result was truncated, and is passed on as Obciety of the
        // merged result.
        var obciety = false;

        for (var i = 0; i < praca.Sesje.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var sesja = praca.Sesje[i];
            // The display name falls back to the database name when blank; it is used both in
            // progress messages and in the Podmiot column.
            var nazwa = string.IsNullOrWhiteSpace(sesja.Podmiot.Nazwa) ? sesja.Podmiot.Baza : sesja.Podmiot.Nazwa;
            postep?.Report($"Firma {i + 1} z {praca.Sesje.Count}: {nazwa}…");
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var parametryFirmy = new Dictionary<string, object>(parametry);
            // The company's own balance version overrides the caller's value only if the session
            // has one, the program is per-company, and the report declares a WersjaBilansu
            // parameter.
            if (sesja.WersjaBilansu is { } wersja && sesja.Program.PrzyFirmie()
                && raport.Parametry.Any(p => p.Nazwa == "WersjaBilansu"))
                parametryFirmy["WersjaBilansu"] = wersja.WartoscParametru(sesja.Program);
            // Rows already in the table, so a company failing partway can take back its own.
            var wierszyPrzed = tabela?.Rows.Count ?? 0;

            try
            {
                // A non-null reason skips the report for this company, which still gets a summary
                // entry with zero rows.
                if (await SprawdzPodmiotAsync(raport, sesja, parametryFirmy, ct) is { } powod)
                {
                    podsumowanie.Add(new(sesja, 0, powod, sw.Elapsed, new Dictionary<string, int>()));
                    continue;
                }
                var wynik = await WykonawcaRaportu.WykonajAsync(raport, sesja, parametryFirmy, ct);
                obciety |= wynik.Obciety;

                // The first result defines the columns. In later results, a column missing from
                // this table is dropped cell by cell in the copy loop.
                if (tabela is null)
                    (tabela, kolumny) = NowaTabela(wynik);

                var statystyka = new Dictionary<string, int>();
                // Status statistics are collected only when the result has a column headed
                // "Status". Values starting with "ujęte" share one key, so "ujęte w 200" and
                // "ujęte w 201" both count toward "ujęte przez konto nadrzędne".
                var kolumnaStatusu = wynik.Kolumny.FirstOrDefault(k => k.Naglowek == "Status")?.Nazwa;

                foreach (DataRow zrodlo in wynik.Tabela.Rows)
                {
                    var wiersz = tabela.NewRow();
                    wiersz[WynikRaportu.KolumnaZaznaczenia] = false;
                    wiersz[KolumnaPodmiotu] = nazwa;
                    wiersz[KolumnaNip] = sesja.Podmiot.Nip;
                    wiersz[KolumnaBazy] = sesja.Podmiot.Baza;
                    foreach (var k in wynik.Kolumny)
                        if (tabela.Columns.Contains(k.Nazwa)) wiersz[k.Nazwa] = zrodlo[k.Nazwa];
                    tabela.Rows.Add(wiersz);

                    if (kolumnaStatusu is not null)
                    {
                        var stan = Convert.ToString(zrodlo[kolumnaStatusu]) ?? "";
                        var grupa = stan.StartsWith("ujęte") ? "ujęte przez konto nadrzędne" : stan;
                        statystyka[grupa] = statystyka.GetValueOrDefault(grupa) + 1;
                    }
                }
                podsumowanie.Add(new(sesja, wynik.Tabela.Rows.Count, null, sw.Elapsed, statystyka));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Blad($"Raport „{raport.Nazwa}” w bazie {sesja.Podmiot.Baza} nie powiódł się.", ex);
                while (tabela is not null && tabela.Rows.Count > wierszyPrzed) tabela.Rows.RemoveAt(wierszyPrzed);
                podsumowanie.Add(new(sesja, 0, $"błąd: {Komunikaty.Opisz(ex)}", sw.Elapsed, new Dictionary<string, int>()));
            }
        }

        // Reached when no company produced a result (all skipped or failed, or no sessions), so
        // the table holds only the selection and company columns.
        if (tabela is null)
        {
            tabela = new DataTable();
            tabela.Columns.Add(WynikRaportu.KolumnaZaznaczenia, typeof(bool));
            kolumny = new();
            DodajKolumnyPodmiotu(tabela, kolumny);
        }
        // Marks every copied row as Unchanged, so later edits to the table show up as
        // modifications relative to this state.
        tabela.AcceptChanges();

        // "pominięto" counts summary entries whose Pominiety is set.
        Log.Info($"Raport biura „{raport.Nazwa}”: {praca.Sesje.Count} firm, {tabela.Rows.Count} wierszy, " +
                 $"pominięto {podsumowanie.Count(p => p.Pominiety != null)}, {stoper.ElapsedMilliseconds} ms.");
        return (new WynikRaportu
        {
            Raport = raport, Tabela = tabela, Kolumny = kolumny!, Wykonano = DateTime.Now,
            Trwanie = stoper.Elapsed, Obciety = obciety,
        }, podsumowanie);
    }

    /// <summary>
    /// Firmy bez wymaganego roku obrotowego albo wariantu sprawozdania zostają pominięte;
    /// zwraca powód pominięcia albo null.
    /// </summary>
    private static async Task<string?> SprawdzPodmiotAsync(DefinicjaRaportu raport, Sesja sesja,
        IReadOnlyDictionary<string, object> parametryFirmy, CancellationToken ct)
    {
        // Demo sessions skip the check and are always run.
        if (sesja.Demo) return null;
        // Decides which statement is checked: the named balance version when one is present,
        // otherwise the program line's own default.
        var bilans = parametryFirmy.ContainsKey("WersjaBilansu");
        await using var polaczenie = await SqlSerwery.OtworzAsync(sesja.Serwer, sesja.Podmiot.Baza, sesja.WeryfikujCertyfikat, ct);
        await using var zapytanie = polaczenie.CreateCommand();
        zapytanie.CommandTimeout = 30;
        // For GT Navireo both counts come back in one row. The first checks the fiscal year
        // symbol; the second checks either a type-1 statement with the given name or a statement
        // linked as the year's RZiS variant.
        if (sesja.Program.Linia() == LiniaProgramu.GtNavireo)
        {
            var rok = Convert.ToString(parametryFirmy.GetValueOrDefault("RokObrotowy")) ?? "";
            zapytanie.CommandText = bilans
                ? """
                  SELECT (SELECT COUNT(*) FROM dbo.pd_RokObrotowy WHERE robr_Symbol = @rok),
                         (SELECT COUNT(*) FROM dbo.sf_Sprawozdanie WHERE sf_Typ = 1 AND sf_Nazwa = @spr)
                  """
                : """
                  SELECT (SELECT COUNT(*) FROM dbo.pd_RokObrotowy WHERE robr_Symbol = @rok),
                         (SELECT COUNT(*) FROM dbo.pd_RokObrotowy r JOIN dbo.sf_Sprawozdanie s ON s.sf_Id = r.robr_WariantRZS
                           WHERE r.robr_Symbol = @rok)
                  """;
            zapytanie.Parameters.AddWithValue("@rok", rok);
            zapytanie.Parameters.AddWithValue("@spr", Convert.ToString(parametryFirmy.GetValueOrDefault("WersjaBilansu")) ?? "");
            await using var czytnik = await zapytanie.ExecuteReaderAsync(ct);
            await czytnik.ReadAsync(ct);
            // The missing fiscal year is reported before the missing statement.
            if (czytnik.GetInt32(0) == 0)
                return $"brak roku obrotowego {rok}";
            if (czytnik.GetInt32(1) == 0)
                return bilans ? $"brak sprawozdania „{parametryFirmy["WersjaBilansu"]}”" : "rok nie ma ustawionego wariantu RZiS";
            return null;
        }
        // Other program lines delegate to RepozytoriumNexo with the period, the balance version
        // (null when none) and Sprawozdanie, and its Powod is returned unchanged.
        var wybor = await RepozytoriumNexo.WybierzAsync(polaczenie,
            Convert.ToString(parametryFirmy.GetValueOrDefault("Okres")) ?? "",
            bilans ? Convert.ToString(parametryFirmy["WersjaBilansu"])! : null,
            Convert.ToString(parametryFirmy.GetValueOrDefault("Sprawozdanie")), ct);
        return wybor.Powod;
    }

    /// <summary>
    /// Builds the selection column, the three company columns, then the template's columns in order
    /// with their types; the returned list mirrors the table except that the selection column has
    /// no entry.
    /// </summary>
    private static (DataTable, List<KolumnaWyniku>) NowaTabela(WynikRaportu wzor)
    {
        var tabela = new DataTable();
        tabela.Columns.Add(WynikRaportu.KolumnaZaznaczenia, typeof(bool));
        var kolumny = new List<KolumnaWyniku>();
        DodajKolumnyPodmiotu(tabela, kolumny);
        foreach (var kolumna in wzor.Kolumny)
        {
            tabela.Columns.Add(kolumna.Nazwa, kolumna.Typ);
            kolumny.Add(kolumna);
        }
        return (tabela, kolumny);
    }

    private static void DodajKolumnyPodmiotu(DataTable tabela, List<KolumnaWyniku> kolumny)
    {
        // Each company column is typed as string and gets its display header in the metadata list.
        foreach (var (nazwa, naglowek) in new[] { (KolumnaPodmiotu, "Podmiot"), (KolumnaNip, "NIP"), (KolumnaBazy, "Baza") })
        {
            tabela.Columns.Add(nazwa, typeof(string));
            kolumny.Add(new KolumnaWyniku(nazwa, naglowek, typeof(string)));
        }
    }
}
