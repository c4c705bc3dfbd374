/*
 * Exercises the report pipeline on demo data, from checking report SQL and parsing definition
 * headers, through converting parameter values and running a report for one firm or for a whole
 * office, to exporting XLSX workbooks. Shared inputs (RaportBilansu, ParametryBilansu, Rok,
 * RokNastepny) come from the statically imported Wspolne, and each test that reads data builds its
 * own workspace with DaneDemo.NowaPraca. Execution tests locate result columns by their header and
 * then read rows by the column's internal name, because the DataTable columns are not named after
 * the headers.
 */
using System.Data;
using ClosedXML.Excel;
using RewizorSerwis.Demo;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using static RewizorSerwis.Tests.Wspolne;

namespace RewizorSerwis.Tests;

/// <summary>
/// StrazRaportu.Sprawdz returns the list of violations it finds, so an empty list is the only sign
/// that a query may run.
/// </summary>
public class StrazRaportuTesty
{
    /// <summary>
    /// Keywords inside string literals, comments or bracketed aliases are ignored, and writes into
    /// a #temp table (including SELECT INTO #t) pass, but DELETE FROM [#t] with the name bracketed
    /// is refused. SELECT INTO a real table, EXEC, OPENROWSET, WAITFOR, TRUNCATE and a bare
    /// trailing DELETE are refused too.
    /// </summary>
    [Theory]
    [InlineData("SELECT * FROM dkr__Dokument WHERE dkr_Opis LIKE N'%DELETE%'", true)]
    [InlineData("SELECT [Update] = 1 -- UPDATE x SET y = 1", true)]
    [InlineData("SELECT dkr_Id INTO #t FROM dkr__Dokument; UPDATE #t SET dkr_Id = 1; SELECT * FROM #t; DROP TABLE #t", true)]
    [InlineData("WITH a AS (SELECT 1 AS x) SELECT x FROM a", true)]
    [InlineData("UPDATE dkr__Dokument SET dkr_Opis = N'x'", false)]
    [InlineData("DELETE TOP (10) FROM dbo.dkr__Dokument", false)]
    [InlineData("SELECT * INTO dbo.Kopia FROM dkr__Dokument", false)]
    [InlineData("EXEC sp_who", false)]
    [InlineData("SELECT 1; DROP TABLE dkr__Dokument", false)]
    [InlineData("SELECT * FROM OPENROWSET('SQLNCLI', 'x', 'SELECT 1')", false)]
    [InlineData("/* komentarz */ TRUNCATE TABLE dkr__Dokument", false)]
    [InlineData("SELECT 1 WAITFOR DELAY '00:00:10'", false)]
    [InlineData("DELETE FROM [#t]", false)]
    [InlineData("SELECT 1 DELETE", false)]
    public void Przepuszcza_tylko_odczyt_i_tabele_tymczasowe(string sql, bool wolno)
    {
        Assert.Equal(wolno, StrazRaportu.Sprawdz(sql).Count == 0);
    }

    /// <summary>
    /// Two UPDATE statements must yield a single entry, so violations are collected per kind rather
    /// than per occurrence.
    /// </summary>
    [Fact]
    public void Powtorzone_naruszenie_zglasza_raz()
    {
        Assert.Single(StrazRaportu.Sprawdz("UPDATE a SET x = 1; UPDATE b SET x = 1"));
    }
}

public class DefinicjaRaportuTesty
{
    [Fact]
    public void Wczytuje_naglowek_i_zapytanie()
    {
        var r = RaportBilansu;
        Assert.Equal("Konta niepodłączone do bilansu", r.Nazwa);
        Assert.Equal("Konta planu roku, których nie ujmuje bilans.", r.Opis);
        // Programs are kept in the order the header lists them, and the parameter names keep their
        // header order as well.
        Assert.Equal([ProgramInsert.RewizorGT, ProgramInsert.Navireo, ProgramInsert.RewizorNexo], r.Programy);
        Assert.Equal("Konto", r.Klucz);
        Assert.Equal(120, r.LimitCzasuSekund);
        Assert.Equal(["RokObrotowy", "WersjaBilansu"], r.Parametry.Select(p => p.Nazwa));
        Assert.StartsWith("SELECT ko_Nr AS Konto", r.Sql);
    }

    [Theory]
    [InlineData("-- @programy RewizorGT\nSELECT 1", "brak @nazwa")]
    [InlineData("-- @nazwa X\nSELECT 1", "brak @programy")]
    [InlineData("-- @nazwa X\n-- @programy RewizorGT\n", "brak zapytania")]
    [InlineData("-- @nazwa X\n-- @programy Symfonia\nSELECT 1", "nieznany program")]
    [InlineData("-- @nazwa X\n-- @limit 4\n-- @programy RewizorGT\nSELECT 1", "@limit")]
    [InlineData("-- @nazwa X\n-- @autor Y\n-- @programy RewizorGT\nSELECT 1", "nieznane pole nagłówka @autor")]
    [InlineData("-- @nazwa X\n-- @programy RewizorGT\n-- @param Rok | data\nSELECT 1", "@param Nazwa")]
    [InlineData("-- @nazwa X\n-- @programy RewizorGT\n-- @param Rok-1 | data | Rok\nSELECT 1", "tylko litery")]
    [InlineData("-- @nazwa X\n-- @programy RewizorGT\n-- @param Rok | kalendarz | Rok\nSELECT 1", "typ parametru")]
    [InlineData("-- @nazwa X\n-- @programy RewizorGT\n-- @param Rok | lista | Rok\nSELECT 1", "wymaga zapytania")]
    public void Odrzuca_bledny_naglowek(string tekst, string komunikat)
    {
        var wyjatek = Assert.Throws<FormatException>(() => DefinicjaRaportu.Wczytaj("r1", tekst));
        Assert.Contains(komunikat, wyjatek.Message);
    }
}

/// <summary>
/// Przetworz turns the text typed for a parameter into the value bound to the query, choosing the
/// conversion by the parameter's type.
/// </summary>
public class ParametrRaportuTesty
{
    [Fact]
    public void Przetwarza_wartosci_wedlug_typu()
    {
        // Dates are trimmed and accepted in day.month.year form without leading zeros and in ISO
        // form, while an empty date is an error rather than a null.
        var data = new ParametrRaportu("Od", TypParametru.Data, "Od", "");
        Assert.Equal(new DateTime(2026, 9, 1), data.Przetworz("1.9.2026"));
        Assert.Equal(new DateTime(2026, 9, 1), data.Przetworz(" 2026-09-01 "));
        Assert.Throws<FormatException>(() => data.Przetworz(""));

        // Numbers take a space as the thousands separator and a comma as the decimal point, so "1
        // 250,50" becomes 1250.50. A blank number becomes DBNull instead of failing, which makes a
        // number the optional case.
        var liczba = new ParametrRaportu("Kwota", TypParametru.Liczba, "Kwota", "");
        Assert.Equal(1250.50m, liczba.Przetworz("1 250,50"));
        Assert.Equal(DBNull.Value, liczba.Przetworz(" "));
        Assert.Throws<FormatException>(() => liczba.Przetworz("12a"));

        // Only the exact lowercase "tak" gives true, and "Tak" gives false rather than an
        // exception.
        var takNie = new ParametrRaportu("Z", TypParametru.TakNie, "Z", "");
        Assert.Equal(true, takNie.Przetworz("tak"));
        Assert.Equal(false, takNie.Przetworz("Tak"));

        // A list value is trimmed and must not be empty.
        var lista = new ParametrRaportu("L", TypParametru.Lista, "L", "SELECT 1");
        Assert.Equal("x", lista.Przetworz(" x "));
        Assert.Throws<FormatException>(() => lista.Przetworz(""));
    }

    /// <summary>
    /// WartoscPoczatkowa turns a date keyword in the fourth argument into text in dd.MM.yyyy form,
    /// and keywords are matched after trimming and without regard to case.
    /// </summary>
    [Fact]
    public void Wartosc_poczatkowa_liczy_daty_ze_slow_kluczowych()
    {
        var dzis = DateTime.Today;
        // The month's first day drives the expected values: for a today of 17.02.2026 it is
        // 01.02.2026, so end of month is 28.02.2026 and end of the previous month is 31.01.2026.
        var miesiac = new DateTime(dzis.Year, dzis.Month, 1);
        string Poczatkowa(string domyslna) => new ParametrRaportu("D", TypParametru.Data, "D", domyslna).WartoscPoczatkowa();

        Assert.Equal(dzis.ToString("dd.MM.yyyy"), Poczatkowa(" DZIS "));
        Assert.Equal(miesiac.AddMonths(1).AddDays(-1).ToString("dd.MM.yyyy"), Poczatkowa("koniec_miesiaca"));
        Assert.Equal(miesiac.AddDays(-1).ToString("dd.MM.yyyy"), Poczatkowa("koniec_poprzedniego_miesiaca"));
        Assert.Equal($"01.01.{dzis.Year}", Poczatkowa("poczatek_roku"));
        Assert.Equal("15.03.2026", Poczatkowa(" 15.03.2026"));
        // For a list parameter the fourth argument is a query, so "dzis" is not expanded and the
        // initial value is empty.
        Assert.Equal("", new ParametrRaportu("L", TypParametru.Lista, "L", "dzis").WartoscPoczatkowa());
    }

    /// <summary>
    /// Zaleznosci names the other list parameters that the list query references, which tells which
    /// lists must be reloaded when one of them changes.
    /// </summary>
    [Fact]
    public void Zaleznosci_to_parametry_uzyte_w_zapytaniu_listy()
    {
        var rok = new ParametrRaportu("Rok", TypParametru.Lista, "Rok", "SELECT 1");
        var rokObrotowy = new ParametrRaportu("RokObrotowy", TypParametru.Lista, "Rok", "SELECT 1");
        // The query refers to its own parameter as @wersja in lowercase, but the result still
        // leaves Wersja out.
        var wersja = new ParametrRaportu("Wersja", TypParametru.Lista, "Wersja", "SELECT x FROM t WHERE r = @RokObrotowy AND w = @wersja");
        var wszystkie = new[] { rok, rokObrotowy, wersja };

        // "@RokObrotowy" does not count as a use of "Rok", and a list never depends on itself.
        Assert.Equal(["RokObrotowy"], wersja.Zaleznosci(wszystkie));
        // Only a list parameter has dependencies, even when its fourth argument mentions another
        // parameter.
        Assert.Empty(new ParametrRaportu("T", TypParametru.Tekst, "T", "@Rok").Zaleznosci(wszystkie));
    }
}

public class KatalogRaportowTesty
{
    [Fact]
    public void Bez_wbudowanych_definicji_katalog_jest_pusty_i_bez_bledow()
    {
        // With no definitions shipped in the catalogue, both the list and its load errors are
        // empty.
        Assert.Empty(KatalogRaportow.Wszystkie());
        Assert.Empty(KatalogRaportow.Bledy);
        Assert.Empty(KatalogRaportow.DlaProgramu(ProgramInsert.RewizorGT));
    }
}

public class WykonawcaRaportuTesty
{
    [Fact]
    public async Task Raport_jednej_firmy_podaje_konta_niepodlaczone_ze_statusem()
    {
        // Glowna is the only firm of a workspace built without the office option.
        var sesja = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;

        var wynik = await WykonawcaRaportu.WykonajAsync(RaportBilansu, sesja, ParametryBilansu(Rok), CancellationToken.None);

        Assert.Equal("Konto", wynik.Klucz?.Naglowek);
        var konto = wynik.Kolumny.Single(k => k.Naglowek == "Konto").Nazwa;
        var status = wynik.Kolumny.Single(k => k.Naglowek == "Status").Nazwa;
        var statusy = wynik.Tabela.Rows.Cast<DataRow>().ToDictionary(r => (string)r[konto], r => (string)r[status]);
        // Each account gets a status: 010-05 is unattached, 010 inherits, and 130-01 is covered
        // through its parent 130. 010-01 is missing because it already has a definition, the one
        // the placement tests read.
        Assert.Equal("niepodłączone", statusy["010-05"]);
        Assert.Equal("dziedziczy", statusy["010"]);
        Assert.Equal("ujęte przez konto nadrzędne 130", statusy["130-01"]);
        Assert.DoesNotContain("010-01", statusy.Keys);
        // Result accounts belong to the profit and loss statement, not the balance sheet.
        Assert.DoesNotContain("401", statusy.Keys);
        // No rows are marked in a freshly run result.
        Assert.Equal(0, wynik.Zaznaczonych);
    }

    /// <summary>
    /// DefinicjaRaportu.Wczytaj accepts this SQL because it only parses the header, so the guard
    /// has to run inside WykonajAsync before any read.
    /// </summary>
    [Fact]
    public async Task Raport_z_niedozwolonym_poleceniem_jest_odrzucany_przed_odczytem()
    {
        var sesja = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;
        var zly = DefinicjaRaportu.Wczytaj("zly", "-- @nazwa Zły\n-- @programy RewizorGT\nSELECT 1; DROP TABLE dkr__Dokument");

        var wyjatek = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            WykonawcaRaportu.WykonajAsync(zly, sesja, ParametryBilansu(Rok), CancellationToken.None));
        Assert.Contains("niedozwolone", wyjatek.Message);
    }

    /// <summary>
    /// Parameter lists run their own queries: years come as Rok and RokNastepny in that order, and
    /// on GT the balance versions are listed by name.
    /// </summary>
    [Fact]
    public async Task Listy_parametrow_podaja_lata_i_wersje_bilansu()
    {
        var gt = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;
        var lata = await WykonawcaRaportu.ListaAsync(RaportBilansu.Parametry[0], gt, CancellationToken.None);
        Assert.Equal([Rok, RokNastepny], lata.Select(p => p.Wartosc));
        var wersjeGt = await WykonawcaRaportu.ListaAsync(RaportBilansu.Parametry[1], gt, CancellationToken.None);
        Assert.Equal(["Bilans", "Bilans dla jednostek mikro", "Bilans dla jednostek małych"], wersjeGt.Select(p => p.Wartosc));

        // In an office on nexo every firm offers its own period setting: one "*" entry goes first.
        var biuro = DaneDemo.NowaPraca(LiniaProgramu.Nexo, biuro: true);
        var wersje = await WykonawcaBiura.ListaAsync(RaportBilansu.Parametry[1], biuro, CancellationToken.None);
        Assert.Equal(new PozycjaListy("*", "Według parametrów okresu - każda firma swoje"), wersje[0]);
        // On nexo the version values are numbers, not names as on GT.
        Assert.Equal(["100", "101", "102"], wersje.Skip(1).Select(p => p.Wartosc));
    }
}

/// <summary>
/// The office run queries every firm in the workspace and merges the rows into one table, adding a
/// per-firm summary.
/// </summary>
public class WykonawcaBiuraTesty
{
    [Fact]
    public async Task Raport_biura_laczy_firmy_z_ich_wersjami_bilansu_i_podsumowaniem()
    {
        var praca = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: true);
        var postep = new List<string>();

        var (wynik, podsumowanie) = await WykonawcaBiura.WykonajAsync(RaportBilansu, praca, ParametryBilansu(Rok),
            new SynchronicznyPostep(postep), CancellationToken.None);

        // Three progress reports for three demo firms, which suggests one report per firm.
        Assert.Equal(3, postep.Count);
        // Firm name, NIP and database are placed ahead of the report's own columns so that rows
        // from different firms can be told apart.
        Assert.Equal(["p_podmiot", "p_nip", "p_baza"], wynik.Kolumny.Take(3).Select(k => k.Nazwa));
        var sprawozdanie = wynik.Kolumny.Single(k => k.Naglowek == "Sprawozdanie").Nazwa;
        var status = wynik.Kolumny.Single(k => k.Naglowek == "Status").Nazwa;
        var wiersze = wynik.Tabela.Rows.Cast<DataRow>().ToList();
        Assert.Equal(["DEMO_HANDEL", "DEMO_PRODUKCJA", "DEMO_USLUGI"], wiersze.Select(r => (string)r["p_baza"]).Distinct().Order());
        // Each firm is read with the balance version chosen for it at login, whatever the parameter says.
        Assert.All(wiersze.Where(r => (string)r["p_baza"] == "DEMO_PRODUKCJA"),
            r => Assert.Equal("Bilans dla jednostek małych", r[sprawozdanie]));
        Assert.All(wiersze.Where(r => (string)r["p_baza"] == "DEMO_HANDEL"), r => Assert.Equal("Bilans", r[sprawozdanie]));

        Assert.Equal(3, podsumowanie.Count);
        // Pominiety is null for every firm, so no firm was skipped.
        Assert.All(podsumowanie, p => Assert.Null(p.Pominiety));
        var handel = podsumowanie.Single(p => p.Sesja.Podmiot.Baza == "DEMO_HANDEL");
        var wierszeHandlu = wiersze.Where(r => (string)r["p_baza"] == "DEMO_HANDEL").ToList();
        Assert.Equal(wierszeHandlu.Count, handel.Wierszy);
        // Summary counts are keyed by status, with the "ujęte…" statuses grouped under a key that
        // does not include the parent account number.
        Assert.Equal(wierszeHandlu.Count(r => (string)r[status] == "niepodłączone"), handel.Statusy["niepodłączone"]);
        Assert.Equal(wierszeHandlu.Count(r => ((string)r[status]).StartsWith("ujęte")), handel.Statusy["ujęte przez konto nadrzędne"]);
    }

    /// <summary>
    /// Progress&lt;T&gt; would post each report through a synchronization context, so the count
    /// could still be short when the assertion runs. Appending directly inside Report makes the
    /// three entries present as soon as WykonajAsync finishes.
    /// </summary>
    private sealed class SynchronicznyPostep(List<string> lista) : IProgress<string>
    {
        public void Report(string value) => lista.Add(value);
    }
}

public class EksportXlsxTesty
{
    [Fact]
    public async Task Zapis_jednego_arkusza_bierze_tylko_wiersze_widoku()
    {
        var sesja = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;
        var wynik = await WykonawcaRaportu.WykonajAsync(RaportBilansu, sesja, ParametryBilansu(Rok), CancellationToken.None);
        var status = wynik.Kolumny.Single(k => k.Naglowek == "Status").Nazwa;
        // The view both filters by status and sorts by c2, and the export must honour both, as the
        // comparison of the account column against the view order shows.
        var widok = new DataView(wynik.Tabela) { RowFilter = $"[{status}] = 'niepodłączone'", Sort = "c2" };
        var plik = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

        // The last argument is context text that ends up in the footer after the report name.
        EksportXlsx.Zapisz(wynik, widok, plik, "Rewizor GT, baza Rewizor_Demo");

        using var skoroszyt = new XLWorkbook(plik);
        var arkusz = Assert.Single(skoroszyt.Worksheets);
        Assert.Equal(wynik.Kolumny.Select(k => k.Naglowek), wynik.Kolumny.Select((_, i) => arkusz.Cell(1, i + 1).GetString()));
        // Row 1 holds the headers and data starts at row 2, so n view rows occupy rows 2 to n+1.
        // The account column c2 lands in the third sheet column.
        var konta = Enumerable.Range(2, widok.Count).Select(nr => arkusz.Cell(nr, 3).GetString()).ToList();
        Assert.Equal(widok.Cast<DataRowView>().Select(r => (string)r["c2"]), konta);
        Assert.Contains("010-05", konta);
        // One empty row follows the data and the footer comes after it: with 5 rows, row 7 is
        // empty and the footer is in row 8.
        Assert.True(arkusz.Cell(widok.Count + 2, 1).IsEmpty());
        Assert.StartsWith("Konta niepodłączone do bilansu · Rewizor GT, baza Rewizor_Demo · wykonano",
            arkusz.Cell(widok.Count + 3, 1).GetString());
        File.Delete(plik);
    }

    [Fact]
    public async Task Zapis_biura_daje_arkusz_na_firme_i_podsumowanie()
    {
        var praca = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: true);
        // The progress argument may be null when nobody is listening.
        var (wynik, podsumowanie) = await WykonawcaBiura.WykonajAsync(RaportBilansu, praca, ParametryBilansu(Rok), null, CancellationToken.None);
        var plik = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

        // With arkuszNaFirme set, the export writes a "Podsumowanie" sheet first and then one
        // sheet per firm, each named after the firm.
        EksportXlsx.ZapiszBiuro(wynik, wynik.Tabela.DefaultView, plik, "biuro", arkuszNaFirme: true, podsumowanie);

        using var skoroszyt = new XLWorkbook(plik);
        Assert.Equal(["Podsumowanie", "Demo Handel sp. z o.o.", "Demo Usługi sp. z o.o.", "Demo Produkcja S.A."],
            skoroszyt.Worksheets.Select(w => w.Name));
        var suma = skoroszyt.Worksheet("Podsumowanie");
        // The summary repeats the firm columns, so the database sits in column 3 and the row count
        // and unattached count follow in columns 4 and 5.
        Assert.Equal("DEMO_HANDEL", suma.Cell(2, 3).GetString());
        Assert.Equal(podsumowanie[0].Wierszy, suma.Cell(2, 4).GetValue<int>());
        Assert.Equal(podsumowanie[0].Statusy["niepodłączone"], suma.Cell(2, 5).GetValue<int>());
        // A firm's sheet drops the firm columns: the sheet name and footer carry them.
        var handel = skoroszyt.Worksheet("Demo Handel sp. z o.o.");
        Assert.Equal("Rok obrotowy", handel.Cell(1, 1).GetString());
        // Column 1's used cells are the header, the data rows and the footer, with the blank
        // separator row not counted, so subtracting 2 leaves the data rows.
        Assert.Equal(podsumowanie[0].Wierszy, handel.Column(1).CellsUsed().Count() - 2);
        File.Delete(plik);
    }
}
