using System.Text;
using System.Text.Json;
using RewizorSerwis.Demo;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Dziennik operacji na definicjach kont, z pełnym stanem wierszy - na potrzeby cofania.
///
/// Plik trzymany jest per serwer + baza, w katalogu danych lokalnych aplikacji.
/// </summary>
public static class DziennikOperacji
{
    private static readonly JsonSerializerOptions Opcje = new() { WriteIndented = true };

    public static string Katalog { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zeltor", "RewizorSerwis", "operacje");

    /// <summary>
    /// Przy <paramref name="doZapisu"/> = true nieczytelny plik zgłasza wyjątek, żeby zapis nie nadpisał
    /// historii, której nie udało się odczytać.
    /// </summary>
    public static List<OperacjaUmiejscowienia> Wczytaj(Sesja sesja, bool doZapisu = false)
    {
        // A demo session keeps its history in DaneDemo and never reads or creates the file.
        if (sesja.Demo) return DaneDemo.Historia(sesja);
        var sciezka = Plik(sesja);
        if (!File.Exists(sciezka)) return [];
        try
        {
            // A file holding JSON null gives an empty list. An unreadable file is logged and, for
            // display only, treated as empty.
            return JsonSerializer.Deserialize<List<OperacjaUmiejscowienia>>(File.ReadAllText(sciezka, Encoding.UTF8)) ?? [];
        }
        catch (Exception ex) when (!doZapisu)
        {
            Log.Blad($"Nie udało się odczytać dziennika operacji {sciezka}", ex);
            return [];
        }
    }

    public static void Zapisz(Sesja sesja, List<OperacjaUmiejscowienia> operacje)
    {
        if (sesja.Demo)
        {
            DaneDemo.ZapiszHistorie(sesja, operacje);
            return;
        }
        Directory.CreateDirectory(Katalog);
        var sciezka = Plik(sesja);
        // przez plik tymczasowy i przenoszenie - zapis nie może uciąć dziennika w połowie
        var tymczasowy = sciezka + ".tmp";
        File.WriteAllText(tymczasowy, JsonSerializer.Serialize(operacje, Opcje), Encoding.UTF8);
        // Replacing the file in one move leaves the previous log intact if the write fails. A
        // leftover .tmp file is overwritten by the next write.
        File.Move(tymczasowy, sciezka, overwrite: true);
    }

    public static void Dopisz(Sesja sesja, OperacjaUmiejscowienia operacja)
    {
        // Each append reads and rewrites the whole file. Plik runs the merge of old files first.
        var operacje = Wczytaj(sesja, doZapisu: true);
        operacje.Add(operacja);
        Zapisz(sesja, operacje);
        ZalogujSzczegoly(sesja, operacja);
    }

    public static OperacjaUmiejscowienia Nowa(Sesja sesja, KontekstSprawozdania k, RodzajOperacji rodzaj, IEnumerable<WierszDziennika> wiersze, Guid? cofa = null) => new()
    {
        Rodzaj = rodzaj,
        Serwer = sesja.Serwer.Serwer,
        Baza = sesja.Podmiot.Baza,
        Operator = sesja.Operator.Login,
        IdRoku = k.IdRoku,
        Rok = k.Rok,
        IdSprawozdania = k.IdSprawozdania,
        Sprawozdanie = k.NazwaSprawozdania,
        TypSprawozdania = k.TypSprawozdania,
        Wiersze = [.. wiersze],
        Cofa = cofa,
    };

    /// <summary>
    /// Czyści wszystkie operacje wykonane przez tego operatora. Zwraca liczbę usuniętych operacji.
    /// </summary>
    public static int UsunOperacjeOperatora(Sesja sesja, string operatorLogin)
    {
        var operacje = Wczytaj(sesja, doZapisu: true);
        // Logins match ignoring case. The file is rewritten only when something was removed.
        var usuniete = operacje.RemoveAll(o => o.Operator.Equals(operatorLogin, StringComparison.OrdinalIgnoreCase));
        if (usuniete > 0)
        {
            Zapisz(sesja, operacje);
        }
        return usuniete;
    }

    /// <summary>
    /// Cofnięcie operacji. To zwykły zapis odwrotny (dodanie cofa się usunięciem,
    /// usunięcie - dodaniem). Wiersze zmienione lub usunięte w międzyczasie są pomijane.
    /// Operacja zostaje oznaczona jako cofnięta, a zapis odwrotny trafia do dziennika.
    /// </summary>
    public static async Task<OperacjaUmiejscowienia> CofnijAsync(Sesja sesja, OperacjaUmiejscowienia operacja, CancellationToken ct = default)
    {
        // Undoing twice would apply the reverse change a second time.
        if (operacja.CofnietaPrzez is not null)
        {
            throw new InvalidOperationException("Ta operacja jest już cofnięta.");
        }
        // Only the database name is compared, ignoring case.
        if (!string.Equals(operacja.Baza, sesja.Podmiot.Baza, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Operacja dotyczy bazy {operacja.Baza}, a program jest połączony z {sesja.Podmiot.Baza}.");
        }

        var k = operacja.Kontekst;
        OperacjaUmiejscowienia odwrotna;
        if (operacja.Rodzaj == RodzajOperacji.Dodanie)
        {
            var usuniecie = await ZapisUmiejscowienia.UsunAsync(sesja, k,
                operacja.Wiersze.Select(w => new DefinicjaKonta(w.Id, w.IdPola, w.Funkcja, w.Konto, w.Korygujaco)).ToList(),
                ct);
            if (usuniecie.Nieznalezione.Count > 0)
            {
                Log.Ostrzezenie($"Cofnięcie: {usuniecie.Nieznalezione.Count} wierszy zmieniono albo usunięto w międzyczasie - pominięte.", null);
            }
            // The reverse record keeps only the rows actually deleted, matched by Id. Skipped rows
            // are left out, so undoing this undo re-adds only those.
            odwrotna = Nowa(sesja, k, RodzajOperacji.Usuniecie,
                operacja.Wiersze.Where(w => usuniecie.Usuniete.Any(u => u.Id == w.Id)),
                cofa: operacja.Id);
        }
        else
        {
            var dodanie = await ZapisUmiejscowienia.DodajAsync(sesja, k,
                operacja.Wiersze.Select(w => new NowaDefinicja(w.Konto, w.IdPola, w.Funkcja, w.Korygujaco)).ToList(),
                ct);
            odwrotna = Nowa(sesja, k, RodzajOperacji.Dodanie,
                dodanie.Dodane.Select(d => operacja.Wiersze.First(w => w.Konto == d.Definicja.Konto && w.IdPola == d.Definicja.IdPola && w.Funkcja == d.Definicja.Funkcja && w.Korygujaco == d.Definicja.Korygujaco) with { Id = d.Id }),
                cofa: operacja.Id);
        }
        // The log is read again here, not taken from the caller. The stored copy and the passed
        // object are both marked.
        var operacje = Wczytaj(sesja, doZapisu: true);
        var w = operacje.FirstOrDefault(o => o.Id == operacja.Id);
        if (w is not null)
        {
            w.CofnietaPrzez = odwrotna.Id;
        }
        operacja.CofnietaPrzez = odwrotna.Id;
        operacje.Add(odwrotna);
        Zapisz(sesja, operacje);
        ZalogujSzczegoly(sesja, odwrotna);

        return odwrotna;
    }

    /// <summary>
    /// Plik dziennika dla serwera i bazy. Przy okazji dołącza do niego pliki zapisane
    /// pod inną postacią nazwy tego samego serwera.
    /// </summary>
    private static string Plik(Sesja sesja)
    {
        // Example: server "(local)\SQL" on machine PC1 with database "Baza1" gives
        // "PC1\SQL_BAZA1". The backslash is invalid in file names, so the file is
        // "PC1_SQL_BAZA1.json".
        var nazwa = $"{NormalizujSerwer(sesja.Serwer.Serwer)}_{sesja.Podmiot.Baza}".ToUpperInvariant();
        foreach (var znak in Path.GetInvalidFileNameChars())
        {
            nazwa = nazwa.Replace(znak, '_');
        }
        var docelowy = Path.Combine(Katalog, nazwa + ".json");
        // This merge runs on every path lookup, so on every read and write.
        ScalStarePliki(sesja, docelowy);
        return docelowy;
    }

    /// <summary>
    /// Sprowadza nazwę serwera do postaci niezależnej od zapisu: '.', '(local)',
    /// '127.0.0.1' i 'localhost' to ten sam komputer co nazwa maszyny; prefiks 'tcp:'
    /// i port po przecinku są pomijane.
    /// </summary>
    internal static string NormalizujSerwer(string serwer)
    {
        var wynik = serwer.Trim();
        if (wynik.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            wynik = wynik[4..];
        }
        wynik = wynik.Split(',')[0];	// port podaje się po przecinku, za instancją: "host\SQL,1433"
        // The instance part keeps its backslash: "(local)\SQL" becomes "PC1\SQL".
        var indeksInstancji = wynik.IndexOf('\\');
        var host = indeksInstancji < 0 ? wynik : wynik[..indeksInstancji];
        var instancja = indeksInstancji < 0 ? "" : wynik[indeksInstancji..];
        if (host is "." or "127.0.0.1"
            || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            host = Environment.MachineName;
        }
        return host + instancja;
    }

    /// <summary>
    /// Dołącza do bieżącego pliku operacje z plików tej samej bazy zapisanych pod inną
    /// nazwą tego samego serwera. Przejrzane pliki dostają dopisek ".scalony"
    /// i przy kolejnym starcie już się nie trafiają.
    /// </summary>
    private static void ScalStarePliki(Sesja sesja, string docelowy)
    {
        try
        {
            if (!Directory.Exists(Katalog)) return;
            var nazwaDocelowa = Path.GetFileName(docelowy);
            foreach (var plik in Directory.GetFiles(Katalog, "*.json"))
            {
                var nazwa = Path.GetFileNameWithoutExtension(plik);
                if (Path.GetFileName(plik).Equals(nazwaDocelowa, StringComparison.OrdinalIgnoreCase)) continue;   // bieżący
                if (!nazwa.EndsWith("_" + sesja.Podmiot.Baza, StringComparison.OrdinalIgnoreCase)) continue;
                // This reverses Plik's name: "PC1_SQL_BAZA1" minus "_BAZA1" is "PC1_SQL", and the
                // last '_' turns back into '\', giving "PC1\SQL".
                var serwer = nazwa[..^(sesja.Podmiot.Baza.Length + 1)];
                var i = serwer.LastIndexOf('_');
                if (i >= 0) serwer = serwer[..i] + "\\" + serwer[(i + 1)..];
                if (!NormalizujSerwer(serwer).Equals(NormalizujSerwer(sesja.Serwer.Serwer), StringComparison.OrdinalIgnoreCase)) continue;

                var stare = JsonSerializer.Deserialize<List<OperacjaUmiejscowienia>>(File.ReadAllText(plik, Encoding.UTF8)) ?? [];
                var obecne = File.Exists(docelowy)
                    ? JsonSerializer.Deserialize<List<OperacjaUmiejscowienia>>(File.ReadAllText(docelowy, Encoding.UTF8)) ?? []
                    : [];
                // Duplicates are dropped by Id, and entries already in the current file take
                // precedence.
                obecne.AddRange(stare.Where(o => obecne.All(x => x.Id != o.Id)));
                Directory.CreateDirectory(Katalog);
                // Entries are sorted by Czas and written straight to the target, not through a
                // temporary file.
                File.WriteAllText(docelowy, JsonSerializer.Serialize(obecne.OrderBy(o => o.Czas).ToList(), Opcje), Encoding.UTF8);
                File.Move(plik, plik + ".scalony", overwrite: true);
                Log.Info($"Historia operacji: dołączono {stare.Count} wpisów z {Path.GetFileName(plik)} do {nazwaDocelowa}.");
            }
        }
        catch (Exception ex)
        {
            // A failure stops merging the remaining files. Files already merged stay renamed.
            Log.Ostrzezenie("Nie udało się scalić starych plików historii operacji.", ex);
        }
    }

    /// <summary>
    /// Zapisuje operację w dzienniku technicznym wiersz po wierszu, z operatorem, kontem Windows
    /// i komputerem.
    /// </summary>
    private static void ZalogujSzczegoly(Sesja sesja, OperacjaUmiejscowienia operacja)
    {
        Log.Info($"Operacja {operacja.Id}: {operacja.Opis} (baza {operacja.Baza}, {ZapisUmiejscowienia.Kto(sesja)}).");
        foreach (var w in operacja.Wiersze)
        {
            Log.Info($"  {(operacja.Rodzaj == RodzajOperacji.Dodanie ? "+" : "-")} {w.Konto} → {w.Pozycja} · " +
                $"{Funkcje.Nazwa(w.Funkcja)}{(w.Korygujaco ? " (korygująco)" : "")} (id {w.Id}, pole {w.IdPola})");
        }
    }
}
