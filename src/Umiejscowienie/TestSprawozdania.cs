/*
 * Checks, without a window, that the placement report picks the same financial statement as step
 * 2, using arguments serwer=, baza=, okres= and konto=. It reads the balance-version list and
 * then, for three cases (the profit and loss account and the balance sheet with version "*" and
 * "100"), the statement list. It runs the report and the step-2 context for each listed statement
 * and compares the statement names and the connected accounts. Every check goes through the local
 * Ok function, which counts results and appends a line to the shared StringBuilder. The text is
 * written to the log directory before any failure is thrown.
 */
using System.Data;
using System.Text;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

// Test wyboru sprawozdania raportu umiejscowienia (bez okna, argumenty
// serwer= baza= okres= konto=), tymi samymi driverami co raport:
// sprawdza listę wersji bilansu i listę sprawozdań (pierwsza pozycja „*"
// lub pusta) dla rachunku zysków i bilansu (wersja wg parametrów oraz
// wersja 100), uruchamia raport dla każdej wybranej pozycji i
// porównuje jego sprawozdania z krokiem 2. Raport do
// test-sprawozdania.txt w katalogu logu.
public static class TestSprawozdania
{
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Arguments without '=' are ignored. Leading dashes are stripped and only the first '='
        // splits, so "--Konto=a=b" becomes key "konto" with value "a=b". A key given twice makes
        // ToDictionary throw.
        var parametry = argumenty
            .Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2))
            .ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1],
                StringComparer.OrdinalIgnoreCase);
        var serwer = parametry.GetValueOrDefault("serwer") ?? @".\SQL2017";
        var baza = parametry.GetValueOrDefault("baza") ?? "Nexo_Demo_2";
        var okres = parametry.GetValueOrDefault("okres") ?? "Rok 2026";
        var konto = parametry.GetValueOrDefault("konto");

        var r = new StringBuilder($"Test wyboru sprawozdania nexo " +
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serwer} / {baza} / {okres}\n");
        var ok = 0;
        var zle = 0;

        // Records one check: it writes an "OK " or "ŹLE" line to the report and increments the
        // matching counter, which sets the final result and the exception at the end.
        void Ok(bool warunek, string opis)
        {
            r.AppendLine($"{(warunek ? "OK " : "ŹLE")}  {opis}");
            if (warunek) ok++; else zle++;
        }

        var sesja = new Sesja(ProgramInsert.RewizorNexo, new DaneSerwera(serwer, true, "", ""), new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = baza, Program = ProgramInsert.RewizorNexo, Zgodny = true },
            new Operator("0", "TEST", "Test automatyczny"), false);

        var katalog = KatalogRaportow.DlaProgramu(ProgramInsert.RewizorNexo);
        // First throws if no catalogue report has "bilansu" in its name. The balance definition is
        // reused as two of the test cases below.
        var defBilansu = katalog.First(r => r.Nazwa.Contains("bilansu"));
        var listaWersji = await WykonawcaRaportu.ListaAsync(
            defBilansu.Parametry.Single(x => x.Nazwa == "WersjaBilansu"), sesja,
            CancellationToken.None, new Dictionary<string, object> { ["Okres"] = okres });
        foreach (var poz in listaWersji)
            r.AppendLine($"     lista wersji bilansu: [{poz.Wartosc}] {poz.Etykieta}");
        // The version list must start with the "*" entry, which means the version is taken from
        // the period's parameters.
        Ok(listaWersji.Count > 0 && listaWersji[0].Wartosc == "*",
            "pierwsza wersja bilansu: według parametrów okresu");

        // A null version leaves WersjaBilansu out of the parameter values. It is also passed as
        // null to step 2, so the profit and loss case runs without a balance version.
        var przypadki = new[]
        {
            (def : katalog.First(r => r.Nazwa.Contains("zysków")), wersja : (string?)null),
            (def : defBilansu, wersja : "*"),
            (def : defBilansu, wersja : "100"),
        };
        foreach (var (def, wersja) in przypadki)
        {
            r.AppendLine($"\n== {def.Nazwa}{(wersja == null ? "" : " (wersja " + wersja + ")")}");
            // A fresh dictionary for each case keeps the WersjaBilansu of one balance case from
            // reaching the next case.
            var wartosci = new Dictionary<string, object> { ["Okres"] = okres };
            if (wersja != null)
                wartosci["WersjaBilansu"] = wersja;

            var parametrSpraw = def.Parametry.Single(x => x.Nazwa == "Sprawozdanie");
            // The statement list must be recomputed when the period changes, so "Okres" must be
            // among its dependencies.
            Ok(parametrSpraw.Zaleznosci(def.Parametry).Contains("Okres"),
                "lista „Sprawozdanie” zależy od: " + string.Join(", ", parametrSpraw.Zaleznosci(def.Parametry)));
            var listaSpraw = await WykonawcaRaportu.ListaAsync(
                parametrSpraw, sesja, CancellationToken.None, wartosci);
            foreach (var poz in listaSpraw)
                r.AppendLine($"     lista: [{poz.Wartosc}] {poz.Etykieta}");
            // The statement list must be non-empty and open with an empty or "*" entry.
            Ok(listaSpraw.Count > 0 && (listaSpraw[0].Wartosc is "" or "*"), "");

            // Entries with an empty value are skipped, but a "*" entry is run like any other
            // statement.
            foreach (var pozycja in listaSpraw.Where(x => x.Wartosc.Length > 0))
            {
                var parametryRaportu = new Dictionary<string, object>(wartosci) { ["Sprawozdanie"] = pozycja.Wartosc };
                string? bladRaportu = null;
                string? bladKroku = null;
                WynikRaportu? raport = null;
                KontekstSprawozdania? krok = null;
                // Each call has its own try so that a failure in one still lets the other run and
                // report its message.
                try { raport = await WykonawcaRaportu.WykonajAsync(def, sesja, parametryRaportu, CancellationToken.None); }
                catch (Exception ex) { bladRaportu = Komunikaty.Opisz(ex); }
                try { krok = await RepozytoriumSprawozdania.KontekstAsync(sesja, okres, wersja, pozycja.Wartosc); }
                catch (Exception ex) { bladKroku = ex.Message; }

                // If either side failed, the check passes only when both refused. The comparisons
                // below are then skipped.
                if (raport == null || krok == null)
                {
                    Ok(raport == null && krok == null,
                        $"[{pozycja.Wartosc}] raport i krok 2 odmawiają razem: raport „{bladRaportu}”, krok 2 „{bladKroku}”");
                    continue;
                }

                // Columns are located by their header text, and First throws if a header is
                // absent.
                var kolSpraw = raport.Kolumny.First(c => c.Naglowek == "Sprawozdanie").Nazwa;
                var kolKonto = raport.Kolumny.First(c => c.Naglowek == "Konto").Nazwa;
                var kolStatus = raport.Kolumny.First(c => c.Naglowek == "Status").Nazwa;
                var wiersze = raport.Tabela.Rows.Cast<DataRow>().ToList();
                // With no rows, the name falls back to step 2's own name, so the comparison passes
                // and only the row count shows the empty result.
                var nazwaWRaporcie = wiersze.Count > 0 ? (string)wiersze[0][kolSpraw] : krok.NazwaSprawozdania;
                Ok(nazwaWRaporcie == krok.NazwaSprawozdania,
                    $"[{pozycja.Wartosc}] raport „{nazwaWRaporcie}” = krok 2 „{krok.NazwaSprawozdania}” (Id {krok.IdSprawozdania}), wierszy {wiersze.Count}");

                // żadne konto z raportu nie ma podłączenia w kroku 2
                var zKroku = (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, krok))
                    .Select(d => d.Konto).ToHashSet();
                // Accounts that appear in the report but are also connected in step 2 contradict
                // each other. For example, report accounts {201, 202} against step-2 accounts
                // {202} give "202".
                var sprzeczne = wiersze.Select(r => (string)r[kolKonto]).Where(zKroku.Contains).ToList();
                Ok(sprzeczne.Count == 0, $"[{pozycja.Wartosc}] żadne konto z raportu nie ma podłączenia w sprawozdaniu kroku 2" +
                    (sprzeczne.Count > 0 ? " - sprzeczne: " + string.Join(", ", sprzeczne.Take(10)) : ""));

                // This block runs only when konto= was given. An account missing from the report
                // is shown as connected rather than with a status.
                if (konto != null)
                {
                    var wiersz = wiersze.FirstOrDefault(r => (string)r[kolKonto] == konto);
                    r.AppendLine($"     konto {konto}: {(wiersz == null ? "podłączone (brak w raporcie)" : wiersz[kolStatus])}" +
                        (zKroku.Contains(konto) ? ", ma podłączenie w kroku 2" : ""));
                }
                // Lists, for each following year, either the reason it was skipped or the
                // statement Id chosen for it.
                foreach (var nast in await RepozytoriumSprawozdania.LataNastepneAsync(sesja, krok))
                    r.AppendLine($"     lata następne: {nast.Kontekst.Rok} → " +
                        $"{nast.PowodPominiecia ?? $"sprawozdanie Id {nast.Kontekst.IdSprawozdania}"}");
            }
        }

        r.AppendLine($"\nWynik: {ok} OK, {zle} ŹLE");
        var plik = Path.Combine(Log.Katalog, "test-sprawozdania.txt");
        await File.WriteAllTextAsync(plik, r.ToString(), Encoding.UTF8);
        // The throw comes after the file is written, so the details are kept for inspection.
        if (zle > 0)
            throw new InvalidOperationException($"Test wyboru sprawozdania: {zle} błędów - szczegóły w {plik}");
        return plik;
    }
}
