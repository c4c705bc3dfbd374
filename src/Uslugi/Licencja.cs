/*
 * Holds process-wide licensing state for one connected database at a time: the licensing facade,
 * an optional license panel with its own open SQL connection, and a key made of server and
 * database. Podlacz builds this state after login and must run before SprawdzAsync, which checks
 * login and features. OdczytajFunkcjeAsync turns the license into three flags that drive Poziom,
 * Podsumowanie and WymagajPodlaczaniaKont. A state-change event recomputes the flags on the UI
 * thread and raises Zmieniona. Zamknij disposes everything and clears the flags.
 */
using AtisoftLicensing.SDK.Client.Core.Core;
using AtisoftLicensing.SDK.Client.Core.Models;
using AtisoftLicensing.Ui.Wpf;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using RewizorSerwis.Model;
using System.Windows;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Licencjonowanie programu kontem Atisoft. Program przypomina o koncie zawsze,
/// a pracę dopuszcza tylko przy licencji obejmującej wymagane funkcje.
/// </summary>
public static class Licencja
{
    /// <summary>Kod programu w licencjonowaniu.</summary>
    private const string NazwaProgramu = "<PROGRAM_CODE>";

    /// <summary>
    /// All four fields are replaced together by Podlacz and cleared together by Zamknij. _kluczBazy
    /// identifies which database the facade belongs to.
    /// </summary>
    private static LicencjonowanieAtisoft? _fasada;
    private static Licencjonowanie? _panel;
    private static SqlConnection? _polaczeniePanelu;
    private static string? _kluczBazy;

    public static bool Raporty { get; private set; }
    public static bool PodlaczanieKont { get; private set; }
    public static bool Biuro { get; private set; }
    public static string Opis { get; private set; } = "Licencja sprawdzana przy logowaniu - konto Atisoft.";

    public static event EventHandler? Zmieniona;

    public static bool Podlaczona => _fasada is not null;

    /// <summary>Uruchamia licencjonowanie dla podłączonej bazy. Wołane po zalogowaniu do bazy.</summary>
    public static void Podlacz(Sesja sesja, string? sekret = null)
    {
        // The comparison ignores case, so "PC\SQL|Firma" and "pc\sql|FIRMA" count as the same
        // database. Calling again for it keeps the existing facade and panel.
        var klucz = $"{sesja.Serwer.Serwer}|{sesja.Podmiot.Baza}";
        if (_fasada is not null && string.Equals(_kluczBazy, klucz, StringComparison.OrdinalIgnoreCase))
            return;

        // Any previous database's panel, connection and facade are disposed before new ones are
        // built.
        Zamknij();

        sekret ??= SekretyProgramu.Biezacy;
        if (string.IsNullOrWhiteSpace(sekret))
            throw new InvalidOperationException(
                "Program nie jest jeszcze skonfigurowany w licencjonowaniu Atisoft (brak sekretu programu). "
                + "Skontaktuj się z Atisoft.");

        var cs = SqlSerwery.ConnectionString(sesja.Serwer, sesja.Podmiot.Baza, sesja.WeryfikujCertyfikat, 10);
        var rozszerzenie = sesja.Program.SchematGT();
        // NIP digits are sent only when the program does not use the GT schema.
        var nip = rozszerzenie ? null : Cyfry(sesja.Podmiot.Nip);
        var wersja = typeof(Licencja).Assembly.GetName().Version?.ToString(3);

        _fasada = LicencjonowanieAtisoft.Uruchom(new KonfiguracjaLicencjonowania
        {
            NazwaProgramu = NazwaProgramu,
            SekretProgramu = sekret,
            Srodowisko = SrodowiskoLicencji.Produkcja,
            PolaczenieBazy = cs,
            NazwaBazy = sesja.Podmiot.Baza,
            Nip = nip,
            ProgramInsert = ProgramInsertLicencji(sesja.Program),
            WersjaProgramu = wersja,
            Dziennik = DziennikLicencji.Instancja,
        });
        _kluczBazy = klucz;
        // Zmiana stanu licencji od razu przelicza, co wolno - a nie dopiero o
        // następnym kliknięciu.
        _fasada.StanZmieniony += (_, _) => Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                await OdczytajFunkcjeAsync();
                Zmieniona?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Ostrzezenie("Licencja: odświeżenie uprawnień po zmianie stanu nie powiodło się.", ex);
            }
        });

        // Without a WPF application no panel is built, so PokazPanel returns false and
        // SprawdzAsync cannot show it.
        if (Application.Current is null)
            return;

        // Panel licencji budowany raz na podłączenie.
        try
        {
            // The panel receives an open connection, which stays open until Zamknij. If opening or
            // creating the panel fails, the error is logged and _panel stays null.
            _polaczeniePanelu = new SqlConnection(cs);
            _polaczeniePanelu.Open();
            _panel = Licencjonowanie.Utworz(new KonfiguracjaPanelu
            {
                Srodowisko = SrodowiskoLicencji.Produkcja,
                NazwaProgramu = NazwaProgramu,
                SekretProgramu = sekret,
                Baza = _polaczeniePanelu,
                NazwaBazy = sesja.Podmiot.Baza,
                Nip = nip,
                ProgramInsert = ProgramInsertLicencji(sesja.Program),
                WersjaProgramu = wersja,
                OfertaWlaczona = true,
                PlatnosciWlaczone = false,
                Klient = _fasada.Klient,
                Sesja = _fasada.Sesja,
                Funkcje = _fasada.Funkcje,
                Fasada = _fasada,
            });
        }
        catch (Exception ex)
        {
            Log.Blad("Licencja: nie udało się przygotować panelu licencji.", ex);
        }
    }

    /// <summary>
    /// Sprawdza licencję i funkcje. Zwraca null, gdy pracę wolno kontynuować, w przeciwnym razie
    /// komunikat do pokazania. Do biura wymagana jest funkcja TRYB_BIURA.
    /// </summary>
    public static async Task<string?> SprawdzAsync(Window? wlasciciel, bool trybBiura, CancellationToken ct = default)
    {
        var fasada = _fasada;
        if (fasada is null)
            return "Licencja nie została przygotowana.";

        // The fasada field is copied into a local first, so a concurrent Zamknij cannot null it
        // out mid-check.
        var wymog = await Task.Run(() => fasada.WymagajZalogowaniaAsync(ct), ct);
        Log.Info($"Licencja: {wymog}");

        // Shown only when work is refused and both a panel and an owner exist. Afterwards the
        // requirement is checked again.
        if (!wymog.WolnoPracowac && _panel is not null && wlasciciel is not null)
        {
            _panel.Pokaz(wlasciciel);
            wymog = await Task.Run(() => fasada.WymagajZalogowaniaAsync(ct), ct);
            Log.Info($"Licencja po panelu: {wymog}");
        }

        // Flags are read before the refusal is returned, so the footer reflects the current
        // license even when work is not allowed.
        await OdczytajFunkcjeAsync(ct);

        if (!wymog.WolnoPracowac)
            return wymog.Komunikat;

        if (!Raporty)
            return "Licencja nie obejmuje tego programu. " + Opis;
        if (trybBiura && !Biuro)
            return "Licencja nie obejmuje wersji dla biura rachunkowego (wielu firm naraz).";
        return null;
    }

    private static async Task OdczytajFunkcjeAsync(CancellationToken ct = default)
    {
        var klient = _fasada?.Klient;
        var stan = _fasada?.Stan;
        // A missing client or state, or a state that blocks writes, clears all three flags. The
        // description falls back to "Brak licencji." only when there is no state.
        if (klient is null || stan is null || stan.BlokujeZapis)
        {
            Raporty = PodlaczanieKont = Biuro = false;
            Opis = stan?.Opis ?? "Brak licencji.";
            return;
        }

        // Funkcje: RAPORTY, PODLACZANIE_KONT, TRYB_BIURA.
        // Licencje bez funkcji mają poziom zakodowany w nazwie (RAPORTY, PELNA, BIURO).
        var info = await Task.Run(() => klient.GetCachedLicenseAsync(ct), ct);
        if (info is not null && info.Features.Count == 0)
        {
            // For licenses without features, the tier name decides the level. " Pełna " becomes
            // "PEŁNA", and replacing Ł with L gives "PELNA", which enables reports and account
            // connecting.
            var poziom = (info.Tier ?? "").Trim().ToUpperInvariant().Replace('Ł', 'L');
            Raporty = poziom is "RAPORTY" or "PELNA" or "BIURO";
            PodlaczanieKont = poziom is "PELNA" or "BIURO";
            Biuro = poziom == "BIURO";
            Opis = stan.Opis;
            Log.Info($"Licencja: bez funkcji, poziom „{info.Tier}” - raporty {Raporty}, podłączanie kont {PodlaczanieKont}, biuro {Biuro}.");
            return;
        }

        async Task<bool> SprawdzFunkcjeAsync(string kod)
        {
            var dostep = await Task.Run(() => klient.SprawdzDostepDoFunkcjiAsync(kod, ct), ct);
            if (!dostep.Wolno)
                Log.Info($"Licencja: funkcja {kod} - {dostep.Stan}. {dostep.PelnyOpis}");
            return dostep.Wolno;
        }

        Raporty = await SprawdzFunkcjeAsync("RAPORTY");
        // Short-circuit && skips the two further feature queries when RAPORTY is denied. As a
        // result, both here and in the tier path, Biuro can only be true when Raporty is.
        PodlaczanieKont = Raporty && await SprawdzFunkcjeAsync("PODLACZANIE_KONT");
        Biuro = Raporty && await SprawdzFunkcjeAsync("TRYB_BIURA");
        Opis = stan.Opis;
    }

    public static bool PokazPanel(Window wlasciciel)
    {
        if (_panel is null)
            return false;
        _panel.Pokaz(wlasciciel);
        return true;
    }

    public static void WymagajPodlaczaniaKont()
    {
        // The state is rechecked as well, so a stale flag left from before writes became blocked
        // does not pass.
        if (_fasada?.Stan is { BlokujeZapis: false} && PodlaczanieKont)
            return;
        throw new InvalidOperationException("Podłączanie kont nie jest objęte licencją (poziom Pełna albo Biuro). " + Opis);
    }

    /// <summary>Poziom licencji dla stopki okna (Raporty, Pełna, Biuro).</summary>
    public static string Poziom => !Raporty ? "BRAK LICENCJI"
        : Biuro ? "BIURO"
        : PodlaczanieKont ? "PEŁNA" : "RAPORTY";

    public static string Podsumowanie()
        => Raporty ? $"Licencja: {Poziom} · {Opis}" : Opis;

    public static void Zamknij()
    {
        // Each dispose has its own try, so a failure in one still lets the others run. Opis is
        // kept, and Zmieniona is not raised.
        try { _panel?.Dispose(); } catch (Exception ex) { Log.Ostrzezenie("Licencja: zamknięcie panelu.", ex); }
        try { _polaczeniePanelu?.Dispose(); } catch (Exception ex) { Log.Ostrzezenie("Licencja: zamknięcie połączenia panelu.", ex); }
        try { _fasada?.Dispose(); } catch (Exception ex) { Log.Ostrzezenie("Licencja: zamknięcie fasady.", ex); }
        _panel = null;
        _polaczeniePanelu = null;
        _fasada = null;
        _kluczBazy = null;
        Raporty = PodlaczanieKont = Biuro = false;
    }

    /// <summary>
    /// Every value other than the two named ones maps to the GT code.
    /// </summary>
    private static string ProgramInsertLicencji(ProgramInsert program) => program switch
    {
        ProgramInsert.RewizorNexo => "REWIZOR_NEXO",
        ProgramInsert.Navireo => "NAVIREO_ERP",
        _ => "REWIZOR_GT",
    };

    /// <summary>
    /// Keeps only digits: "123-456-78-90" gives "1234567890". An empty or digit-free NIP gives null
    /// instead of an empty string.
    /// </summary>
    private static string? Cyfry(string nip)
    {
        var tylko = new string((nip ?? "").Where(char.IsDigit).ToArray());
        return tylko.Length > 0 ? tylko : null;
    }
}
