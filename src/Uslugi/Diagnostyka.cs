/*
 * Runs a text-only check of a server connection from command-line arguments and writes the results
 * to a file, returning that file's path. It tests the connection first and stops early if that
 * fails. Otherwise it walks every program line, listing compatible and skipped databases, their
 * operators and a trial run of each report defined for that program. It then lists the built-in
 * report definitions with any definition errors, and runs the report guard against fixed SQL
 * samples whose expected verdicts are known. Errors in one line or one report are written into the
 * text and the run moves on.
 */
using System.Text;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Bez licencji i bez okien: ten sam SQL, którego używa program - służy do sprawdzenia
/// czy serwer i konta odpowiadają. Uruchamiane z wiersza poleceń:
/// RewizorSerwis.exe --diagnostyka serwer=… login=… haslo=…
/// </summary>
public static class Diagnostyka
{
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Only arguments containing '=' become pairs, split at the first '=' so values may contain
        // it. "--Serwer=PC\SQL" becomes key "serwer" with value "PC\SQL". Giving the same key
        // twice makes ToDictionary throw.
        var pary = argumenty.Where(a => a.Contains('='))
            .Select(a => a.Split('=', 2))
            .ToDictionary(p => p[0].TrimStart('-').ToLowerInvariant(), p => p[1], StringComparer.OrdinalIgnoreCase);
        pary.TryGetValue("serwer", out var serwer);
        pary.TryGetValue("login", out var login);
        pary.TryGetValue("haslo", out var haslo);
        // The certificate flag is a bare word with no '=', so it never appears in the pair
        // dictionary.
        var certyfikat = argumenty.Any(a => a.Equals("certyfikat", StringComparison.OrdinalIgnoreCase));

        // A blank server falls back to the default instance. The second argument is true when no
        // login was given.
        var dane = new DaneSerwera(string.IsNullOrWhiteSpace(serwer) ? SqlSerwery.DomyslnaInstancja : serwer,
            string.IsNullOrWhiteSpace(login), login ?? "", haslo ?? "");
        var raport = new StringBuilder()
            .AppendLine($"Rewizor Serwis - diagnostyka {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Serwer: {dane.Opis}, sprawdzanie certyfikatu: {(certyfikat ? "tak" : "nie")}")
            .AppendLine();

        raport.AppendLine("Instancje lokalne: " + string.Join(", ", SqlSerwery.InstancjeLokalne()));

        // A failed connection test still writes the partial report, so the file always records the
        // error message.
        InformacjaSerwera info;
        try
        {
            info = await SqlSerwery.TestujAsync(dane, certyfikat);
            raport.AppendLine($"Połączenie: OK - {info.NazwaSerwera}, {info.Wersja}, {info.Edycja}");
        }
        catch (Exception ex)
        {
            raport.AppendLine("Połączenie: BŁĄD - " + Komunikaty.Opisz(ex));
            return Zapisz(raport);
        }

        // Each line has its own try block, so an error in one line is recorded and the remaining
        // lines are still checked.
        foreach (var linia in Enum.GetValues<LiniaProgramu>())
        {
            raport.AppendLine().AppendLine($"== {linia.Nazwa()}");
            try
            {
                var wynik = await PrzegladPodmiotow.PodmiotyAsync(linia, dane, certyfikat);
                raport.AppendLine($"Baz dostępnych: {wynik.WszystkichBaz}, zgodnych: {wynik.Zgodne.Count}, pominiętych: {wynik.Pominiete.Count}");
                foreach (var p in wynik.Zgodne)
                {
                    raport.AppendLine($"  + {p.Baza} | {p.Program.Nazwa()} | {p.Nazwa} | NIP {p.Nip} | {p.Ksiegowosc}");
                    var operatorzy = await PrzegladPodmiotow.OperatorzyAsync(p, dane, certyfikat);
                    raport.AppendLine($"      operatorzy ({operatorzy.Count}): {string.Join(", ", operatorzy.Select(o => o.Login))}");

                    // Reports run under the first operator found, or under a placeholder operator
                    // inside SprawdzRaportyAsync when the database has none.
                    await SprawdzRaportyAsync(raport, p, dane, certyfikat, operatorzy.FirstOrDefault());
                }
                foreach (var p in wynik.Pominiete)
                    raport.AppendLine($"  - {p.Baza} | {p.Nazwa} | {p.Uwaga}");
            }
            catch (Exception ex)
            {
                raport.AppendLine("BŁĄD - " + Komunikaty.Opisz(ex));
            }
        }

        raport.AppendLine().AppendLine("== Raporty wbudowane");
        foreach (var r in KatalogRaportow.Wszystkie())
            raport.AppendLine($"  {r.Id}: {r.Nazwa} [{string.Join(", ", r.Programy)}], klucz {r.Klucz}, parametrów {r.Parametry.Count}");
        foreach (var blad in KatalogRaportow.Bledy)
            raport.AppendLine("  BŁĘDNA DEFINICJA: " + blad);

        // Each sample states whether the guard must let it through. The output line shows "ŹLE"
        // when the verdict differs. For "EXEC sp_who", expected false, an empty violation list
        // gives true != false, so it is marked wrong.
        raport.AppendLine().AppendLine("== Strażnik raportów (musi odrzucić / przepuścić)");
        foreach (var (sql, oczekiwane) in PrzypadkiStraznika)
        {
            var zlamania = StrazRaportu.Sprawdz(sql);
            var zle = (zlamania.Count == 0) != oczekiwane;
            raport.AppendLine($"  {(zle ? "ŹLE" : "OK ")} {(oczekiwane ? "przepuść" : "odrzuć ")} | {sql}{(zlamania.Count > 0 ? "  → " + string.Join("; ", zlamania) : "")}");
        }

        return Zapisz(raport);
    }

    /// <summary>Uruchamia raporty na pierwszej znalezionej bazie - to samo, co strona "Raporty" w programie.</summary>
    private static async Task SprawdzRaportyAsync(StringBuilder raport, Podmiot p, DaneSerwera dane, bool certyfikat, Operator? oper)
    {
        // The session gets empty server information and takes the certificate setting from the
        // command line. The exception handler inside the loop keeps one failing report from
        // stopping the others.
        var sesja = new Sesja(p.Program, dane, new InformacjaSerwera("", "", ""), p, oper ?? new Operator("0", "diagnostyka", ""), zapisFolder: false)
        {
            WeryfikujCertyfikat = certyfikat,
        };
        foreach (var raportDef in KatalogRaportow.DlaProgramu(p.Program))
        {
            try
            {
                var parametry = new Dictionary<string, object?>();
                var warianty = new List<(string Nazwa, IReadOnlyList<PozycjaListy> Pozycje)>();
                // Parameters are filled in declaration order, and each list query receives the
                // values gathered so far. A later list can therefore depend on an earlier
                // parameter.
                foreach (var parametr in raportDef.Parametry)
                {
                    // Non-list parameters take their processed initial value.
                    if (parametr.Typ != TypParametru.Lista)
                    {
                        parametry[parametr.Nazwa] = parametr.Przetworz(parametr.WartoscPoczatkowa());
                        continue;
                    }
                    var pozycje = (await WykonawcaRaportu.ListaAsync(parametr, sesja, CancellationToken.None, parametry))
                        .Where(k => k.Wartosc.Length > 0).ToList();
                    if (pozycje.Count == 0)
                        throw new InvalidOperationException($"lista „{parametr.Etykieta}” jest pusta");
                    parametry[parametr.Nazwa] = pozycje[0].Wartosc;
                    // A list becomes a variant only when at least one other parameter is already
                    // filled. For a date then a three-entry list, the count is 2, so the list is a
                    // variant. A report whose only parameter is a list keeps count 1 and runs
                    // once.
                    if (parametry.Count > 1)
                        warianty.Add((parametr.Nazwa, pozycje));
                }

                // With no variant the report runs once with the first values. Otherwise it runs
                // once per entry of the last variant. The earlier lists keep their first entry.
                var przypadki = warianty.Count == 0
                    ? new List<(string Nazwa, PozycjaListy? Pozycja)> { ("", null) }
                    : warianty[^1].Pozycje.Select(o => (warianty[^1].Nazwa, o)).ToList();

                foreach (var (nazwa, pozycja) in przypadki)
                {
                    if (pozycja is not null)
                        parametry[nazwa] = pozycja.Wartosc;
                    var wynik = await WykonawcaRaportu.WykonajAsync(raportDef, sesja, parametry, CancellationToken.None);
                    var opis = string.Join(", ", parametry.Select(kv => $"{kv.Key}={kv.Value}"));
                    raport.AppendLine($"      raport „{raportDef.Nazwa}” [{opis}]: {wynik.Tabela.Rows.Count} wierszy, {wynik.Trwanie.TotalMilliseconds:0} ms");
                }
            }
            catch (Exception ex)
            {
                raport.AppendLine($"      raport „{raportDef.Nazwa}”: BŁĄD - {Komunikaty.Opisz(ex)}");
            }
        }
    }

    /// <summary>
    /// Overwrites any earlier diagnostyka.txt in the log directory, creating the directory if
    /// needed.
    /// </summary>
    private static string Zapisz(StringBuilder raport)
    {
        Directory.CreateDirectory(Log.Katalog);
        var sciezka = Path.Combine(Log.Katalog, "diagnostyka.txt");
        File.WriteAllText(sciezka, raport.ToString(), Encoding.UTF8);
        return sciezka;
    }

    private static readonly (string Sql, bool Oczekiwane)[] PrzypadkiStraznika =
    {
        ("SELECT * FROM dkr__Dokument WHERE dkr_Opis LIKE N'%DELETE%'", true),
        ("SELECT [Update] = 1 -- UPDATE x SET y = 1", true),
        ("SELECT dkr_Id INTO #t FROM dkr__Dokument; UPDATE #t SET dkr_Id = 1; SELECT * FROM #t; DROP TABLE #t", true),
        ("WITH a AS (SELECT 1 AS x) SELECT x FROM a", true),
        ("UPDATE dkr__Dokument SET dkr_Opis = N'x'", false),
        ("DELETE FROM dbo.dkr__Dokument", false),
        ("SELECT * INTO dbo.Kopia FROM dkr__Dokument", false),
        ("EXEC sp_who", false),
        ("SELECT 1; DROP TABLE dkr__Dokument", false),
        ("SELECT * FROM OPENROWSET('SQLNCLI', 'x', 'SELECT 1')", false),
        ("/* komentarz */ TRUNCATE TABLE dkr__Dokument", false),
        ("SELECT 1 WAITFOR DELAY '00:00:10'", false),
    };
}
