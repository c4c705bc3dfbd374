/*
 * Runs an automated check of multi-firm reporting against one SQL server, with one session per
 * database named on the command line. Each check goes through the local Wynik, which appends an OK
 * or ŹLE line to a shared log and counts the outcome. On the default Rewizor GT path, the balance
 * sheet and RZiS run across all firms and then XLSX export, position matching between firms, and a
 * write-and-undo of account 248 are checked. The argument program=nexo switches to TestNexoAsync
 * instead. Both paths end in ZapiszAsync, which writes the log and throws if any check failed.
 */
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>Test raportów w trybie biura - wszystkie firmy na serwerze równocześnie.</summary>
public static class TestBiura
{
    /// <summary>
    /// Returns the log file path. The failure count is only turned into an exception at the very
    /// end, so the log is written even when checks fail or a test step throws inside the try
    /// blocks.
    /// </summary>
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Only arguments containing '=' are used, and each is split at its first '=' so values may
        // contain more. Leading dashes are stripped, so "--Serwer=x" gives key "serwer". A
        // repeated key makes ToDictionary throw before any try block, and then no log is written.
        var parametry = argumenty
            .Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2))
            .ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1], StringComparer.OrdinalIgnoreCase);

        var serwer = parametry.GetValueOrDefault("serwer") ?? ".\\SQL2019";
        // The list is comma-separated, with blanks dropped and entries trimmed, so "a, ,b" gives
        // ["a", "b"]. The matching and 248 steps later index sesje[1], so they need at least two
        // databases.
        var bazy = (parametry.GetValueOrDefault("bazy") ?? "rewek,rew_chwilowy")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The year stays a string and is passed unchanged as the RokObrotowy report parameter.
        var rok = parametry.GetValueOrDefault("rok") ?? "2026";

        var raport = new System.Text.StringBuilder($"Test biura {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serwer} / {string.Join(", ", bazy)} / {rok}\n\n");
        var ok = 0;
        var zle = 0;
        // The local function captures raport, ok and zle. It is also handed to TestNexoAsync as a
        // delegate, so counts from the nexo path land in these same variables before ZapiszAsync
        // reads them.
        void Wynik(bool warunek, string opis)
        {
            raport.AppendLine($"{(warunek ? "OK " : "ŹLE")}  {opis}");
            if (warunek)
                ok++;
            else
                zle++;
        }

        // One DaneSerwera instance is shared by every session built below.
        var dane = new DaneSerwera(serwer, true, "", "");

        // A missing program argument makes the null-conditional expression null, which is not
        // equal to true, so the Rewizor GT path runs.
        if (parametry.GetValueOrDefault("program")?.Equals("nexo", StringComparison.OrdinalIgnoreCase) == true)
        {
            // As on the Rewizor GT path, an exception is recorded as a failure, so the log is still
            // written.
            try
            {
                await TestNexoAsync(dane, bazy, parametry.GetValueOrDefault("okres") ?? "Rok 2025", raport, Wynik);
            }
            catch (Exception ex)
            {
                Wynik(false, "WYJĄTEK: " + ex);
            }
            // The nexo path returns here, so none of the Rewizor GT checks below run for it.
            return await ZapiszAsync(raport, ok, zle);
        }

        // The signature fits the indexed Select overload. The second database (index 1) gets
        // WersjaBilansu.Mikro and every other one WersjaBilansu.Standardowy.
        Sesja Sesja(string b, int i) => new(ProgramInsert.RewizorGT, dane, new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = b, Nazwa = $"Firma {b}", Program = ProgramInsert.RewizorGT, Zgodny = true },
            new Operator("0", "TEST", "Test automatyczny")) { WersjaBilansu = i == 1 ? WersjaBilansu.Mikro : WersjaBilansu.Standardowy };
        // With the default databases, rewek gets the standard balance version and rew_chwilowy the
        // micro one.
        var sesje = bazy.Select(Sesja).ToList();
        var praca = new Praca(sesje, true);

        // These lookups sit outside the try block. If no definition name contains the fragment,
        // First throws and no log is written.
        var definicje = KatalogRaportow.DlaProgramu(ProgramInsert.RewizorGT);
        var bilans = definicje.First(r => r.Nazwa.Contains("bilansu"));
        var rzis = definicje.First(r => r.Nazwa.Contains("zysków"));

        try
        {
            // 1. Bilans w trybie biura: jedna definicja, wszystkie bazy, kolumny Podmiot/NIP/Baza
            raport.AppendLine("== 1. Raport bilansu w trybie biura");
            // The returned tuple holds the merged result table and one summary entry per firm.
            // Later steps reuse both pods and wynik.
            var (wynik, pods) = await WykonawcaBiura.WykonajAsync(bilans, praca,
                new Dictionary<string, object?> { ["RokObrotowy"] = rok, ["WersjaBilansu"] = "Bilans" }, null, CancellationToken.None);
            foreach (var p in pods)
                raport.AppendLine($"     {p.Nazwa}: {p.Wierszy} wierszy, {p.Pominiety ?? "policzona"}, {string.Join(", ", p.Statusy.Select(s => $"{s.Key} {s.Value}"))}");

            // Every session must appear in the summary and none may carry a skip reason.
            Wynik(pods.Count == sesje.Count && pods.All(x => x.Pominiety == null), "wszystkie firmy policzone");
            Wynik(wynik.Kolumny.Take(3).Select(k => k.Naglowek).SequenceEqual(["Podmiot", "NIP", "Baza"]), "kolumny Podmiot / NIP / Baza na początku");
            Wynik(wynik.Klucz is not null, "klucz wiersza zachowany (" + wynik.Klucz?.Naglowek + ")");
            // The merged table must hold exactly the per-firm rows added together, for example 40
            // + 35 = 75.
            Wynik(wynik.Tabela.Rows.Count == pods.Sum(x => x.Wierszy), $"wynik = suma firm ({wynik.Tabela.Rows.Count})");
            // Counts the distinct p_baza values in the merged rows. It is compared only with firms
            // that returned rows, because a firm with zero rows cannot appear in the table.
            var zBaz = wynik.Tabela.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["p_baza"]).Distinct().Count();
            Wynik(zBaz == pods.Count(x => x.Wierszy > 0), $"wiersze z {zBaz} baz");

            // 2. Raport RZiS w trybie biura
            var (wynikRzis, podsumowanieRzis) = await WykonawcaBiura.WykonajAsync(rzis, praca, new Dictionary<string, object?> { ["RokObrotowy"] = rok }, null, CancellationToken.None);
            // For RZiS only the absence of skipped firms is asserted. The row count is just
            // logged.
            Wynik(podsumowanieRzis.All(x => x.Pominiety == null), $"raport RZiS: {wynikRzis.Tabela.Rows.Count} wierszy z {podsumowanieRzis.Count} firm");

            // 3. Rok z poza zakresu firm pomija, nie przerywa
            var (_, pozaZakresem) = await WykonawcaBiura.WykonajAsync(bilans, praca,
                new Dictionary<string, object?> { ["RokObrotowy"] = "2099", ["WersjaBilansu"] = "Bilans" }, null, CancellationToken.None);
            // All is true on an empty list, but pozaZakresem[0] then throws, and the catch below records
            // that as a failure.
            Wynik(pozaZakresem.All(x => x.Pominiety?.Contains("brak roku") == true), "rok 2099: firmy pominięte z powodem (" + pozaZakresem[0].Pominiety + ")");

            // 4. Eksport biurowy: jeden arkusz oraz arkusz na firmę
            raport.AppendLine("\n== 2. Eksport XLSX");
            // The file names are fixed, so each run overwrites the previous temp files.
            var plik = Path.Combine(Path.GetTempPath(), "rs-test-biuro-1.xlsx");
            var plik2 = Path.Combine(Path.GetTempPath(), "rs-test-biuro-2.xlsx");
            // The bool argument selects the layout that the checks below expect: false gives a
            // summary sheet plus one sheet, and true gives a summary plus one sheet per firm that
            // has rows.
            EksportXlsx.ZapiszBiuro(wynik, wynik.Tabela.DefaultView, plik, "test", false, pods);
            EksportXlsx.ZapiszBiuro(wynik, wynik.Tabela.DefaultView, plik2, "test", true, pods);
            using (var wb = new ClosedXML.Excel.XLWorkbook(plik))
            {
                // The first firm's name is expected in cell A2 of the Podsumowanie sheet.
                Wynik(wb.Worksheets.Count == 2 && wb.Worksheet("Podsumowanie").Cell(2, 1).GetString() == pods[0].Nazwa,
                    "jeden arkusz: " + string.Join(" | ", wb.Worksheets.Select(w => w.Name)));
            }
            using (var wb = new ClosedXML.Excel.XLWorkbook(plik2))
            {
                // Each data sheet is assumed to have two non-data cells in column A. A sheet with
                // 12 used cells there counts as 10 data rows.
                var danychWierszy = wb.Worksheets.Where(w => w.Name != "Podsumowanie").Sum(w => w.Column(1).CellsUsed().Count() - 2);
                Wynik(wb.Worksheets.Count == 1 + zBaz && danychWierszy == wynik.Tabela.Rows.Count,
                    $"arkusz na firmę: {string.Join(" | ", wb.Worksheets.Select(w => w.Name))}, {danychWierszy} wierszy danych");
            }
            File.Delete(plik);
            File.Delete(plik2);
            // 5. Dopasowanie pozycji (Id + ścieżka)
            var pola = async (Sesja s, string wer) =>
            {
                // Builds the placement model of one firm for one balance version. Fields are keyed
                // by Id, so a duplicate Id in the flattened tree makes ToDictionary throw.
                var k = await RepozytoriumSprawozdania.KontekstAsync(s, rok, wer);
                var drzewo = await RepozytoriumSprawozdania.DrzewoPolAsync(s, k);
                return new FirmaUmiejscowienia
                {
                    Sesja = s,
                    Kontekst = k,
                    Drzewo = drzewo,
                    Pola = UmiejscowienieWidok.Splaszcz(drzewo).ToDictionary(x => x.Id),
                    Definicje = await RepozytoriumSprawozdania.DefinicjeAsync(s, k),
                    LataNastepne = await RepozytoriumSprawozdania.LataNastepneAsync(s, k),
                };
            };
            raport.AppendLine("\n== 3. Dopasowanie pozycji (Id + ścieżka)");
            // The same second firm is loaded twice, once per balance version, to test matching
            // across versions.
            var a = await pola(sesje[0], "Bilans");
            var b = await pola(sesje[1], "Bilans");
            var bMikro = await pola(sesje[1], "Bilans dla jednostek mikro");
            // Only definable fields are checked for counterparts.
            var wspolneA = a.Pola.Values.Where(x => x.Definiowalne).ToList();
            // Between two firms on the same version, every definable field is expected to find a
            // counterpart with an identical path.
            var doB = wspolneA.Count(x => b.Odpowiednik(x) is { } om && om.Sciezka == x.Sciezka);
            Wynik(doB == wspolneA.Count, $"Bilans → Bilans innej firmy: {doB} z {wspolneA.Count} pozycji");
            // Against the micro version a field may have no counterpart. If it does, the path must
            // be identical, so any mismatch counts as an error.
            var doMikro = wspolneA.Count(x => bMikro.Odpowiednik(x) is { } om && om.Sciezka != x.Sciezka);
            Wynik(doMikro == 0, $"Bilans → mikro: 0 błędnych dopasowań (dopasowano {wspolneA.Count(x => bMikro.Odpowiednik(x) is not null)} o identycznej ścieżce)");

            // 6. Dodanie 248 na obu firmach (biuro: operacje) i cofnięcie
            raport.AppendLine("\n== 4. Konto 248 w obu firmach: podpowiedź → zapis per firma → cofnij");
            // The suggestion is computed from the first firm's definitions and fields. The second
            // firm gets the matching counterpart of the suggested field.
            var podp = Podpowiedzi.Dla("248", "248", a.Definicje, a.Pola);
            Wynik(podp is not null, "podpowiedź w firmie 1: " + podp?.Pole.Sciezka + " / " + podp?.Funkcja);
            if (podp is not null)
            {
                var operacje = new List<(FirmaUmiejscowienia F, OperacjaUmiejscowienia Operacja)>();
                // The undo runs in finally, so an exception after the first write leaves no 248
                // definition behind.
                try
                {
                    // Only the first two firms are written to, even when more databases were
                    // given.
                    foreach (var f in new[] { a, b })
                    {
                        // w pozostałych firmach docelowa pozycja to odpowiednik pozycji z podpowiedzi
                        var pole = ReferenceEquals(f, a) ? podp.Pole : f.Odpowiednik(podp.Pole);
                        Wynik(pole is not null, $"{f.Sesja.Podmiot.Baza}: pozycja {pole?.Id} {pole?.EtykietaPelna}");
                        if (pole is null)
                            continue;
                        // Exactly one definition is submitted, so the check below expects exactly
                        // one Id added.
                        var wynikZapisu = await ZapisUmiejscowienia.DodajAsync(f.Sesja, f.Kontekst,
                            [new NowaDefinicja("248", pole.Id, podp.Funkcja, podp.Korygujaco)]);
                        // The operation is built right after the write, so the undo below can
                        // reverse exactly the Ids that were added.
                        var operacja = DziennikOperacji.Nowa(f.Sesja, f.Kontekst, RodzajOperacji.Dodanie,
                            wynikZapisu.Dodane.Select(x => new WierszDziennika(x.Id, x.Definicja.Konto, x.Definicja.IdPola, pole.Sciezka, x.Definicja.Funkcja, x.Definicja.Korygujaco)));
                        // Only firms that were actually written to are listed here, and only those are
                        // undone, even when journaling fails.
                        operacje.Add((f, operacja));
                        // The operation is appended to the journal after it has been added to
                        // operacje, so a journaling failure still leaves the write scheduled for
                        // undo.
                        DziennikOperacji.Dopisz(f.Sesja, operacja);
                        Wynik(wynikZapisu.Dodane.Count == 1, f.Sesja.Podmiot.Baza + ": dodano Id " + string.Join(", ", wynikZapisu.Dodane.Select(x => x.Id)));
                    }

                    // raport po zmianie: obie firmy, wpis na właściwej pozycji
                    var (_, podsumowaniePo) = await WykonawcaBiura.WykonajAsync(bilans, praca,
                        new Dictionary<string, object?> { ["RokObrotowy"] = rok, ["WersjaBilansu"] = "Bilans" }, null, CancellationToken.None);
                    // The post-write report is only logged, and nothing about it is asserted.
                    raport.AppendLine("     po zapisie: " + string.Join(", ", podsumowaniePo.Select(x => $"{x.Nazwa} {x.Wierszy}")));
                }
                finally
                {
                    // The undo runs only for firms recorded in operacje, in write order.
                    foreach (var (f, operacja) in operacje)
                    {
                        await DziennikOperacji.CofnijAsync(f.Sesja, operacja);
                        // Removes journal entries of operator "TEST", the login given to every
                        // session built above.
                        DziennikOperacji.UsunOperacjeOperatora(f.Sesja, "TEST");
                        // Rereads the 248 definitions from the database, so the check sees the
                        // state actually stored after the undo.
                        var po = await RepozytoriumSprawozdania.DefinicjeAsync(f.Sesja, f.Kontekst, "248");
                        Wynik(po.Count == 0, f.Sesja.Podmiot.Baza + ": cofnięto, 248 bez definicji");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The full exception text goes into the log, and the checks already recorded are kept.
            Wynik(false, "WYJĄTEK: " + ex);
        }

        return await ZapiszAsync(raport, ok, zle);
    }

    /// <summary>Test pełnej ścieżki nexo - raporty w trybie biura.</summary>
    private static async Task TestNexoAsync(DaneSerwera dane, string[] bazy, string okres, System.Text.StringBuilder raport, Action<bool, string> Wynik)
    {
        // The sessions match the Rewizor GT path except for the program. The reports here take an
        // Okres parameter instead of RokObrotowy.
        Sesja Sesja(string b, int i) => new(ProgramInsert.RewizorNexo, dane, new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = b, Nazwa = $"Firma {b}", Program = ProgramInsert.RewizorNexo, Zgodny = true },
            new Operator("0", "TEST", "Test automatyczny")) { WersjaBilansu = i == 1 ? WersjaBilansu.Mikro : WersjaBilansu.Standardowy };
        var sesje = bazy.Select(Sesja).ToList();
        var praca = new Praca(sesje, true);

        var definicje = KatalogRaportow.DlaProgramu(ProgramInsert.RewizorNexo);
        var bilans = definicje.First(r => r.Nazwa.Contains("bilansu"));
        var rzis = definicje.First(r => r.Nazwa.Contains("zysków"));
        raport.AppendLine("== nexo: raporty w trybie biura");

        var (wynik, pods) = await WykonawcaBiura.WykonajAsync(bilans, praca,
            new Dictionary<string, object?> { ["Okres"] = okres, ["WersjaBilansu"] = "*" }, null, CancellationToken.None);
        foreach (var p in pods)
            raport.AppendLine($"     {p.Nazwa}: {p.Wierszy} wierszy, {p.Pominiety ?? "policzona"}, {string.Join(", ", p.Statusy.Select(s => $"{s.Key} {s.Value}"))}");
        Wynik(pods.All(x => x.Pominiety == null), "bilans: wszystkie firmy policzone");
        // On nexo the row key is expected to be the Konto column, with a Status column also
        // present.
        Wynik(wynik.Klucz?.Naglowek == "Konto" && wynik.Kolumny.Any(k => k.Naglowek == "Status"), "klucz Konto i kolumna Status");

        // każda firma: sprawozdanie z parametrów własnego okresu
        var kolSpr = wynik.Kolumny.First(k => k.Naglowek == "Sprawozdanie").Nazwa;
        // For each firm, the report name expected from its own period context is compared with the
        // names in its rows. A firm with no rows passes, because All is true on an empty list.
        foreach (var s in sesje)
        {
            var oczekiwane = (await RepozytoriumSprawozdania.KontekstAsync(s, okres, "*")).NazwaSprawozdania;
            var druk = wynik.Tabela.Rows.Cast<System.Data.DataRow>().Where(r => (string)r["p_baza"] == s.Podmiot.Baza).Select(r => (string)r[kolSpr]).Distinct().ToList();
            Wynik(druk.All(n => n == oczekiwane), $"{s.Podmiot.Baza}: bilans z parametrów okresu „{oczekiwane}” (w raporcie: {string.Join(" | ", druk)})");
        }

        var (wynikRzis, podsumowanieRzis) = await WykonawcaBiura.WykonajAsync(rzis, praca,
            new Dictionary<string, object?> { ["Okres"] = okres }, null, CancellationToken.None);
        // The column names are looked up by header. A missing header makes First throw, and the
        // caller's catch records it.
        var kolKonto = wynikRzis.Kolumny.First(k => k.Naglowek == "Konto").Nazwa;
        var kolSpr2 = wynikRzis.Kolumny.First(k => k.Naglowek == "Sprawozdanie").Nazwa;
        // Selects only the rows of the comparative RZiS variant, matched by report name.
        var porownawczy = wynikRzis.Tabela.Rows.Cast<System.Data.DataRow>().Where(r => ((string)r[kolSpr2]).Contains("porównawczy")).ToList();
        Wynik(podsumowanieRzis.All(x => x.Pominiety == null) && wynikRzis.Tabela.Rows.Count > 0, $"RZiS: {wynikRzis.Tabela.Rows.Count} wierszy z {podsumowanieRzis.Count} firm");
        // In the comparative variant, no account may start with 490 or with 5.
        Wynik(porownawczy.All(r => !((string)r[kolKonto]).StartsWith("490") && !((string)r[kolKonto]).StartsWith('5')), $"RZiS porównawczy bez 490 i zespołu 5 ({porownawczy.Count} wierszy porównawczego)");

        // If the summary is empty, pozaZakresem[0] throws, and the caller's catch records that as
        // a failure.
        var (_, pozaZakresem) = await WykonawcaBiura.WykonajAsync(bilans, praca,
            new Dictionary<string, object?> { ["Okres"] = "Rok 2099", ["WersjaBilansu"] = "100" }, null, CancellationToken.None);
        Wynik(pozaZakresem.All(x => x.Pominiety?.Contains("brak okresu") == true), "okres 2099: firmy pominięte (" + pozaZakresem[0].Pominiety + ")");

        var plik = Path.Combine(Path.GetTempPath(), "rs-test-biuro-nexo.xlsx");
        // Per-firm layout: one summary sheet plus one sheet for each firm that returned rows.
        EksportXlsx.ZapiszBiuro(wynik, wynik.Tabela.DefaultView, plik, "test nexo", true, pods);
        using (var wb = new ClosedXML.Excel.XLWorkbook(plik))
            Wynik(wb.Worksheets.Count == 1 + pods.Count(p => p.Wierszy > 0), "XLSX arkusz na firmę: " + string.Join(" | ", wb.Worksheets.Select(w => w.Name)));
        File.Delete(plik);
    }

    /// <summary>
    /// Appends the totals and writes the whole log as UTF-8 to test-biura.txt in Log.Katalog,
    /// replacing any earlier file.
    /// </summary>
    private static async Task<string> ZapiszAsync(System.Text.StringBuilder raport, int ok, int zle)
    {
        raport.AppendLine($"\nWynik: {ok} OK, {zle} ŹLE");
        var plik = Path.Combine(Log.Katalog, "test-biura.txt");
        await File.WriteAllTextAsync(plik, raport.ToString(), System.Text.Encoding.UTF8);
        // The file is written before this throw, so the path named in the message always has the
        // full details.
        if (zle > 0)
            throw new InvalidOperationException($"Test biura: {zle} błędów - szczegóły w {plik}");
        return plik;
    }
}
