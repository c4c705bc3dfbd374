/*
 * Drives a login dialog that connects to a SQL server, lists the companies of the selected program
 * line, and returns a ready `Praca` when login succeeds. Data moves in a fixed order:
 * `PolaczAsync` tests the connection, `WczytajPodmiotyAsync` lists companies, picking a company
 * runs `WczytajOperatorowAsync`, and `Zaloguj_Click` builds sessions and checks the licence. Every
 * async step starts through `NowaOperacja`, which cancels the previous one and bumps a generation
 * counter. After each await, a step whose generation is stale drops its result and leaves the busy
 * state to the newer step. The busy bar's visibility doubles as the "operation running" flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RewizorSerwis.Model;
using RewizorSerwis.Przewodnik;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Logowanie;

/// <summary>Okno logowania: serwer SQL, wybór podmiotu i operatora, wybór programu (GT Navireo / Nexo - jeden program).</summary>
public partial class LogowanieWindow : Window
{
    /// <summary>
    /// Colour of the status line text; `UstawStatus` maps each value to a brush resource.
    /// </summary>
    private enum Stan { Neutralny, Ok, Ostrzezenie, Blad }

    /// <summary>
    /// State shown on the connection badge; `UstawStanPolaczenia` maps each value to a label and
    /// brushes.
    /// </summary>
    private enum StanPolaczenia { Niepolaczono, Polaczono, Blad }

    /// <summary>
    /// Set only after a successful test in `PolaczAsync` and cleared on any parameter change, so a
    /// non-null value means a confirmed connection.
    /// </summary>
    private DaneSerwera? _polaczonySerwer;
    /// <summary>
    /// Server details from the same successful test; used in status texts and passed into every
    /// `Sesja`.
    /// </summary>
    private InformacjaSerwera? _informacjaSerwera;
    /// <summary>
    /// Certificate-check choice at the moment of the successful connect, not the current checkbox
    /// state.
    /// </summary>
    private bool _polaczonoCertyfikatem;
    /// <summary>
    /// Remembered settings, loaded in `Okno_Loaded` and written back on login when "remember" is
    /// checked.
    /// </summary>
    private ZapamietaneDane _zapamietane = new();
    /// <summary>
    /// Source of the currently running operation; replaced by `NowaOperacja`, which cancels the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _anulowanie;
    /// <summary>
    /// Generation counter; each async step compares its captured value after awaits to detect that
    /// it was superseded.
    /// </summary>
    private int _pokolenie;
    /// <summary>
    /// True only while `Okno_Loaded` fills the controls, so change handlers ignore the programmatic
    /// assignments.
    /// </summary>
    private bool _wczytywanie;
    /// <summary>
    /// Base tooltip of the company combo, kept so the appended list of skipped databases can be
    /// removed again.
    /// </summary>
    private string? _dymekPodmiotow;
    /// <summary>
    /// Rows for office mode; each row raises `PropertyChanged`, which refreshes the counter and the
    /// login button.
    /// </summary>
    private readonly ObservableCollection<PodmiotNaLiscie> _podmiotyBiura = new();

    public LogowanieWindow()
    {
        // Named controls exist only after this call, so everything below must come after it.
        InitializeComponent();
        // Captures the tooltip defined in XAML before any skipped-database text is appended to it.
        _dymekPodmiotow = PodmiotCombo.ToolTip as string ?? "";
        // Binding once to the same collection lets `WyczyscPodmioty` and the loaders just clear
        // and add rows.
        PodmiotyLista.ItemsSource = _podmiotyBiura;
    }

    /// <summary>Gotowe dane pracy. Ustawiane tylko gdy użytkownik kliknie "Zaloguj" albo demo.</summary>
    public Praca? Praca { get; private set; }

    /// <summary>Biuro rachunkowe - praca naraz na wielu firmach.</summary>
    private bool TrybBiura => BiuroRadio.IsChecked == true;

    /// <summary>Klucz w słownikach ustawień - "serwer|baza", żeby zaznaczenia z innego serwera nie mieszały się z bieżącym.</summary>
    private string KluczBiura(string baza) => (_polaczonySerwer?.Serwer ?? SerwerCombo.Text.Trim()) + "|" + baza;

    /// <summary>
    /// Any state other than the Nexo radio being checked, including null, counts as the GtNavireo
    /// line.
    /// </summary>
    private LiniaProgramu WybranaLinia =>
        RewizorNexoRadio.IsChecked == true ? LiniaProgramu.Nexo : LiniaProgramu.GtNavireo;

    /// <summary>
    /// Program name shown in status and counter texts.
    /// </summary>
    private string NazwaProgramu => WybranaLinia.Nazwa();

    /// <summary>
    /// Maps a remembered program value to the radio button that should be checked for it.
    /// </summary>
    private RadioButton RadioProgramu(ProgramInsert program) =>
        program.Linia() == LiniaProgramu.Nexo ? RewizorNexoRadio : RewizorGtRadio;

    // ------------------------------------------------------------------ zdarzenia okna

    private async void Okno_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs once when the window is shown; positioning comes first, then controls are filled
        // from remembered settings.
        Okna.TrzymajNaMonitorze(this);
        Okna.NaWierzch(this);
        // Set before any control is touched so the radio and checkbox assignments below do not
        // reach their change handlers' logic.
        _wczytywanie = true;
        try
        {
            // Local SQL instances go first in the server list; their first entry is also the
            // fallback server.
            var lokalne = SqlSerwery.InstancjeLokalne();
            foreach (var instancja in lokalne) SerwerCombo.Items.Add(instancja);
            // Draws the licence badge before any connection exists.
            PokazLicencje();
            // A missing settings file gives a fresh default object, so the code below never sees
            // null.
            _zapamietane = Ustawienia.Wczytaj() ?? new ZapamietaneDane();

            // A remembered server marks the whole remembered set as usable; without it the login
            // falls back to "sa".
            var maZapamietane = !string.IsNullOrWhiteSpace(_zapamietane.Serwer);
            // Checking the radio here fires its Checked event, which `Program_Zmiana` ignores
            // because `_wczytywanie` is set.
            RadioProgramu(_zapamietane.Program).IsChecked = true;
            (_zapamietane.Biuro ? BiuroRadio : JednaFirmaRadio).IsChecked = true;
            // Called directly because the Checked events above may not have applied the mode
            // panels yet.
            UstawTryb();
            // Example: no remembered server and local instances A and B gives A; no local
            // instances gives `SqlSerwery.DomyslnaInstancja`.
            SerwerCombo.Text = maZapamietane ? _zapamietane.Serwer : lokalne.FirstOrDefault() ?? SqlSerwery.DomyslnaInstancja;
            AutentykacjaWindowsCheck.IsChecked = _zapamietane.AutentykacjaWindows;
            LoginSqlBox.Text = maZapamietane ? _zapamietane.Login : "sa";
            HasloSqlBox.Password = _zapamietane.HasloSql;
            CertyfikatCheck.IsChecked = _zapamietane.WeryfikujCertyfikat;
            // "Remember" starts checked on every opening, whatever was chosen last time.
            ZapamietajCheck.IsChecked = true;
            UstawDostepnoscLoginuSql();
            // The connection panel starts expanded; it collapses only after companies are found.
            UstawPanelPolaczenia(zwiniety: false);

            // An editable combo raises typed-text changes from its inner text box, so the routed
            // `TextChanged` event is caught here rather than through `SelectionChanged` alone.
            SerwerCombo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => DanePolaczenia_Zmiana()));
            SerwerCombo.SelectionChanged += (_, _) => DanePolaczenia_Zmiana();
            LoginSqlBox.TextChanged += (_, _) => DanePolaczenia_Zmiana();
            HasloSqlBox.PasswordChanged += (_, _) => DanePolaczenia_Zmiana();
            // Handlers are attached only after the initial values are set, so filling the form
            // never invalidates a connection.
            CertyfikatCheck.Checked += (_, _) => DanePolaczenia_Zmiana();
            CertyfikatCheck.Unchecked += (_, _) => DanePolaczenia_Zmiana();
        }
        finally { _wczytywanie = false; }

        // With a remembered server the connect runs at once; `automatycznie` keeps the company
        // list from popping open.
        if (!string.IsNullOrWhiteSpace(_zapamietane.Serwer))
            await PolaczAsync(automatycznie: true);
        else
        {
            UstawStatus("Wybierz program i serwer SQL, a potem kliknij „Połącz”.");
            SerwerCombo.Focus();
        }
    }

    /// <summary>
    /// Switching the program line discards the listed companies and, if a connection is confirmed,
    /// relists them for the new line.
    /// </summary>
    private async void Program_Zmiana(object sender, RoutedEventArgs e)
    {
        // Ignores radio changes from the initial fill and from XAML loading before the window is
        // loaded.
        if (_wczytywanie || !IsLoaded) return;
        WyczyscPodmioty();
        if (_polaczonySerwer != null)
            await WczytajPodmiotyAsync(automatycznie: false);
    }

    // ------------------------------------------------------------------ tryb: firma / biuro

    private void Tryb_Zmiana(object sender, RoutedEventArgs e)
    {
        // Radio Checked events can fire while XAML loads, before the panels referenced by
        // `UstawTryb` are ready.
        if (!IsInitialized) return;
        UstawTryb();
    }

    /// <summary>
    /// Shows either the multi-company office panel or the single company/operator panel and
    /// refreshes the dependent texts.
    /// </summary>
    private void UstawTryb()
    {
        var biuro = TrybBiura;
        BiuroPanel.Visibility = biuro ? Visibility.Visible : Visibility.Collapsed;
        JednaFirmaPanel.Visibility = biuro ? Visibility.Collapsed : Visibility.Visible;
        PodmiotSekcja.Text = biuro ? "PODMIOTY BIURA" : "PODMIOT I OPERATOR";
        AktualizujLicznikBiura();
        AktualizujZaloguj();
    }

    /// <summary>
    /// Changing `Zaconaczony` on each row raises `PropertyChanged`, so the counter and login button
    /// update through the row handlers.
    /// </summary>
    private void BiuroZaznacz_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _podmiotyBiura) p.Zaznaczony = true;
    }

    private void BiuroOdznacz_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _podmiotyBiura) p.Zaznaczony = false;
    }

    /// <summary>
    /// With no rows the counter keeps the "connect first" text set by `WyczyscPodmioty`.
    /// </summary>
    private void AktualizujLicznikBiura()
    {
        if (_podmiotyBiura.Count == 0) return;
        // Example: 5 rows with 2 checked gives "Zaznaczono 2 z 5 …".
        var zaznaczone = _podmiotyBiura.Count(p => p.Zaznaczony);
        BiuroLicznik.Text = $"Zaznaczono {zaznaczone} z {_podmiotyBiura.Count} podmiotów programu {NazwaProgramu}.";
    }

    /// <summary>
    /// Windows authentication disables the SQL login fields and, like any connection parameter
    /// change, invalidates the connection.
    /// </summary>
    private void Autentykacja_Zmiana(object sender, RoutedEventArgs e)
    {
        UstawDostepnoscLoginuSql();
        DanePolaczenia_Zmiana();
    }

    /// <summary>
    /// Każda zmiana parametrów połączenia (serwer, login, hasło, certyfikat) kasuje potwierdzone
    /// połączenie: przycisk „Połącz” znów trzeba kliknąć, a logowanie jest zablokowane.
    /// </summary>
    private void DanePolaczenia_Zmiana()
    {
        // Does nothing while loading, or when no connection is confirmed and nothing is running.
        var zajety = PasekZajetosci.Visibility == Visibility.Visible;
        if (_wczytywanie || (_polaczonySerwer == null && !zajety)) return;
        // A connect or listing still running uses the old parameters, so it is dropped, and the
        // busy state it would no longer clear is cleared here.
        if (zajety)
        {
            NowaOperacja();
            UstawZajetosc(false);
        }
        _polaczonySerwer = null;
        _informacjaSerwera = null;
        WyczyscPodmioty();
        UstawStanPolaczenia(StanPolaczenia.Niepolaczono);
        UstawStatus("Parametry połączenia się zmieniły - kliknij „Połącz”.");
    }

    /// <summary>
    /// Toggles the panel: a visible panel is collapsed and a collapsed one is expanded.
    /// </summary>
    private void PolaczenieToggle_Click(object sender, RoutedEventArgs e)
    {
        UstawPanelPolaczenia(zwiniety: PolaczeniePanel.Visibility != Visibility.Collapsed);
    }

    private async void Polacz_Click(object sender, RoutedEventArgs e) => await PolaczAsync(automatycznie: false);

    /// <summary>
    /// Network discovery runs as its own operation, so it cancels and replaces any running connect
    /// or listing.
    /// </summary>
    private async void Szukaj_Click(object sender, RoutedEventArgs e)
    {
        var token = NowaOperacja();
        var pokolenie = _pokolenie;
        UstawZajetosc(true, "Szukam serwerów SQL w sieci lokalnej…");
        try
        {
            // Discovery waits at most three seconds.
            var znalezione = await SqlSerwery.SerweryWSieciAsync(TimeSpan.FromSeconds(3), token);
            // A newer operation, such as picking a company, owns the status now.
            if (pokolenie != _pokolenie) return;
            var dodane = 0;
            foreach (var serwer in znalezione)
            {
                // Servers already in the list are skipped using a case-insensitive comparison;
                // only new names are added and counted.
                if (SerwerCombo.Items.Cast<string>().Any(x => x.Equals(serwer, StringComparison.OrdinalIgnoreCase)))
                    continue;
                SerwerCombo.Items.Add(serwer);
                dodane++;
            }
            UstawStatus(znalezione.Count == 0
                ? "Nie znaleziono serwerów w sieci. Serwer z wyłączoną usługą SQL Browser trzeba wpisać ręcznie."
                : $"Znaleziono serwerów: {znalezione.Count} (nowych na liście: {dodane}). Rozwiń listę „Serwer”.");
            // The drop-down opens only when something new was added.
            if (dodane > 0) SerwerCombo.IsDropDownOpen = true;
        }
        finally
        {
            // Only the operation that still owns the current generation clears the busy state.
            if (pokolenie == _pokolenie)
                UstawZajetosc(false);
        }
    }

    /// <summary>
    /// Every company change, including to no selection, first resets the operator list and the
    /// password box.
    /// </summary>
    private async void Podmiot_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        OperatorCombo.Items.Clear(); OperatorCombo.IsEnabled = false;
        HasloOperatoraBox.IsEnabled = false;
        AktualizujZaloguj();
        if (PodmiotCombo.SelectedItem is not Podmiot podmiot)
        {
            PodmiotOpis.Text = "";
            return;
        }

        // Shows the company's details, or its database name when there are none.
        PodmiotOpis.Text = string.IsNullOrWhiteSpace(podmiot.Szczegoly) ? podmiot.Baza : podmiot.Szczegoly;
        await WczytajOperatorowAsync(podmiot);
    }

    private void Operator_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        HasloOperatoraBox.IsEnabled = OperatorCombo.SelectedItem is Operator;
        AktualizujZaloguj();
    }

    // ------------------------------------------------------------------ łączenie i wczytywanie

    private DaneSerwera DaneZFormularza() => new(
        SerwerCombo.Text.Trim(),
        AutentykacjaWindowsCheck.IsChecked == true,
        LoginSqlBox.Text.Trim(),
        HasloSqlBox.Password);

    /// <summary>
    /// Tests the connection built from the form; only on success is it stored as confirmed, and
    /// then the companies are listed.
    /// </summary>
    private async Task PolaczAsync(bool automatycznie)
    {
        var dane = DaneZFormularza();
        var weryfikuj = CertyfikatCheck.IsChecked == true;
        var token = NowaOperacja();
        var pokolenie = _pokolenie;
        // Cleared before awaiting so no login can use the previous server while the test runs.
        _polaczonySerwer = null;
        WyczyscPodmioty();
        UstawZajetosc(true, "Łączę z " + dane.Serwer + "…");
        try
        {
            var informacje = await SqlSerwery.TestujAsync(dane, weryfikuj, token);
            // A superseded test drops its result without touching fields or the busy state.
            if (pokolenie != _pokolenie) return;
            _polaczonySerwer = dane;
            _informacjaSerwera = informacje;
            // Remembers which certificate mode succeeded; later sessions reuse this value.
            _polaczonoCertyfikatem = weryfikuj;
            UstawStanPolaczenia(StanPolaczenia.Polaczono);
            Log.Info($"Połączono: {dane.Opis}, {informacje.Wersja}.");
        }
        catch (Exception ex)
        {
            // Cancellation and superseded failures are silent; only the current operation reports
            // an error.
            if (pokolenie != _pokolenie || ex is OperationCanceledException) return;
            Log.Ostrzezenie($"Połączenie z {dane.Opis} nieudane.", ex);
            UstawStanPolaczenia(StanPolaczenia.Blad);
            // On failure the panel is expanded so the parameters can be corrected.
            UstawPanelPolaczenia(zwiniety: false);
            UstawStatus(Komunikaty.Opisz(ex), Stan.Blad);
            // Cleared here because the `return` skips the `UstawZajetosc(false)` after the catch.
            UstawZajetosc(false);
            return;
        }
        UstawZajetosc(false);

        // Starts a new operation and generation, so this method's own generation check no longer
        // applies from here on.
        await WczytajPodmiotyAsync(automatycznie);
    }

    /// <summary>
    /// Lists companies of the selected line on the confirmed server and fills both the
    /// single-company combo and the office rows.
    /// </summary>
    private async Task WczytajPodmiotyAsync(bool automatycznie)
    {
        if (_polaczonySerwer == null) return;
        // Server and line are captured before awaiting so a later change cannot mix with this
        // result.
        var serwer = _polaczonySerwer;
        var linia = WybranaLinia;
        var token = NowaOperacja();
        var pokolenie = _pokolenie;
        WyczyscPodmioty();
        UstawZajetosc(true, $"Szukam podmiotów programu {NazwaProgramu} na {serwer.Serwer}…");
        try
        {
            // `wynik.Zgodne` holds matching companies; `wynik.Pominiete` holds databases that were
            // skipped.
            var wynik = await PrzegladPodmiotow.PodmiotyAsync(linia, serwer, _polaczonoCertyfikatem, token);
            if (pokolenie != _pokolenie) return;
            foreach (var podmiot in wynik.Zgodne) PodmiotCombo.Items.Add(podmiot);
            PodmiotCombo.IsEnabled = wynik.Zgodne.Count > 0;
            PokazPodsumowaniePodmiotow(wynik);

            foreach (var podmiot in wynik.Zgodne)
            {
                var wiersz = new PodmiotNaLiscie { Podmiot = podmiot };
                // An office row is pre-checked when its "server|database" key is stored, and its
                // balance version is restored from the stored value.
                if (_zapamietane.PodmiotyBiura.TryGetValue(KluczBiura(podmiot.Baza), out var wersja))
                {
                    wiersz.Zaznaczony = true;
                    wiersz.Wersja = PodmiotNaLiscie.WszystkieWersje.First(w => w.Wartosc == wersja);
                }

                // Any row change, whether the check mark or the version, refreshes the counter and
                // the login button.
                wiersz.PropertyChanged += (_, _) => { AktualizujLicznikBiura(); AktualizujZaloguj(); };
                _podmiotyBiura.Add(wiersz);
            }
            AktualizujLicznikBiura();

            // Connected but with no matching companies: the panel stays open and the status warns
            // to check the program or the server.
            if (wynik.Zgodne.Count == 0)
            {
                UstawPanelPolaczenia(zwiniety: false);
                UstawStatus($"Połączono z {_informacjaSerwera?.Wersja}, ale na serwerze nie ma podmiotów programu {NazwaProgramu}. " +
                            "Sprawdź wybór programu albo serwer.", Stan.Ostrzezenie);
                return;
            }

            // Takes the database remembered for this line; for the GtNavireo line a value stored
            // under `ProgramInsert.Navireo` is the fallback.
            if (!_zapamietane.Baza.TryGetValue(linia.KluczUstawien(), out var zapamietanaBaza)
                && linia == LiniaProgramu.GtNavireo)
                _zapamietane.Baza.TryGetValue(ProgramInsert.Navireo, out zapamietanaBaza);
            // Picks the remembered database by case-insensitive name; otherwise the only company
            // if exactly one exists; otherwise none.
            var wybrany = wynik.Zgodne.FirstOrDefault(p =>
                              p.Baza.Equals(zapamietanaBaza, StringComparison.OrdinalIgnoreCase))
                          ?? (wynik.Zgodne.Count == 1 ? wynik.Zgodne[0] : null);

            UstawStatus($"Połączono z {_informacjaSerwera?.Wersja}. Podmiotów programu {NazwaProgramu}: {wynik.Zgodne.Count}.",
                Stan.Ok);
            // With companies found the panel collapses so company and operator choice come to the
            // front.
            UstawPanelPolaczenia(zwiniety: true);
            // Selecting an item fires `Podmiot_Zmiana`, which loads that company's operators.
            if (wybrany != null) PodmiotCombo.SelectedItem = wybrany;
            else if (!TrybBiura) PodmiotCombo.IsDropDownOpen = !automatycznie;
            AktualizujZaloguj();
        }
        catch (Exception ex)
        {
            if (pokolenie != _pokolenie || ex is OperationCanceledException) return;
            Log.Blad("Nie udało się odczytać listy podmiotów.", ex);
            UstawStatus(Komunikaty.Opisz(ex), Stan.Blad);
        }
        finally
        {
            if (pokolenie == _pokolenie)
                UstawZajetosc(false);
        }
    }

    /// <summary>
    /// Loads operators for one company as a new operation and preselects the remembered or only
    /// operator.
    /// </summary>
    private async Task WczytajOperatorowAsync(Podmiot podmiot)
    {
        if (_polaczonySerwer == null) return;
        var token = NowaOperacja();
        var pokolenie = _pokolenie;
        UstawZajetosc(true, "Wczytuję operatorów podmiotu " + podmiot.Nazwa + "…");
        try
        {
            var operatorzy = await PrzegladPodmiotow.OperatorzyAsync(podmiot, _polaczonySerwer,
                _polaczonoCertyfikatem, token);
            if (pokolenie != _pokolenie) return;

            foreach (var oper in operatorzy) OperatorCombo.Items.Add(oper);
            OperatorCombo.IsEnabled = operatorzy.Count > 0;

            if (operatorzy.Count == 0)
            {
                UstawStatus("W podmiocie nie ma aktywnych operatorów.", Stan.Ostrzezenie);
                return;
            }

            var linia = podmiot.Program.Linia();
            // Looks up the operator by line key first, then by the company's own program value.
            if (!_zapamietane.Operator.TryGetValue(linia.KluczUstawien(), out var zapamietany))
                _zapamietane.Operator.TryGetValue(podmiot.Program, out zapamietany);
            // Same rule as for companies: remembered login by case-insensitive match, else the
            // single operator, else no selection.
            OperatorCombo.SelectedItem = operatorzy.FirstOrDefault(o =>
                                              o.Login.Equals(zapamietany, StringComparison.OrdinalIgnoreCase))
                                          ?? (operatorzy.Count == 1 ? operatorzy[0] : null);

            UstawStatus($"Podmiot: {podmiot.Nazwa} ({podmiot.Baza}). Operatorów: {operatorzy.Count}.", Stan.Ok);
            // Focus moves to the operator list only when nothing could be preselected.
            if (OperatorCombo.SelectedItem == null) OperatorCombo.Focus();
        }
        catch (Exception ex)
        {
            if (pokolenie != _pokolenie || ex is OperationCanceledException) return;
            Log.Blad("Nie udało się odczytać operatorów z bazy " + podmiot.Baza + ".", ex);
            UstawStatus(Komunikaty.Opisz(ex), Stan.Blad);
        }
        finally
        {
            // As elsewhere, only the current generation clears the busy state.
            if (pokolenie == _pokolenie)
                UstawZajetosc(false);
            // Runs even when superseded so the login button reflects the current selections.
            AktualizujZaloguj();
        }
    }

    // ------------------------------------------------------------------ logowanie, demo

    private async void Zaloguj_Click(object sender, RoutedEventArgs e)
    {
        // Office mode has its own path with many sessions and no operator choice.
        if (TrybBiura)
        {
            await ZalogujBiuroAsync();
            return;
        }

        // The button is normally disabled in these cases; this guard also covers a click racing
        // with a state change.
        if (_polaczonySerwer == null
            || _informacjaSerwera == null
            || PodmiotCombo.SelectedItem is not Podmiot podmiot
            || OperatorCombo.SelectedItem is not Operator oper)
        {
            return;
        }

        if (ZapamietajCheck.IsChecked == true)
        {
            // Settings are keyed by the line's settings key, which is also what startup uses to
            // pick the program radio.
            var linia = WybranaLinia.KluczUstawien();
            _zapamietane.Program = linia;
            _zapamietane.Serwer = _polaczonySerwer.Serwer;
            _zapamietane.AutentykacjaWindows = _polaczonySerwer.AutentykacjaWindows;
            _zapamietane.Login = _polaczonySerwer.Login;
            // The SQL password is stored only for SQL authentication; with Windows authentication
            // an empty string is saved.
            _zapamietane.HasloSql = _polaczonySerwer.AutentykacjaWindows ? "" : _polaczonySerwer.Haslo;
            _zapamietane.WeryfikujCertyfikat = _polaczonoCertyfikatem;
            _zapamietane.Baza[linia] = podmiot.Baza;
            _zapamietane.Operator[linia] = oper.Login;
            _zapamietane.Baza.Remove(ProgramInsert.Navireo);
            _zapamietane.Operator.Remove(ProgramInsert.Navireo);
            _zapamietane.Biuro = false;
            Ustawienia.Zapisz(_zapamietane);
        }
        else
        {
            // Unchecking "remember" deletes the stored settings rather than just skipping the
            // save.
            Ustawienia.Usun();
        }

        Log.Info($"Wybrano: {NazwaProgramu}, {_polaczonySerwer.Opis}, baza {podmiot.Baza}, operator {oper.Login}.");
        var sesja = new Sesja(podmiot.Program, _polaczonySerwer, _informacjaSerwera, podmiot, oper)
        {
            WeryfikujCertyfikat = _polaczonoCertyfikatem
        };
        // If the licence refuses, the dialog stays open with the reason in the status line and
        // `Praca` stays unset.
        if (!await LicencjaPozwalaAsync(sesja, biuro: false)) return;
        Praca = new Praca(new[] { sesja }, biuro: false);
        // Setting `DialogResult` closes the dialog and returns true to the code that opened it.
        DialogResult = true;
    }

    /// <summary>
    /// Builds one session per checked company, all on the same server and with the same
    /// pseudo-operator.
    /// </summary>
    private async Task ZalogujBiuroAsync()
    {
        if (_polaczonySerwer == null || _informacjaSerwera == null) return;
        var zaznaczone = _podmiotyBiura.Where(p => p.Zaznaczony).ToList();
        // No checked rows means nothing happens; the button is disabled in that case anyway.
        if (zaznaczone.Count == 0) return;

        // Office mode picks no operator, so an operator with id "0" named after the current
        // Windows user is used.
        var oper = new Operator("0", Environment.UserName, "konto Windows " + Environment.UserName);
        var sesje = zaznaczone.Select(p => new Sesja(p.Podmiot.Program, _polaczonySerwer, _informacjaSerwera,
            p.Podmiot, oper)
        {
            WeryfikujCertyfikat = _polaczonoCertyfikatem,
            WersjaBilansu = p.Wersja.Wartosc
        }).ToList();

        if (ZapamietajCheck.IsChecked == true)
        {
            _zapamietane.Program = WybranaLinia.KluczUstawien();
            _zapamietane.Serwer = _polaczonySerwer.Serwer;
            _zapamietane.AutentykacjaWindows = _polaczonySerwer.AutentykacjaWindows;
            _zapamietane.Login = _polaczonySerwer.Login;
            _zapamietane.HasloSql = _polaczonySerwer.AutentykacjaWindows ? "" : _polaczonySerwer.Haslo;
            _zapamietane.WeryfikujCertyfikat = _polaczonoCertyfikatem;
            _zapamietane.Biuro = true;
            // Drops every stored office entry for this server (case-insensitive prefix), then
            // stores the current selection; entries for other servers stay. Example: "S|A", "S|B",
            // "T|C" with only A checked becomes "S|A", "T|C".
            foreach (var klucz in _zapamietane.PodmiotyBiura.Keys
                         .Where(k => k.StartsWith(_polaczonySerwer.Serwer + "|", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                _zapamietane.PodmiotyBiura.Remove(klucz);
            }

            foreach (var p in zaznaczone) _zapamietane.PodmiotyBiura[KluczBiura(p.Podmiot.Baza)] = p.Wersja.Wartosc;
            Ustawienia.Zapisz(_zapamietane);
        }

        Log.Info($"Biuro: {NazwaProgramu}, {_polaczonySerwer.Opis}, firm {sesje.Count}: " +
                 string.Join(", ", sesje.Select(s => s.Podmiot.Baza)) + ".");
        // The licence is checked once, against the first selected company's session, with the
        // office flag set.
        if (!await LicencjaPozwalaAsync(sesje[0], biuro: true)) return;
        Praca = new Praca(sesje, biuro: true);
        DialogResult = true;
    }

    private void Demo_Click(object sender, RoutedEventArgs e)
    {
        // Demo data skips connection, licence check and settings, and follows only the chosen line
        // and mode.
        Praca = Demo.DaneDemo.NowaPraca(WybranaLinia, TrybBiura);
        DialogResult = true;
    }

    private void Przewodnik_Click(object sender, RoutedEventArgs e)
    {
        // Opens a guide chooser for the current line; a null result means nothing was chosen.
        var sciezka = WyborOkno.Wybierz(this, WybranaLinia);
        if (sciezka != null) Silnik.Start(sciezka);
    }

    private void Anuluj_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Closing the window cancels whatever operation is running.
    /// </summary>
    private void Okno_Closing(object sender, CancelEventArgs e) => _anulowanie?.Cancel();

    /// <summary>
    /// Cancels the running operation, starts a new token and bumps the generation, so a step that
    /// started earlier sees a stale generation after its await.
    /// </summary>
    private CancellationToken NowaOperacja()
    {
        _anulowanie?.Cancel();
        _anulowanie = new CancellationTokenSource();
        _pokolenie++;
        return _anulowanie.Token;
    }

    /// <summary>
    /// Resets every company and operator control and the office rows to the empty state.
    /// </summary>
    private void WyczyscPodmioty()
    {
        _podmiotyBiura.Clear();
        BiuroLicznik.Text = "Połącz się z serwerem, żeby zobaczyć podmioty.";
        PodmiotCombo.Items.Clear(); PodmiotCombo.IsEnabled = false;
        // Restores the base tooltip, which removes any skipped-database list appended by
        // `PokazPodsumowaniePodmiotow`.
        _dymekPodmiotow ??= PodmiotCombo.ToolTip as string ?? "";
        PodmiotCombo.ToolTip = _dymekPodmiotow;
        // The prompt appears only without a confirmed connection; while relisting on a live
        // connection the text stays blank.
        PodmiotOpis.Text = _polaczonySerwer == null ? "Połącz się z serwerem, żeby zobaczyć podmioty." : "";
        OperatorCombo.Items.Clear(); OperatorCombo.IsEnabled = false;
        HasloOperatoraBox.Clear(); HasloOperatoraBox.IsEnabled = false;
        AktualizujZaloguj();
    }

    private void PokazPodsumowaniePodmiotow(WynikPrzegladu wynik)
    {
        // Example: 3 matching and 2 skipped databases gives "3 z 5 …" plus a hint that the tooltip
        // lists the 2 skipped ones.
        var wszystkie = wynik.Zgodne.Count + wynik.Pominiete.Count;
        PodmiotOpis.Text = $"{wynik.Zgodne.Count} z {wszystkie} baz InsERT na serwerze to podmioty programu {NazwaProgramu}.";
        if (wynik.Pominiete.Count > 0)
        {
            PodmiotOpis.Text += " Najedź na listę, żeby zobaczyć pominięte.";
            // One line per skipped database: its name, the company name when present, then the
            // reason.
            PodmiotCombo.ToolTip = _dymekPodmiotow + "\n\nPominięte bazy:\n" +
                                   string.Join("\n", wynik.Pominiete.Select(p =>
                                       $"• {p.Baza}{(string.IsNullOrWhiteSpace(p.Nazwa) ? "" : " - " + p.Nazwa)}: {p.Uwaga}"));
        }
    }

    private void UstawDostepnoscLoginuSql()
    {
        // SQL login and password fields are active only when Windows authentication is off; labels
        // dim to half opacity otherwise.
        var aktywne = AutentykacjaWindowsCheck.IsChecked != true;
        LoginSqlBox.IsEnabled = aktywne;
        HasloSqlBox.IsEnabled = aktywne;
        LoginEtykieta.Opacity = HasloEtykieta.Opacity = aktywne ? 1.0 : 0.5;
    }

    /// <summary>Panel "Połączenie": zwinięty pokazuje tylko nazwę połączenia, żeby na ekranie został
    /// pierwszy plan - wybór podmiotu i operatora.</summary>
    private void UstawPanelPolaczenia(bool zwiniety)
    {
        // The header text shows the connection description only when the panel is collapsed and a
        // connection is confirmed.
        PolaczeniePanel.Visibility = zwiniety ? Visibility.Collapsed : Visibility.Visible;
        ToggleStrzalka.Text = zwiniety ? "▸" : "▾";
        ToggleTekst.Text = !zwiniety || _polaczonySerwer == null
            ? "Połączenie z serwerem SQL"
            : "Połączenie: " + _polaczonySerwer.Opis;
    }

    /// <summary>
    /// Updates the badge and then reapplies the panel's current collapsed state so the header text
    /// matches the new connection.
    /// </summary>
    private void UstawStanPolaczenia(StanPolaczenia stan)
    {
        (string Tekst, Brush Tlo, Brush Ramka) = stan switch
        {
            StanPolaczenia.Polaczono => ("połączono", Pedzel("Brush.OkTlo"), Pedzel("Brush.Ok")),
            StanPolaczenia.Blad => ("błąd połączenia", Pedzel("Brush.DangerTlo"), Pedzel("Brush.Danger")),
            _ => ("niepołączono", Pedzel("Brush.WarningTlo"), Pedzel("Brush.Warning"))
        };
        StanPolaczeniaTekst.Text = Tekst;
        ZnacznikPolaczenia.Background = Tlo;
        ZnacznikPolaczenia.BorderBrush = Ramka;
        UstawPanelPolaczenia(PolaczeniePanel.Visibility != Visibility.Visible);
    }

    private void UstawStatus(string tekst, Stan stan = Stan.Neutralny)
    {
        StatusText.Text = tekst;
        StatusText.Foreground = stan switch
        {
            Stan.Ok => Pedzel("Brush.Ok"),
            Stan.Ostrzezenie => Pedzel("Brush.Warning"),
            Stan.Blad => Pedzel("Brush.Danger"),
            _ => Pedzel("Brush.Muted")
        };
    }

    /// <summary>
    /// `Hidden` keeps the bar's layout space; its visibility is also read as the "busy" flag by
    /// `DanePolaczenia_Zmiana` and `AktualizujZaloguj`.
    /// </summary>
    private void UstawZajetosc(bool zajety, string? tekst = null)
    {
        PasekZajetosci.Visibility = zajety ? Visibility.Visible : Visibility.Hidden;
        PolaczButton.IsEnabled = SzukajButton.IsEnabled = !zajety;
        // Nie wolno zmieniać programu, gdy wczytują się podmioty tego dotychczasowego.
        RewizorGtRadio.IsEnabled = RewizorNexoRadio.IsEnabled
            = JednaFirmaRadio.IsEnabled = BiuroRadio.IsEnabled = !zajety;
        // Status text changes only when a text is given, so clearing the busy state keeps the last
        // message.
        if (tekst != null) UstawStatus(tekst);
        AktualizujZaloguj();
    }

    private void AktualizujZaloguj()
    {
        // Reachable from handlers that can fire before the window is initialized, when the
        // controls used here may not be ready.
        if (!IsInitialized) return;
        var wolne = PasekZajetosci.Visibility != Visibility.Visible;
        PokazLicencje();
        // Office mode needs idle, a confirmed server and at least one checked row; single mode
        // needs idle plus a selected company and operator.
        ZalogujButton.IsEnabled = TrybBiura
            ? wolne && _polaczonySerwer != null && _podmiotyBiura.Any(p => p.Zaznaczony)
            : wolne && PodmiotCombo.SelectedItem is Podmiot && OperatorCombo.SelectedItem is Operator;
        // In office mode with checked rows the button shows the inflected company count.
        ZalogujButton.Content = TrybBiura && _podmiotyBiura.Any(p => p.Zaznaczony)
            ? "Zaloguj (" + Odmiana.Firmy(_podmiotyBiura.Count(p => p.Zaznaczony)) + ")"
            : "Zaloguj";
    }

    /// <summary>
    /// Sprawdza licencję, zanim operator wejdzie do pracy: podłącza główną sesję do Licencji
    /// i odświeża naklejkę. Gdy licencja nie pozwala, pokazuje powód w pasku stanu i zwraca false.
    /// </summary>
    private async Task<bool> LicencjaPozwalaAsync(Sesja glowna, bool biuro)
    {
        // Marks the window busy so no other action can start while the licence is checked.
        UstawZajetosc(true, "Sprawdzam licencję Atisoft…");
        string? powod;
        try
        {
            // Connects the licence to the main session before checking; a null reason from the
            // check means login is allowed.
            Licencja.Podlacz(glowna);
            powod = await Licencja.SprawdzAsync(this, biuro);
        }
        catch (Exception ex)
        {
            Log.Blad("Licencja: sprawdzenie przy logowaniu nie powiodło się.", ex);
            // A failed check turns the exception message into the refusal reason, so login is
            // blocked.
            powod = ex.Message;
        }
        finally { UstawZajetosc(false); }

        // The reason is shown on the badge as well as in the status line.
        PokazLicencje(powod);
        if (powod == null) return true;

        UstawStatus(powod, Stan.Blad);
        return false;
    }

    /// <summary>Pokazuje w naklejce i opisach programów aktualny stan licencji.</summary>
    private void PokazLicencje(string? powod = null)
    {
        // Without a connected licence a fixed explanatory text is shown; otherwise the summary,
        // plus the reason when one is given.
        LicencjaText.Text = Licencja.Podlaczona
            ? Licencja.Podsumowanie() + (powod == null ? "" : "\n" + powod)
            : "Licencja jest przypisana do firmy (NIP) i sprawdzana przy logowaniu - konto Atisoft" +
              ". Bez licencji dostępne są dane demonstracyjne.";
        LicencjaText.Foreground = Pedzel(powod == null ? "Brush.Muted" : "Brush.Danger");
        BiuroRadio.ToolTip = "Wiele firm naraz - wymaga licencji Biuro rachunkowe.";

        string tekst, tlo;
        bool zwykla;
        // The badge checks in order: not connected, no reports right, no account-linking right,
        // full level; the first match wins.
        if (!Licencja.Podlaczona) { tekst = "KONTO ATISOFT"; tlo = "Brush.Muted"; zwykla = true; }
        else if (!Licencja.Raporty) { tekst = "BRAK LICENCJI"; tlo = "Brush.Danger"; zwykla = true; }
        else if (!Licencja.PodlaczanieKont) { tekst = "RAPORTY"; tlo = "Brush.Warning"; zwykla = true; }
        else { tekst = Licencja.Poziom; tlo = "Brush.Ok"; zwykla = false; }

        LicencjaNaklejkaText.Text = tekst;
        LicencjaNaklejka.Background = Pedzel(tlo);
        LicencjaNaklejka.Style = (Style)FindResource("Naklejka.Prosta");
        LicencjaNaklejkaIkona.Text = zwykla ? "\uE72E" : "\uE73E";

        // Both program descriptions get the same text derived from the same licence flags.
        var poziom = !Licencja.Podlaczona || !Licencja.Raporty ? "licencja z konta Atisoft"
            : Licencja.PodlaczanieKont ? "raporty + nadawanie umiejscowienia"
            : "raporty (licencja bez kroku 2)";
        GtOpis.Text = NexoOpis.Text = poziom;
    }

    private void Licencja_Click(object sender, RoutedEventArgs e)
    {
        // In office mode the licence panel uses the first checked company; in single mode it uses
        // the selected one.
        var podmiot = TrybBiura
            ? _podmiotyBiura.FirstOrDefault(p => p.Zaznaczony)?.Podmiot
            : PodmiotCombo.SelectedItem as Podmiot;
        if (_polaczonySerwer == null || _informacjaSerwera == null || podmiot == null)
        {
            UstawStatus("Połącz się z serwerem i wybierz firmę - licencja jest przypisana do firmy (NIP).",
                Stan.Neutralny);
            return;
        }

        try
        {
            // Uses the same Windows-user pseudo-operator as office login, because the panel needs
            // a session but no operator has been chosen.
            var oper = new Operator("0", Environment.UserName, "konto Windows " + Environment.UserName);
            Licencja.Podlacz(new Sesja(podmiot.Program, _polaczonySerwer, _informacjaSerwera, podmiot, oper)
            {
                WeryfikujCertyfikat = _polaczonoCertyfikatem
            });
            // A false return means the panel could not be shown; the details go to the log.
            if (!Licencja.PokazPanel(this))
                UstawStatus("Panel licencji jest niedostępny - szczegóły w logu programu.", Stan.Blad);
        }
        catch (Exception ex)
        {
            Log.Blad("Licencja: otwarcie panelu.", ex);
            UstawStatus(ex.Message, Stan.Blad);
        }
        // The panel may change the licence, so the badge and login button are refreshed
        // afterwards.
        AktualizujZaloguj();
    }

    /// <summary>
    /// Brushes come from resources; a missing key makes `FindResource` throw.
    /// </summary>
    private Brush Pedzel(string klucz) => (Brush)FindResource(klucz);
}
