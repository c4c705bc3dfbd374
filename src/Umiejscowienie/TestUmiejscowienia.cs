/*
 * Runs an end-to-end check of account-to-field definitions against a live database and returns the
 * path of a text report listing each check as OK or ŹLE. UruchomAsync reads key=value options and
 * builds a session, then works through numbered sections. Each section adds or removes definitions
 * through ZapisUmiejscowienia, records some changes in DziennikOperacji, and re-runs the balance
 * report to compare the accounts or statuses it lists. The local functions Sprawdz, RaportKont and
 * Statusy share the StringBuilder and the ok/zle counters. After the steps, cleanup undoes any
 * unfinished journalled change held in op, removes the "TEST" operator's history entries, and
 * writes the file.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Test umiejscowienia na żywej bazie.
///
/// Sprawdza po kolei: odczyt kontekstu i drzewa pól, raport wpływu, usunięcie pozycji otwartej
/// (konto 840), cofnięcie z dziennika, ponowne dodanie i cofnięcie (konto 248), blokadę definicji
/// (symulacja otwartego okna „Definiuj” na innym stanowisku), statusy pozycji oraz powielenie w roku
/// następnym — a na końcu sprawdza, czy przywrócono stan sprzed testu.
///
/// Każdy błąd jest zapisywany do pliku, żeby dało się potwierdzić, co jest zepsute, nawet gdy okno
/// odmówi uruchomienia. Wynik: &lt;Log.Katalog&gt;\test-umiejscowienia.txt.
/// </summary>
public static class TestUmiejscowienia
{
    /// <summary>
    /// Only arguments containing '=' are read; any option left out falls back to the defaults
    /// below.
    /// </summary>
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Each argument is split on its first '=' only, so "--baza=a=b" gives key "baza" and value
        // "a=b". Leading dashes are trimmed from the key. A repeated key makes ToDictionary throw
        // before the try block, so no report file is written.
        var opcje = argumenty.Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2))
            .ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1], StringComparer.OrdinalIgnoreCase);

        string serwer = opcje.GetValueOrDefault("serwer") ?? ".\\SQL2019";
        string baza = opcje.GetValueOrDefault("baza") ?? "rewek";
        string rok = opcje.GetValueOrDefault("rok") ?? "2026";

        var raport = new System.Text.StringBuilder($"Test umiejscowienia {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serwer} / {baza} / {rok}\n\n");

        // Sprawdz counts these, and they are printed as the totals at the end.
        int ok = 0, zle = 0;
        void Sprawdz(bool warunek, string opis)
        {
            // "OK " carries a trailing space so that both markers are three characters wide.
            raport.AppendLine($"{(warunek ? "OK " : "ŹLE")}  {opis}");
            if (warunek) ok++; else zle++;
        }

        // The operator login "TEST" must match the string passed to UsunOperacjeOperatora in the
        // cleanup, or the history entries made by this run stay behind.
        var sesja = new Sesja(ProgramInsert.RewizorGT, new DaneSerwera(serwer, true, "", ""),
            new InformacjaSerwera("", "", ""), new Podmiot { Baza = baza, Program = ProgramInsert.RewizorGT, Zgodny = true },
            new Operator("0", "TEST", "Test automatyczny"), false);

        // A journalled change not yet undone; the cleanup below undoes it when the test breaks off.
        OperacjaUmiejscowienia? op = null;
        // Any exception in the sections becomes a single ŹLE line and skips the remaining
        // sections; the cleanup after the catch still runs.
        try
        {
            var kontekst = await RepozytoriumSprawozdania.KontekstAsync(sesja, rok, "Bilans");
            raport.AppendLine($"Kontekst: rok {kontekst.Rok} (Id {kontekst.IdRoku}), {kontekst.NazwaSprawozdania} (Id {kontekst.IdSprawozdania})\n");

            var drzewo = await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, kontekst);
            // The flattened tree is keyed by field Id; a duplicate Id would throw here.
            var pola = Splaszcz(drzewo).ToDictionary(x => x.Id);
            // Skip(10).First() runs before Sprawdz is called, so a tree with fewer than 11 fields
            // throws and lands in the catch instead of giving a ŹLE line.
            Sprawdz(pola.Count > 100, $"Drzewo pozycji: {drzewo.Count} korzeni, {pola.Count} pozycji; przykład: {pola.Values.Skip(10).First().Sciezka}");

            // The first report whose name contains "bilansu" (case-sensitive) is reused by both
            // RaportKont and Statusy.
            var raportBilansu = KatalogRaportow.DlaProgramu(ProgramInsert.RewizorGT).First(r => r.Nazwa.Contains("bilansu"));

            // Returns the "Konto" column values in report row order. The order matters because the
            // final check compares with SequenceEqual.
            async Task<List<string>> RaportKont()
            {
                var w = await WykonawcaRaportu.WykonajAsync(raportBilansu, sesja,
                    new Dictionary<string, object> { ["RokObrotowy"] = rok, ["WersjaBilansu"] = "Bilans" }, CancellationToken.None);
                string kol = w.Kolumny.First(k => k.Naglowek == "Konto").Nazwa;
                // The (string) cast throws if a row holds DBNull in the account column.
                return w.Tabela.Rows.Cast<DataRow>().Select(wiersz => (string)wiersz[kol]).ToList();
            }

            // Baseline that the final check compares against once every section has run.
            var kontaPrzed = await RaportKont();
            raport.AppendLine($"Raport przed testem: {string.Join(", ", kontaPrzed)}\n");

            // 1. Pozycja otwarta, dodana w Rewizorze (840) — usunięcie i cofnięcie
            raport.AppendLine("== 1. Konto 840 (dodane w Rewizorze): usuń → cofnij");
            var def840 = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "840");
            if (def840.Count == 0)
                raport.AppendLine("--   pominięte: 840 nie jest teraz podłączone (usunięte w programie albo w Rewizorze)");
            else
                Sprawdz(true, "840 ma definicje: " + string.Join("; ", def840.Select(d => $"Id {d.Id} {d.Funkcja} pole {d.IdPola}")));
            // Only here and in section 2 is op set. It stays non-null from journalling until the
            // undo and all checks succeed, so a throw in between leaves the change for the cleanup
            // to undo.
            if (def840.Count >= 1)
            {
                var usunieto = await ZapisUmiejscowienia.UsunAsync(sesja, kontekst, def840);
                // Each journal row takes the field path from the flattened tree, or an empty path
                // when the field Id is not in it.
                op = DziennikOperacji.Nowa(sesja, kontekst, RodzajOperacji.Usuniecie, usunieto.Usuniete.Select(d =>
                    new WierszDziennika(d.Id, d.Konto, d.IdPola, pola.GetValueOrDefault(d.IdPola)?.Sciezka ?? "", d.Funkcja, d.Korygujaco)));
                DziennikOperacji.Dopisz(sesja, op);
                Sprawdz(usunieto.Usuniete.Count == def840.Count, $"usunięto {usunieto.Usuniete.Count} wiersz(y)");
                var kontaPoUsunieciu = await RaportKont();
                Sprawdz(kontaPoUsunieciu.Contains("840"), "raport pokazuje 840 jako niepodłączone");
                // Undo re-creates the rows with new Ids, which is why the next check matches on
                // IdPola and Funkcja rather than Id.
                await DziennikOperacji.CofnijAsync(sesja, op);
                var powrot = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "840");
                // This needs equal counts plus a match for every restored row. For example, two
                // originals on the same field with different functions would still pass if both
                // came back with one function, because each restored row only needs some match.
                Sprawdz(powrot.Count == def840.Count && powrot.All(d => def840.Any(x => x.IdPola == d.IdPola && x.Funkcja == d.Funkcja)),
                    $"cofnięcie przywróciło definicję (nowe Id {string.Join(", ", powrot.Select(d => d.Id))})");
                var kontaPo = await RaportKont();
                Sprawdz(!kontaPo.Contains("840"), "raport znów nie pokazuje 840");
                op = null;
            }

            // 2. Pozycja bez definicji (248) — dodanie i cofnięcie
            raport.AppendLine("\n== 2. Konto 248: podpowiedź → dodaj → cofnij");
            var kontaDoPodpowiedzi = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, null);
            var podpowiedz = Podpowiedzi.Dla("248", "248", kontaDoPodpowiedzi, pola);
            // The null-conditional accesses let the description be built even when no suggestion
            // was found.
            Sprawdz(podpowiedz != null, $"podpowiedź: {podpowiedz?.Pole.Sciezka} / {podpowiedz?.Funkcja} ({podpowiedz?.Uzasadnienie})");

            if (podpowiedz != null)
            {
                var dodano = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst, new[] { new NowaDefinicja("248", podpowiedz.Pole.Id, podpowiedz.Funkcja, podpowiedz.Korygujaco) });
                op = DziennikOperacji.Nowa(sesja, kontekst, RodzajOperacji.Dodanie, dodano.Dodane.Select(d => new WierszDziennika(d.Id, d.Definicja.Konto, d.Definicja.IdPola, podpowiedz.Pole.Sciezka, d.Definicja.Funkcja, d.Definicja.Korygujaco)));
                DziennikOperacji.Dopisz(sesja, op);
                Sprawdz(dodano.Dodane.Count == 1, $"dodano Id {string.Join(", ", dodano.Dodane.Select(d => d.Id))}");
                var kontaPoDodaniu = await RaportKont();
                Sprawdz(!kontaPoDodaniu.Contains("248"), "raport nie pokazuje już 248");

                // The identical definition is sent again; it is expected to be returned in
                // PominieteDuplikaty, not added.
                var ponowneDodanie = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst,
                    new[] { new NowaDefinicja("248", podpowiedz.Pole.Id, podpowiedz.Funkcja, podpowiedz.Korygujaco) });
                Sprawdz(ponowneDodanie.Dodane.Count == 0 && ponowneDodanie.PominieteDuplikaty.Count == 1,
                    "ponowne dodanie tego samego = pominięty duplikat");

                // Undo through the journal removes the row added at the start of this section.
                await DziennikOperacji.CofnijAsync(sesja, op);
                var powrot248 = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "248");
                Sprawdz(powrot248.Count == 0, "cofnięcie usunęło definicję 248");
                var kontaOstatecznie = await RaportKont();
                Sprawdz(kontaOstatecznie.Contains("248"), "raport znów pokazuje 248");
                op = null;
            }

            // 3. Blokada — rekord w ins_blokada (obtype 407)
            raport.AppendLine("\n== 3. Blokada definicji (symulacja otwartego okna Definiuj na innym stanowisku)");
            // Keeps the result of a save that went through while the lock row existed, so it can
            // be removed after the lock is gone.
            WynikDodania? mimoBlokady = null;
            // A separate connection, opened here and disposed in the outer finally, inserts and
            // deletes the lock row itself.
            SqlConnection c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
            try
            {
                // The DELETE below uses the same id, obextra 0 and obtype 407; the two statements
                // must stay in step, or a lock row is left behind.
                await Wykonaj(c, $"INSERT INTO dbo.ins_blokada (obid, obextra, obtype, workstation, username) " +
                                 $"VALUES ({kontekst.IdSprawozdania}, 0, 407, 'STANOWISKO-TEST', 'Tester (test)')");
                try
                {
                    // The target is the first definable field in dictionary order. Only
                    // DefinicjaZablokowanaException counts as a pass; any other exception reaches
                    // the outer catch after the finally has deleted the lock row.
                    mimoBlokady = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst, new[] { new NowaDefinicja("248", pola.Values.First(x => x.Definiowalne).Id, "SaldoWn", false) });
                    Sprawdz(false, "zapis przeszedł mimo blokady");
                }
                catch (DefinicjaZablokowanaException ex) { Sprawdz(true, $"zapis odrzucony: {ex.Message}"); }
                finally
                {
                    // Runs whether or not the save threw, and before the connection is disposed.
                    await Wykonaj(c, $"DELETE FROM dbo.ins_blokada WHERE obid = {kontekst.IdSprawozdania} AND obextra = 0 AND obtype = 407");
                }
            }
            finally { await c.DisposeAsync(); }
            // A save let through despite the lock is removed once the lock is gone.
            if (mimoBlokady != null)
                await ZapisUmiejscowienia.UsunAsync(sesja, kontekst, mimoBlokady.Dodane.Select(d => new DefinicjaKonta(d.Id, d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)).ToList());

            var bezZapisu = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "248");
            Sprawdz(bezZapisu.Count == 0, "przy blokadzie nic nie zapisano");

            // With the lock row gone, the same definition must save exactly once. It is then
            // removed directly, not through the journal.
            var poBlokadzie = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst, new[] { new NowaDefinicja("248", pola.Values.First(x => x.Definiowalne).Id, "SaldoWn", false) });
            Sprawdz(poBlokadzie.Dodane.Count == 1, "po zamknięciu „Definiuj” zapis przechodzi");
            await ZapisUmiejscowienia.UsunAsync(sesja, kontekst, poBlokadzie.Dodane.Select(d => new DefinicjaKonta(d.Id, d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)).ToList());

            // 4. Status pozycji podlegający umiejscowieniu (0.3.2): podłączenie podpozycji 030-05-01 usuwa
            //    ją z raportu, a status 030-05 zmienia z „niepodłączone” na „dziedziczy” i na odwrót po cofnięciu
            raport.AppendLine("\n== 4. Statusy (0.3.2): podłączenie głębszej analityki 030-05-01");
            // Maps each listed account to its status text; a duplicate account row in the report
            // would make ToDictionary throw.
            async Task<Dictionary<string, string>> Statusy()
            {
                var r = await WykonawcaRaportu.WykonajAsync(raportBilansu, sesja,
                    new Dictionary<string, object> { ["RokObrotowy"] = rok, ["WersjaBilansu"] = "Bilans" }, CancellationToken.None);
                string kolKonto = r.Kolumny.First(k => k.Naglowek == "Konto").Nazwa, kolStatus = r.Kolumny.First(k => k.Naglowek == "Status").Nazwa;
                return r.Tabela.Rows.Cast<DataRow>().ToDictionary(w => (string)w[kolKonto], w => (string)w[kolStatus]);
            }
            var statusyPrzed = await Statusy();
            raport.AppendLine($"     przed: 030 = {statusyPrzed.GetValueOrDefault("030")}, 030-05 = {statusyPrzed.GetValueOrDefault("030-05")}, " +
                $"030-05-01 = {statusyPrzed.GetValueOrDefault("030-05-01")}, 030-01-01 = {statusyPrzed.GetValueOrDefault("030-01-01")}");
            // The section runs only when 030-05-01 was listed before any change.
            if (statusyPrzed.ContainsKey("030-05-01"))
            {
                // Uses the field of the first 030-01 definition, or the first definable field when
                // 030-01 has none.
                var pole = (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "030-01")).FirstOrDefault()?.IdPola
                    ?? pola.Values.First(x => x.Definiowalne).Id;
                var dodano = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst, new[] { new NowaDefinicja("030-05-01", pole, "SaldoWn", false) });
                try
                {
                    var po = await Statusy();
                    Sprawdz(!po.ContainsKey("030-05-01"), "030-05-01 po fizycznym podłączeniu znika z raportu");
                    Sprawdz(po.GetValueOrDefault("030-05") == "dziedziczy", $"030-05 ma status „dziedziczy” ({po.GetValueOrDefault("030-05")})");
                    Sprawdz(po.GetValueOrDefault("030") == "dziedziczy", $"030 dalej „dziedziczy” ({po.GetValueOrDefault("030")})");
                }
                // The definition is removed even when a check throws.
                finally { await ZapisUmiejscowienia.UsunAsync(sesja, kontekst, dodano.Dodane.Select(d => new DefinicjaKonta(d.Id, d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)).ToList()); }
                // Read after the finally has removed the temporary definition, so both accounts
                // should be back to "niepodłączone".
                var cofniete = await Statusy();
                Sprawdz(cofniete.GetValueOrDefault("030-05-01") == "niepodłączone" && cofniete.GetValueOrDefault("030-05") == "niepodłączone",
                    "po cofnięciu 030-05 i 030-05-01 znów „niepodłączone”");
            }
            // Only the before-test status is checked, and only when 030-01-01 appears in the
            // report.
            if (statusyPrzed.ContainsKey("030-01-01"))
                Sprawdz(statusyPrzed["030-01-01"].StartsWith("ujęte przez konto nadrzędne 030-01"), $"030-01-01: {statusyPrzed["030-01-01"]}");

            // 5. Rok następny (półrocze pomijane)
            raport.AppendLine("\n== 5. Zapis także w latach następnych");
            var lata = await RepozytoriumSprawozdania.LataNastepneAsync(sesja, kontekst);
            raport.AppendLine($"     lata następne: {string.Join(", ", lata.Select(n => n.Kontekst.Rok + (n.PowodPominiecia == null ? "" : $" (pominięty: {n.PowodPominiecia})")))}");
            // The first following year with no skip reason; years with PowodPominiecia set are
            // only listed.
            var drugi = lata.FirstOrDefault(n => n.PowodPominiecia == null)?.Kontekst;
            // Also needs the suggestion from section 2, so this section is skipped whenever
            // section 2 found none.
            if (drugi != null && podpowiedz != null)
            {
                var paczka = new[] { new NowaDefinicja("248", podpowiedz.Pole.Id, podpowiedz.Funkcja, podpowiedz.Korygujaco) };
                var w1 = await ZapisUmiejscowienia.DodajAsync(sesja, kontekst, paczka);
                // Starts empty so the finally can iterate it even when matching or saving in the
                // second year throws.
                var w2 = new WynikDodania([], []);
                try
                {
                    // Maps the batch onto the next year's fields; entries that cannot be mapped
                    // come back in pominiete and are appended to the message.
                    var (lista, pominiete) = await RepozytoriumSprawozdania.DopasujDoRokuAsync(sesja, drugi, paczka);
                    w2 = await ZapisUmiejscowienia.DodajAsync(sesja, drugi, lista);
                    Sprawdz(w1.Dodane.Count == 1 && w2.Dodane.Count == 1,
                        $"248 zapisane w {kontekst.Rok} i w {drugi.Rok}" + (pominiete.Count > 0 ? $" (pominięte: {string.Join("; ", pominiete)})" : ""));
                    var powrot248 = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, drugi, "248");
                    Sprawdz(powrot248.Count == 1, $"w roku {drugi.Rok} konto 248 ma definicję");
                }
                finally
                {
                    // sprzątanie: usuwamy to, co dodaliśmy, oba lata - także po wyjątku
                    foreach (var (k, w) in new[] { (kontekst, w1), (drugi, w2) })
                        await ZapisUmiejscowienia.UsunAsync(sesja, k, w.Dodane.Select(d => new DefinicjaKonta(d.Id, d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)).ToList());
                }
                // Both years are checked again after the finally, so a failed removal in either
                // one gives ŹLE.
                bool posprzatane = (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, drugi, "248")).Count == 0
                    && (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst, "248")).Count == 0;
                // The description is empty, so the report shows only the marker on this line.
                Sprawdz(posprzatane, "");
            }
            else
            {
                raport.AppendLine("--   pominięte: brak roku następnego z tym samym sprawozdaniem");
            }

            // Stan sprzed testu przywrócony?
            var kontaPosle = await RaportKont();
            // SequenceEqual is order-sensitive: the same accounts in a different order still give
            // ŹLE.
            Sprawdz(kontaPosle.SequenceEqual(kontaPrzed), "raport po teście = przed testem (" + string.Join(", ", kontaPosle) + ")");
            // Counts every row with obtype 407, not just this test's own, so a lock held by
            // another workstation also makes this fail.
            var blokadyPo = await BlokadyAsync(sesja);
            Sprawdz(blokadyPo == 0, "po teście nie została żadna blokada w ins_blokada");
        }
        catch (Exception ex)
        {
            // The whole exception text, including the stack trace, goes into the report.
            Sprawdz(false, "WYJĄTEK: " + ex);
        }

        // Zawsze czyścimy swoje wpisy z historii, choćby test urwał się w połowie - najpierw
        // cofając zmianę, której przerwany test nie zdążył cofnąć.
        try
        {
            // Matches only when op is non-null and not yet undone, which happens only when section
            // 1 or 2 broke off midway.
            if (op is { CofnietaPrzez: null })
                raport.AppendLine("\nCofnięto operację przerwanego testu: " + (await DziennikOperacji.CofnijAsync(sesja, op)).Opis);
            raport.AppendLine("\nUsunięto z historii wpisów testu: " + DziennikOperacji.UsunOperacjeOperatora(sesja, "TEST"));
        }
        catch (Exception ex) { raport.AppendLine("Nie udało się wyczyścić historii testu: " + ex.Message); }

        raport.AppendLine($"\nRazem: {ok} OK, {zle} ŹLE");
        // CreateDirectory does nothing if the folder exists. WriteAllText overwrites the previous
        // run's file, and Encoding.UTF8 writes a byte-order mark.
        Directory.CreateDirectory(Log.Katalog);
        string sciezka = Path.Combine(Log.Katalog, "test-umiejscowienia.txt");
        File.WriteAllText(sciezka, raport.ToString(), System.Text.Encoding.UTF8);
        return sciezka;
    }

    /// <summary>
    /// Depth-first, with each parent before its children: root A with children B (child C) and D
    /// yields A, B, C, D. The result is lazy and is recomputed on every enumeration.
    /// </summary>
    private static IEnumerable<PoleSprawozdania> Splaszcz(IEnumerable<PoleSprawozdania> pola) =>
        pola.SelectMany(x => new[] { x }.Concat(Splaszcz(x.Podrzedne)));

    /// <summary>
    /// Runs one non-query command on the caller's connection; the caller keeps ownership and
    /// disposes it.
    /// </summary>
    private static async Task Wykonaj(SqlConnection c, string sql)
    {
        var cmd = c.CreateCommand();
        try { cmd.CommandText = sql; await cmd.ExecuteNonQueryAsync(); } finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// Opens its own connection, disposed in the finally, so it works after the section 3
    /// connection is closed.
    /// </summary>
    private static async Task<int> BlokadyAsync(Sesja sesja)
    {
        var c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
        try
        {
            var cmd = c.CreateCommand();
            // COUNT(*) returns an int scalar, so the direct (int) cast holds.
            try { cmd.CommandText = "SELECT COUNT(*) FROM dbo.ins_blokada WHERE obtype = 407"; return (int)await cmd.ExecuteScalarAsync(); }
            finally { await cmd.DisposeAsync(); }
        }
        finally { await c.DisposeAsync(); }
    }
}
