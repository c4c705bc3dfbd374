/*
 * Runs an end-to-end check against a live SQL Server database. It reads the balance-sheet and
 * profit-and-loss structures, adds account-to-position links through ZapisUmiejscowienia, and
 * probes duplicate detection, validation messages and a simulated lock held by another session,
 * then undoes every add it logged. Each check goes through the local Wynik counter into a text
 * report written under Log.Katalog, and any failed check makes the method throw only after that
 * file is written. Before any write it snapshots the change stamps of the period's report headers,
 * and the outer finally deletes the test operator's journal entries and writes those stamps back.
 */
using System.Text;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Test automatyczny na żywej bazie nexo: odczyt, podłączenia, zapis z walidacjami, duplikat, blokada
/// i cofnięcie z historii. Wszystko, co zapisane przez test, cofnięte przez test; dziennik operacji testu usunięty,
/// a data i operator zmiany nagłówków sprawozdań okresu przywrócone sprzed testu.
/// </summary>
public static class TestNexo
{
    /// <summary>
    /// Only arguments containing '=' become options; the others are ignored. The key loses its
    /// leading dashes and is lowercased, so "--Serwer=X" gives key "serwer" with value "X". Split
    /// with a limit of 2 keeps any further '=' inside the value. A repeated key makes ToDictionary
    /// throw before anything runs. Returns the path of the written report.
    /// </summary>
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        var opcje = argumenty.Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2))
            .ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1], StringComparer.OrdinalIgnoreCase);

        // Each option falls back to a fixed default when it is absent from the arguments.
        string serwer = opcje.GetValueOrDefault("serwer") ?? ".\\SQL2017";
        string baza = opcje.GetValueOrDefault("baza") ?? "Nexo_Demo_2";
        string okres = opcje.GetValueOrDefault("okres") ?? "Rok 2026";
        var raport = new StringBuilder($"Test nexo {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serwer} / {baza} / {okres}\n\n");
        int ok = 0, zle = 0;
        // Appends one OK/ŹLE line and bumps ok or zle; those two totals drive the final summary
        // line and the exception at the end.
        void Wynik(bool warunek, string opis) { raport.AppendLine($"{(warunek ? "OK " : "ŹLE")}  {opis}"); if (warunek) ok++; else zle++; }

        // The operator name "TEST" is the one UsunOperacjeOperatora later uses to remove this
        // run's journal entries. The operator id comes from the "operatorid" option, or "0" when
        // it is absent.
        var sesja = new Sesja(ProgramInsert.RewizorNexo,
            new DaneSerwera(serwer, true, "", ""),
            new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = baza, Program = ProgramInsert.RewizorNexo, Zgodny = true },
            new Operator(opcje.GetValueOrDefault("operatorid") ?? "0", "TEST", "Test automatyczny"), false);

        // Runs a report for the period and maps account to status. It finds the columns by their
        // headers "Konto" and "Status", so First throws if either is missing. A repeated account
        // value in the result makes ToDictionary throw.
        async Task<Dictionary<string, string>> WykonajRaportAsync(DefinicjaRaportu def, bool bilans)
        {
            var p = new Dictionary<string, object> { ["Okres"] = okres };
            if (bilans) p["WersjaBilansu"] = "100";
            var wynik = await WykonawcaRaportu.WykonajAsync(def, sesja, p, CancellationToken.None);
            string kolKonto = wynik.Kolumny.First(k => k.Naglowek == "Konto").Nazwa, kolStatus = wynik.Kolumny.First(k => k.Naglowek == "Status").Nazwa;
            return wynik.Tabela.Rows.Cast<System.Data.DataRow>().ToDictionary(r => (string)r[kolKonto], r => (string)r[kolStatus]);
        }

        // Both reports are picked by a substring of their name; First throws if the catalog has no
        // match.
        var katalog = KatalogRaportow.DlaProgramu(ProgramInsert.RewizorNexo);
        var bilans = katalog.First(r => r.Nazwa.Contains("bilansu"));
        var rzis = katalog.First(r => r.Nazwa.Contains("zysków"));
        // Holds every journal operation whose add actually wrote rows, so step 6 or the catch
        // block can undo them.
        var zapisaneOperacje = new List<OperacjaUmiejscowienia>();
        // Values are kept as object, so NULL columns come back as DBNull and go unchanged into the
        // restoring UPDATE in the finally block.
        var zmienionoPrzed = new List<(int Id, object Data, object Operator, object OperatorId)>();

        // znaczniki zmiany nagłówków sprawozdań okresu sprzed testu
        await using (var polaczenie = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None))
        {
            await using var cmd = polaczenie.CreateCommand();
            // Collects the Id, change time, operator name and operator id of the header of every
            // report in the named period.
            cmd.CommandText = "SELECT ne.Id, ne.Zmieniono, ne.ZmienionoOperatorNazwa, ne.ZmienionoOperatorId " +
                "FROM ModelDanychContainer.NaglowkiEncji ne JOIN ModelDanychContainer.SprawozdaniaFinansowe2 s ON s.Naglowek_Id = ne.Id " +
                "JOIN ModelDanychContainer.OkresyObrachunkowe o ON o.Id = s.OkresObrachunkowyId WHERE o.Nazwa = @okres";
            cmd.Parameters.AddWithValue("@okres", okres);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                zmienionoPrzed.Add((r.GetInt32(0), r.GetValue(1), r.GetValue(2), r.GetValue(3)));
        }

        // The outer finally always runs the journal and header restore; the inner catch only
        // undoes logged adds after an unexpected exception.
        try
        {
            try
            {
                // 1. odczyt
                raport.AppendLine("== 1. Odczyt sprawozdania");
                var k = await RepozytoriumSprawozdania.KontekstAsync(sesja, okres, "100");
                raport.AppendLine($"     {k.NazwaSprawozdania}, okres {k.Rok} (Id {k.IdRoku}), sprawozdanie {k.IdSprawozdania}");
                var drzewo = await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, k);
                // Flattens the tree into a map keyed by position Id; a repeated Id would throw
                // here.
                var pola = UmiejscowienieWidok.Splaszcz(drzewo).ToDictionary(x => x.Id);
                // Passes only for exactly 150 positions. The sample path in the message comes from
                // the first level-0 position with at least three ancestors, and First throws if
                // there is none.
                Wynik(pola.Count == 150, $"drzewo bilansu: {drzewo.Count} korzenie, {pola.Count} pozycji; np. {pola.Values.First(x => x.Poziom == 0 && x.Nadrzedne?.Nadrzedne?.Nadrzedne != null).Sciezka}");
                var podpiete = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k);
                // Passes when at least one link exists and no link's function name starts with
                // "Inna".
                Wynik(podpiete.Count > 0 && podpiete.All(d => !d.Funkcja.StartsWith("Inna")), $"podłączenia: {podpiete.Count}, funkcje: {string.Join(", ", podpiete.GroupBy(d => d.Funkcja).Select(g => $"{g.Key} {g.Count()}"))}");

                raport.AppendLine("\n== 2. Bilans: dodaj → duplikat → cofnij");
                var raportPrzed = await WykonajRaportAsync(bilans, true);
                // The first account the unchanged balance report marks as unlinked; it is the
                // subject of steps 2 to 4.
                string konto = raportPrzed.First(x => x.Value == "niepodłączone").Key;
                var podpowiedz = Podpowiedzi.Dla(konto, konto, podpiete, pola);
                // Uses the suggested position when Podpowiedzi offers one, otherwise the first
                // definable position with no children.
                var pole = podpowiedz?.Pole ?? pola.Values.First(x => x.Definiowalne && x.Podrzedne.Count == 0);
                raport.AppendLine($"     konto {konto} → {pole.Sciezka}");
                // Baseline link count, compared again in step 6 to prove the undo left nothing
                // behind.
                int liczbaPrzed = podpiete.Count;

                // Logs and records the operation before checking the count, so whatever was
                // written is undone later even if this check fails.
                var wynik = await ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, pole.Id, "SaldoWn", false)]);
                var o1 = DziennikOperacji.Nowa(sesja, k, RodzajOperacji.Dodanie,
                    wynik.Dodane.Select(x => new WierszDziennika(x.Id, x.Definicja.Konto, x.Definicja.IdPola, pole.Sciezka, x.Definicja.Funkcja, x.Definicja.Korygujaco)));
                DziennikOperacji.Dopisz(sesja, o1);
                zapisaneOperacje.Add(o1);
                Wynik(wynik.Dodane.Count == 1, $"dodano składnik Id {string.Join(", ", wynik.Dodane.Select(x => x.Id))}");
                var podlaczone = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, konto);
                // Re-reads the links filtered to this account and checks function, sign and
                // position against what was sent.
                Wynik(podlaczone.Count == 1 && podlaczone[0].Funkcja == "SaldoWn" && !podlaczone[0].Korygujaco && podlaczone[0].IdPola == pole.Id, "odczyt: Saldo Wn, nie korygująco, właściwa pozycja");
                var raportPo = await WykonajRaportAsync(bilans, true);
                // A linked account must drop out of the balance report's unlinked list.
                Wynik(!raportPo.ContainsKey(konto), $"raport nie pokazuje już {konto}");

                // nagłówek sprawozdania oznaczony jako zmieniony
                var c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
                try
                {
                    await using var cmd = c.CreateCommand();
                    // DATEDIFF gives the seconds since the header's change time. Under 60 means
                    // the add stamped the header, and the operator name and id are shown in the
                    // message.
                    cmd.CommandText = "SELECT ne.ZmienionoOperatorNazwa, CAST(ne.ZmienionoOperatorId AS nvarchar(40)), DATEDIFF(second, ne.Zmieniono, SYSDATETIMEOFFSET()) " +
                        "FROM ModelDanychContainer.NaglowkiEncji ne JOIN ModelDanychContainer.SprawozdaniaFinansowe2 s ON s.Naglowek_Id = ne.Id WHERE s.Id = @spr";
                    cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                    await using var r = await cmd.ExecuteReaderAsync();
                    await r.ReadAsync();
                    Wynik(r.GetInt32(2) < 60, $"nagłówek sprawozdania: zmieniono przed chwilą, operator „{r.GetString(0)}” ({r.GetString(1)})");
                }
                finally { await c.DisposeAsync(); }

                // duplikat
                var duplikat = await ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, pole.Id, "SaldoWn", false)]);
                // The same definition sent twice must add nothing and report one skipped
                // duplicate. Nothing is written, so nothing is logged.
                Wynik(duplikat.Dodane.Count == 0 && duplikat.PominieteDuplikaty.Count == 1, "ponowne dodanie = pominięty duplikat");

                // walidacje
                raport.AppendLine("\n== 3. Walidacje przed zapisem");
                // Each attempt runs through KomunikatBleduAsync. A check passes only when an
                // exception message contains the expected fragment; an accepted save returns null
                // and fails the check.
                var odrzucone1 = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, pole.Id, "SaldoWnBKZWF", false)]));
                Wynik(odrzucone1?.Contains("rachunku zysków") == true, $"Saldo WnBKZWF w bilansie odrzucone: {odrzucone1}");
                // The older code "ObrotyNarastajacoMa" must be recognised as the BKZWF function
                // and refused in the balance sheet with the same message.
                var odrzucone1b = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, pole.Id, "ObrotyNarastajacoMa", false)]));
                Wynik(odrzucone1b?.Contains("rachunku zysków") == true, $"dawny kod (0.6.1) też rozpoznany jako BKZWF i odrzucony w bilansie: {odrzucone1b}");
                var odrzucone2 = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, pole.Id, "BoWn", false)]));
                Wynik(odrzucone2 != null, $"funkcja spoza listy nexo odrzucona: {odrzucone2}");
                var odrzucone3 = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja("999-nie-ma", pole.Id, "SaldoWn", false)]));
                Wynik(odrzucone3?.Contains("nie ma w planie") == true, $"nieistniejące konto odrzucone: {odrzucone3}");
                // Runs only if a non-definable position exists; otherwise the check is skipped
                // without a result line.
                var niedef = pola.Values.FirstOrDefault(x => !x.Definiowalne);
                if (niedef != null)
                {
                    var odrzucone4 = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(konto, niedef.Id, "SaldoWn", false)]));
                    Wynik(odrzucone4?.Contains("definiować") == true, $"pozycja niedefiniowalna odrzucona ({niedef.Etykieta})");
                }

                // blokada
                raport.AppendLine("\n== 4. Blokada: symulowana otwarta definicja w nexo (żywa sesja + blokada)");
                // One GUID identifies the fake session in both inserted rows and in the delete
                // that removes them.
                var token = Guid.NewGuid();
                c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
                try
                {
                    await using var cmd = c.CreateCommand();
                    // Inserts a session for workstation TEST-STACJA and a lock whose resource id
                    // is a fixed prefix followed by the report Id. The save path is expected to
                    // detect that lock and name the workstation.
                    cmd.CommandText = @"
INSERT mox.application_session (application_session_id, application_user_id, application_workstation_name, start_time, timeout_seconds, refresh_time)
VALUES (@s, NEWID(), N'TEST-STACJA', DATEADD(minute, -1, SYSUTCDATETIME()), 600, SYSUTCDATETIME());
INSERT mox.application_lock (resource_id, application_session_id, request_reference_count)
VALUES (N'InsERT.Moria.SprawozdaniaFinansowe.Nowe.SprawozdanieFinansoweBO ' + CAST(@spr AS nvarchar(20)), @s, 1);";
                    cmd.Parameters.AddWithValue("@s", token);
                    cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                    await cmd.ExecuteNonQueryAsync();
                }
                finally { await c.DisposeAsync(); }
                // The finally deletes the fake lock and session even if a check throws, so the
                // report is not left locked.
                try
                {
                    // próba zapisu innego konta w zablokowanym sprawozdaniu: odrzucona z nazwą stacji
                    var inne = raportPrzed.Where(x => x.Value == "niepodłączone" && x.Key != konto).Select(x => x.Key).First();
                    var odrzucone = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja(inne, pole.Id, "SaldoWn", false)]));
                    Wynik(odrzucone?.Contains("TEST-STACJA") == true, $"zapis odrzucony, komunikat wskazuje stanowisko: {odrzucone}");
                    var podl = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, inne);
                    // Confirms the refused save wrote nothing for that account.
                    Wynik(podl.Count == 0, $"{inne} nie zostało zapisane");
                }
                finally
                {
                    c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
                    try
                    {
                        await using var cmd = c.CreateCommand();
                        // The lock row is deleted before its session row.
                        cmd.CommandText = "DELETE mox.application_lock WHERE application_session_id = @s; DELETE mox.application_session WHERE application_session_id = @s;";
                        cmd.Parameters.AddWithValue("@s", token);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    finally { await c.DisposeAsync(); }
                }

                // rachunek zysków: BKZWF i funkcja w bilansie niedozwolone, w rzis dozwolone
                raport.AppendLine("\n== 5. RZiS: Saldo WnBKZWF i Saldo Wn → cofnij");
                // With null instead of "100", the returned context is used as the profit-and-loss
                // statement in the rest of this step.
                var kr = await RepozytoriumSprawozdania.KontekstAsync(sesja, okres, null);
                var drzewoR = await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, kr);
                var polaR = UmiejscowienieWidok.Splaszcz(drzewoR).ToDictionary(x => x.Id);
                var podpieteR = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kr);
                raport.AppendLine("     drzewo RZiS: " + string.Join(" | ", polaR.Values.Take(7).Select(x => x.EtykietaPelna.Length > 45 ? x.EtykietaPelna[..45] : x.EtykietaPelna)));
                // Takes the first child of the first root that carries a non-empty number. It must
                // be "I.", so unnumbered rows do not consume a number.
                var pierwszaPozycja = drzewoR.First().Podrzedne.First(x => x.Numer.Length > 0);
                Wynik(pierwszaPozycja.Numer == "I.", $"numeracja RZiS: pozycja nienumerowana nie zajmuje numeru - pierwsza numerowana to „{pierwszaPozycja.EtykietaPelna}”");
                var raportR0 = await WykonajRaportAsync(rzis, false);
                // Prefers an unlinked account starting with '4'; if there is none, takes the first
                // unlinked account.
                string kontoR = raportR0.Where(x => x.Value == "niepodłączone").Select(x => x.Key).FirstOrDefault(x => x.StartsWith('4')) ?? raportR0.First(x => x.Value == "niepodłączone").Key;
                var poleR = Podpowiedzi.Dla(kontoR, kontoR, podpieteR, polaR)?.Pole ?? polaR.Values.First(x => x.Definiowalne && x.Podrzedne.Count == 0);
                // The BKZWF function must be accepted here; the same function was refused in the
                // balance sheet.
                var wynikR = await ZapisUmiejscowienia.DodajAsync(sesja, kr, [new NowaDefinicja(kontoR, poleR.Id, "SaldoWnBKZWF", false)]);
                var oR = DziennikOperacji.Nowa(sesja, kr, RodzajOperacji.Dodanie,
                    wynikR.Dodane.Select(x => new WierszDziennika(x.Id, x.Definicja.Konto, x.Definicja.IdPola, poleR.Sciezka, x.Definicja.Funkcja, x.Definicja.Korygujaco)));
                DziennikOperacji.Dopisz(sesja, oR);
                zapisaneOperacje.Add(oR);
                Wynik(wynikR.Dodane.Count == 1, $"{kr.NazwaSprawozdania}: {kontoR} → {poleR.EtykietaPelna}, Id {string.Join(", ", wynikR.Dodane.Select(x => x.Id))}");
                var raportRpo = await WykonajRaportAsync(rzis, false);
                Wynik(!raportRpo.ContainsKey(kontoR), $"raport RZiS nie pokazuje już {kontoR}");
                // Single throws unless exactly one link exists for the account.
                var odczyt = (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kr, kontoR)).Single();
                Wynik(odczyt.Funkcja == "SaldoWnBKZWF", $"odczyt: {Funkcje.Nazwa(odczyt.Funkcja)}");
                // A second unlinked account, distinct from kontoR, is linked to the same position
                // with the plain SaldoWn function.
                string konto3 = raportR0.Where(x => x.Value == "niepodłączone" && x.Key != kontoR).Select(x => x.Key).First();
                var wynikR2 = await ZapisUmiejscowienia.DodajAsync(sesja, kr, [new NowaDefinicja(konto3, poleR.Id, "SaldoWn", false)]);
                var o2 = DziennikOperacji.Nowa(sesja, kr, RodzajOperacji.Dodanie,
                    wynikR2.Dodane.Select(x => new WierszDziennika(x.Id, x.Definicja.Konto, x.Definicja.IdPola, poleR.Sciezka, x.Definicja.Funkcja, x.Definicja.Korygujaco)));
                DziennikOperacji.Dopisz(sesja, o2);
                zapisaneOperacje.Add(o2);
                Wynik(wynikR2.Dodane.Count == 1, $"Saldo Wn w RZiS przyjęte: {konto3}");
                // The balance account from step 2 with SaldoMaBKZWF must be refused with a message
                // mentioning "wynikowego".
                var odrzucone5 = await KomunikatBleduAsync(() => ZapisUmiejscowienia.DodajAsync(sesja, kr, [new NowaDefinicja(konto, poleR.Id, "SaldoMaBKZWF", false)]));
                Wynik(odrzucone5?.Contains("wynikowego") == true, $"Saldo MaBKZWF na koncie bilansowym {konto} odrzucone: {odrzucone5}");

                raport.AppendLine("\n== 5a. Porównanie z podłączeniami dodanymi ręcznie w Rewizorze nexo");
                // Two fixed accounts, each paired with the function a manual link is looked for.
                // An account without such a link only logs a skip line and is not counted.
                foreach (var (kontoRr, funkcjaMa) in new[] { ("410", "SaldoWnBKZWF"), ("411", "SaldoMaBKZWF") })
                {
                    var reczne = (await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kr, kontoRr))
                        .FirstOrDefault(d => d.Funkcja == funkcjaMa);
                    if (reczne == null) { raport.AppendLine($"--   pominięte: {kontoRr} nie ma ręcznego podłączenia {Funkcje.Nazwa(funkcjaMa)}"); continue; }
                    Wynik(true, $"ręczne w nexo: {kontoRr} → pozycja {reczne.IdPola}, odczytane jako „{Funkcje.Nazwa(reczne.Funkcja)}”, {(reczne.Korygujaco ? "korygująco" : "dodatnio")} (Id {reczne.Id})");
                    // Re-sending the manual link's position, function and sign must be reported as
                    // a duplicate. Nothing is added, so nothing is logged.
                    var powtorka = await ZapisUmiejscowienia.DodajAsync(sesja, kr, [new NowaDefinicja(kontoRr, reczne.IdPola, funkcjaMa, reczne.Korygujaco)]);
                    Wynik(powtorka.Dodane.Count == 0 && powtorka.PominieteDuplikaty.Count == 1, $"{kontoRr}: zapis programem tego samego = rozpoznany duplikat (ten sam GUID, pozycja, znak)");
                    // ta sama wartość pod innym kodem wersji: nexo odczytuje funkcję i uznaje ją za to samo podłączenie, więc duplikat
                    var dawnyKod = funkcjaMa == "SaldoWnBKZWF" ? "ObrotyNarastajacoWn" : "ObrotyNarastajacoMa";
                    var inny = await ZapisUmiejscowienia.DodajAsync(sesja, kr, [new NowaDefinicja(kontoRr, reczne.IdPola, dawnyKod, reczne.Korygujaco)]);
                    Wynik(inny.Dodane.Count == 0 && inny.PominieteDuplikaty.Count == 1, $"{kontoRr}: dawny kod z 0.6.1 = ta sama funkcja (duplikat)");
                }

                raport.AppendLine("\n== 6. Cofnięcie z historii");
                // Undoes the operations in the order they were added.
                foreach (var op in zapisaneOperacje)
                    await DziennikOperacji.CofnijAsync(sesja, op);
                // Clearing the list keeps the catch block from undoing them a second time if a
                // later check throws.
                zapisaneOperacje.Clear();
                // Passes only if the account has no links and the balance report lists it again.
                Wynik((await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, konto)).Count == 0 && (await WykonajRaportAsync(bilans, true)).ContainsKey(konto), $"bilans: {konto} znów niepodłączone");
                Wynik((await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kr, kontoR)).Count == 0, $"RZiS: {kontoR} bez podłączenia");
                // Compares only the number of report rows with the count before the test, not
                // their contents.
                Wynik((await WykonajRaportAsync(rzis, false)).Count == raportR0.Count, $"raport RZiS jak przed testem ({raportR0.Count} kont)");
                Wynik((await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k)).Count == liczbaPrzed, $"liczba podłączeń bilansu jak przed testem ({liczbaPrzed})");
            }
            catch (Exception ex)
            {
                // The exception text becomes a failed line. Each logged operation is then undone,
                // and an undo error is written to the report without stopping the rest.
                Wynik(false, "WYJĄTEK: " + ex);
                foreach (var op in zapisaneOperacje)
                    try { await DziennikOperacji.CofnijAsync(sesja, op); } catch (Exception ex2) { raport.AppendLine("  sprzątanie: " + ex2.Message); }
            }
        }
        finally
        {
            // dziennik operacji testu usunięty
            DziennikOperacji.UsunOperacjeOperatora(sesja, "TEST");

            // przywrócenie daty i operatora zmiany nagłówków sprzed testu, tylko tam, gdzie się zmieniły
            var c = await RepozytoriumSprawozdania.Otworz(sesja, CancellationToken.None);
            try
            {
                // Counts the rows the UPDATEs affected, that is, headers whose stamp actually
                // differed.
                int przywroczono = 0;
                foreach (var (id, data, oper, operId) in zmienionoPrzed)
                {
                    await using var cmd = c.CreateCommand();
                    // Updates a header only when its change time or operator name differs from the
                    // snapshot. ISNULL maps NULL to a fixed sentinel date or an empty string so
                    // NULLs compare equal. A header whose time was NULL and now holds a timestamp
                    // therefore differs and is set back to NULL. A difference in operator id alone
                    // does not trigger the update.
                    cmd.CommandText = "UPDATE ModelDanychContainer.NaglowkiEncji SET Zmieniono = @z, ZmienionoOperatorNazwa = @n, ZmienionoOperatorId = @i " +
                        "WHERE Id = @id AND (ISNULL(Zmieniono, '19000101') <> ISNULL(@z, '19000101') OR ISNULL(ZmienionoOperatorNazwa, N'') <> ISNULL(@n, N''))";
                    // Snapshot values go in as read, so DBNull restores a NULL column.
                    cmd.Parameters.AddWithValue("@z", data);
                    cmd.Parameters.AddWithValue("@n", oper);
                    cmd.Parameters.AddWithValue("@i", operId);
                    cmd.Parameters.AddWithValue("@id", id);
                    przywroczono += await cmd.ExecuteNonQueryAsync();
                }
                raport.AppendLine($"\nPrzywrócono nagłówki sprawozdań: {przywroczono} (data i operator zmiany sprzed testu).");
            }
            finally { await c.DisposeAsync(); }
        }

        // The final totals line goes at the end of the report text.
        raport.AppendLine($"\nWynik: {ok} OK, {zle} ŹLE");
        var plik = Path.Combine(Log.Katalog, "test-nexo.txt");
        // Overwrites any previous report file and writes it as UTF-8.
        await File.WriteAllTextAsync(plik, raport.ToString(), Encoding.UTF8);
        // Throws only after the file is written, so the details are on disk when the run fails.
        if (zle > 0) throw new InvalidOperationException($"Test nexo: {zle} błędów - szczegóły w {plik}");
        return plik;
    }

    /// <summary>
    /// Returns null when the action completes and the exception message when it throws. Callers
    /// test that message for an expected fragment.
    /// </summary>
    internal static async Task<string?> KomunikatBleduAsync(Func<Task> akcja)
    {
        try { await akcja(); return null; }
        catch (Exception ex) { return ex.Message; }
    }
}
