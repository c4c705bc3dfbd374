/*
 * Builds a plain-text report on name-based placement suggestions for two statements, the balance
 * sheet and the profit-and-loss statement, writes it to a file in the log directory and returns
 * that file's path. Key=value command-line arguments choose the server, database, program, year
 * and balance version, and each missing value falls back to a default that depends on the program.
 * For each statement the method loads the context, the flattened field tree, the existing account
 * hookups and the account names. It asks Podpowiedzi.PoNazwie for a suggestion for every hooked
 * account and counts how many suggestions match a current hookup. It then runs the statement's
 * report and lists suggestions for the first 25 rows.
 */
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Uslugi;
using System.Text;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Narzędzie diagnostyczne: sprawdza podpowiedzi umiejscowienia kont po samej nazwie
/// dla bilansu i RZiS. Porównuje je z obecnymi podłączeniami i zapisuje wynik do pliku
/// w katalogu logów. Wejście (z linii komend): serwer, baza, program, rok, bilans.
/// </summary>
public static class TestPodpowiedzi
{
    /// <summary>
    /// Arguments without '=' are ignored. Keys lose their leading dashes and are lowercased, so a
    /// repeated key makes ToDictionary throw. Splitting with a limit of 2 keeps later '='
    /// characters in the value, so "--baza=a=b" gives key "baza" and value "a=b".
    /// </summary>
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Parametry w linii komend (kolejność dowolna): serwer=, baza=, program=, rok=, bilans=.
        // Bez nich przyjmowane są wartości domyślne.
        Dictionary<string, string> parametry = argumenty.Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2)).ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1],
                StringComparer.OrdinalIgnoreCase);
        // Any program value other than "nexo", compared case-insensitively, selects RewizorGT, and
        // so does a missing value.
        bool nexo = "nexo".Equals(parametry.GetValueOrDefault("program"),
            StringComparison.OrdinalIgnoreCase);
        ProgramInsert program = nexo ? ProgramInsert.RewizorNexo : ProgramInsert.RewizorGT;
        string serwer = parametry.GetValueOrDefault("serwer") ??
                        (nexo ? @".\SQL2017" : @".\SQL2019");
        string baza = parametry.GetValueOrDefault("baza") ?? (nexo ? "Nexo_Demo_2" : "rewek");
        string rok = parametry.GetValueOrDefault("rok") ?? (nexo ? "Rok 2026" : "2026");
        string bilans = parametry.GetValueOrDefault("bilans") ?? (nexo ? "100" : "Bilans");
        var sesja = new Sesja(program,
            new DaneSerwera(serwer, true), new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = baza, Program = program, Zgodny = true },
            new Operator("0", "TEST", "Test"), zapisFolder: false);

        // First throws if no report name contains "bilansu" (for the balance sheet) or "zysków"
        // (for profit and loss).
        var raportySprawozdan = KatalogRaportow.DlaProgramu(program);
        var sb = new StringBuilder(
            $"Test podpowiedzi po nazwie {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serwer} / {baza} / {rok}\n");
        (string Etykieta, string? WersjaBilansu, DefinicjaRaportu Raport)[] miejsca =
        [
            ("BILANS", bilans, raportySprawozdan.First(r => r.Nazwa.Contains("bilansu"))),
            ("RZiS", null, raportySprawozdan.First(r => r.Nazwa.Contains("zysków")))
        ];
        foreach ((string miejsce, string? wersjaBilansu, DefinicjaRaportu raport) in miejsca)
        {
            // Nexo reports take the year under "Okres" and the others under "RokObrotowy". The
            // balance version is set only for the balance-sheet entry, the only one where it is
            // non-null.
            var parametryRaportu = new Dictionary<string, object> { [nexo ? "Okres" : "RokObrotowy"] = rok };
            if (wersjaBilansu != null) parametryRaportu["WersjaBilansu"] = wersjaBilansu;

            var kontekst = await RepozytoriumSprawozdania.KontekstAsync(sesja, rok, wersjaBilansu);
            // Keyed by Id, so a duplicate field Id makes ToDictionary throw.
            var pola = UmiejscowienieWidok.Splaszcz(await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, kontekst))
                .ToDictionary(x => x.Id);
            var definicje = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst);
            var nazwy = await RepozytoriumSprawozdania.NazwyKontAsync(sesja, kontekst.IdRoku);
            sb.AppendLine(
                $"\n== {miejsce}: {kontekst.NazwaSprawozdania}, {pola.Count} pozycji, {definicje.Count} podłączeń");

            // konta już podłączone: ile dostałoby podpowiedź i ile z nich zgadza się z obecnym podłączeniem
            var podlaczone = definicje.GroupBy(d => d.Konto).Where(g => nazwy.ContainsKey(g.Key)).ToList();
            int zPodpowiedzia = 0, zgodnie = 0;
            var chybione = new List<string>();

            foreach (var g in podlaczone)
            {
                // Passes every hookup except this account's own, so the account is tested as if it
                // were not yet placed.
                var inne = definicje.Where(d => d.Konto != g.Key).ToList();
                var podpowiedz = Podpowiedzi.PoNazwie(nazwy[g.Key], pola, g.Key, inne,
                    Nadrzedny(g.Key, nazwy));
                if (podpowiedz == null) continue;
                zPodpowiedzia++;
                // A suggestion is a hit if any of the account's hookups points at the suggested
                // field. Only the first 40 misses are kept as examples, and each shows its current
                // fields in short form, or the raw IdPola when the field is not in the tree.
                if (g.Any(d => d.IdPola == podpowiedz.Pole.Id)) zgodnie++;
                else if (chybione.Count < 40)
                    chybione.Add(
                        $"     {g.Key} „{nazwy[g.Key]}” → podp. {Krotko(podpowiedz.Pole)} | jest: {string.Join(" / ", g.Select(d => pola.TryGetValue(d.IdPola, out var dp) ? Krotko(dp) : d.IdPola.ToString()).Distinct())}");
            }

            sb.AppendLine(
                $"Konta podłączone: {podlaczone.Count}; z podpowiedzią: {zPodpowiedzia} ({Proc(zPodpowiedzia, podlaczone.Count)}); " +
                $"trafne: {zgodnie} z {zPodpowiedzia} ({Proc(zgodnie, zPodpowiedzia)}); bez podpowiedzi: {podlaczone.Count - zPodpowiedzia}");
            if (chybione.Count > 0)
                sb.AppendLine("Przykłady chybionych:\n" + string.Join("\n", chybione));

            // konta z raportu: podpowiedź dla pierwszych 25 wierszy
            WynikRaportu wynik = await WykonawcaRaportu.WykonajAsync(raport, sesja, parametryRaportu, CancellationToken.None);
            // First throws if the report has no column headed "Konto" or "Nazwa konta". Rows are
            // then read by the columns' internal names.
            string kKonto = wynik.Kolumny.First(c => c.Naglowek == "Konto").Nazwa,
                kNazwa = wynik.Kolumny.First(c => c.Naglowek == "Nazwa konta").Nazwa;
            sb.AppendLine($"Konta z raportu ({wynik.Tabela.Rows.Count}):");
            foreach (System.Data.DataRow w in wynik.Tabela.Rows.Cast<System.Data.DataRow>().Take(25))
            {
                // Unlike the check above, this passes all hookups, including those of the row's
                // own account.
                var p = Podpowiedzi.PoNazwie((string)w[kNazwa], pola, (string)w[kKonto], definicje,
                    Nadrzedny((string)w[kKonto], nazwy));
                sb.AppendLine(
                    $"     {w[kKonto]} „{w[kNazwa]}” → {(p == null ? "(brak - ręcznie)" : p.Pole.Sciezka + "  [" + p.Uzasadnienie + "]")}");
            }
        }

        string sciezka = Path.Combine(Log.Katalog, "test-podpowiedzi.txt");
        // Overwrites the same file on every run.
        await File.WriteAllTextAsync(sciezka, sb.ToString(), Encoding.UTF8);
        return sciezka;
    }

    /// <summary>
    /// Returns null when NumerNadrzednego gives no parent number or that number has no name.
    /// </summary>
    private static string? Nadrzedny(string konto, Dictionary<string, string> nazwy) =>
        Podpowiedzi.NumerNadrzednego(konto) is { } nr ? nazwy.GetValueOrDefault(nr) : null;

    /// <summary>
    /// Joins the grandparent, parent and field labels, dropping nulls. Labels longer than 28
    /// characters are cut to 28 and followed by "…".
    /// </summary>
    private static string Krotko(PoleSprawozdania p) =>
        string.Join(" › ",
            new[] { p.Nadrzedne?.Nadrzedne?.EtykietaPelna, p.Nadrzedne?.EtykietaPelna, p.EtykietaPelna }.OfType<string>()
                .Select(t => t.Length > 28 ? t[..28] + "…" : t));

    /// <summary>
    /// Rounds to whole percent, so Proc(1, 3) gives "33%". A zero denominator gives "-" instead of
    /// dividing.
    /// </summary>
    private static string Proc(int a, int b) => b == 0 ? "-" : $"{100.0 * a / b:0}%";
}
