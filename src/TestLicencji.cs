/*
 * Runs a command-line self-check of the licensing setup and returns the path of a text report.
 * Arguments in the form name=value, plus the bare flag "biuro", build the server data, the company
 * record and the session. Without a program secret, it first checks that connecting is refused. It
 * then connects the licence facade, reports the verdict and features, checks the step-2 permission
 * and lists the SDK tables in the company database. Each report line also goes to the log, and the
 * facade is closed at the end whatever happens.
 */
using System.IO;
using System.Text;

using AtisoftLicensing.SDK.Client.Core;

using Microsoft.Data.SqlClient;

using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis;

/// <summary>
/// Samosprawdzenie połączenia z licencjonowaniem: składa fasadę licencji dla wskazanej bazy, pokazuje
/// werdykt i funkcje, a wynik zapisuje do pliku <c>test-licencji.txt</c> w katalogu dziennika.
/// </summary>
public static class TestLicencji
{
    public static async Task<string> UruchomAsync(string[] args)
    {
        StringBuilder wynik = new();
        // Matches the first argument that starts with "name=", ignoring case, and returns the text
        // after the equals sign; "baza=Firma" gives "Firma", and a missing argument gives null.
        string? Wartosc(string nazwa) => args.FirstOrDefault(a => a.StartsWith(nazwa + "=",
            StringComparison.OrdinalIgnoreCase))?[(nazwa.Length + 1)..];
        void Co(string linia)
        {
            wynik.AppendLine(linia);
            Log.Info("Test licencji: " + linia);
        }
        // Leaving out login= selects Windows authentication, so the login and password fall back
        // to empty strings.
        DaneSerwera dane = new(Wartosc("serwer") ?? @".\INSERTNEXO", Wartosc("login") is null,
            Wartosc("login") ?? "", Wartosc("haslo") ?? "");
        // A missing wersja= or any case of "nexo" selects RewizorNexo; any other value selects
        // RewizorGT.
        ProgramInsert program = (Wartosc("wersja") ?? "nexo").Equals("nexo",
            StringComparison.OrdinalIgnoreCase) ? ProgramInsert.RewizorNexo : ProgramInsert.RewizorGT;
        Podmiot podmiot = new()
        {
            Baza = Wartosc("baza") ?? "", Program = program, Nip = Wartosc("nip") ?? "", Zgodny = true,
        };
        // Any certyfikat= argument turns on certificate checking, even with an empty value; a bare
        // "certyfikat" without the equals sign does not match.
        Sesja sesja = new(program, dane, new InformacjaSerwera(dane.Serwer, "", ""), podmiot,
            new Operator("0", Environment.UserName, Environment.UserName), false)
        { WeryfikujCertyfikat = Wartosc("certyfikat") is not null };

        Co($"Program ATIKONTABILANSIRZS, środowisko {AtisoftLicensing.SDK.Client.Core.Core.SrodowiskoLicencji.Produkcja}, " +
           $"baza {podmiot.Baza} ({program}).");

        // With no secret configured, connecting is expected to throw InvalidOperationException, so
        // a successful connect is reported as an error.
        if (!SekretyProgramu.Skonfigurowany)
        {
            try { Licencja.Podlacz(sesja); Co("BŁĄD: fasada wstała bez sekretu programu."); }
            catch (InvalidOperationException e) { Co($"OK: bez sekretu odmowa - {e.Message}"); }
        }
        else Co("Sekret programu wpisany w SekretyProgramu.");

        // Sekret można podać parametrem sekret=…; bez niego i bez wpisanego sekretu sprawdzenie na serwerze jest pomijane.
        string? sekret = Wartosc("sekret");
        if (sekret is null && !SekretyProgramu.Skonfigurowany)
        {
            Co("Pominięto sprawdzenie na serwerze - brak sekretu (podaj sekret=… albo wpisz go w SekretyProgramu).");
            // Returns early with only the lines written so far.
            return Zapisz(wynik);
        }

        try
        {
            // The argument secret may be null here when a secret is configured in SekretyProgramu.
            Licencja.Podlacz(sesja, sekret);
            Co("OK: fasada i panel złożone.");

            // A null result means work is allowed; any other string is the reason for the block.
            string? werdykt = await Licencja.SprawdzAsync(null, trybBiura:
                args.Any(a => a.Equals("biuro", StringComparison.OrdinalIgnoreCase)));
            Co($"Werdykt: {(werdykt is null ? "wolno pracować" : $"blokada - {werdykt}")}");
            Co($"Funkcje: RAPORTY={Licencja.Raporty}, PODLACZANIE_KONT={Licencja.PodlaczanieKont}, " +
               $"TRYB_BIURA={Licencja.Biuro}; poziom {Licencja.Poziom}.");
            Co("Opis: " + Licencja.Podsumowanie());

            // Step-2 permission is signalled by InvalidOperationException, which is caught here so
            // the table listing below still runs.
            try { Licencja.WymagajPodlaczaniaKont(); Co("Zapis kroku 2: dozwolony."); }
            catch (InvalidOperationException e) { Co($"Zapis kroku 2: zablokowany - {e.Message}"); }

            // Tabele, które SDK założyło w bazie podmiotu.
            await using SqlConnection c = await SqlSerwery.OtworzAsync(dane, podmiot.Baza, sesja.WeryfikujCertyfikat);
            await using SqlCommand cmd = c.CreateCommand();
            // The [_] makes the underscore literal; a bare _ in LIKE would match any single
            // character.
            cmd.CommandText = "SELECT name FROM sys.tables WHERE name LIKE 'atisoft[_]%' ORDER BY name";
            List<string> tabele = [];
            await using (SqlDataReader r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) tabele.Add(r.GetString(0));
            Co($"Tabele SDK w bazie podmiotu ({tabele.Count}): {string.Join(", ", tabele)}");
        }
        catch (Exception e) { Co($"BŁĄD: {e.GetType().Name}: {e.Message}"); }
        finally { Licencja.Zamknij(); Co("Fasada zamknięta."); }

        return Zapisz(wynik);
    }

    /// <summary>
    /// Creates the log directory if it is missing, overwrites the report from any earlier run, and
    /// returns its full path.
    /// </summary>
    private static string Zapisz(StringBuilder wynik)
    {
        Directory.CreateDirectory(Log.Katalog);
        string sciezka = Path.Combine(Log.Katalog, "test-licencji.txt");
        File.WriteAllText(sciezka, wynik.ToString());
        return sciezka;
    }
}
