/*
 * Builds report parameter inputs from the selected report definition, loads their database pick
 * lists, and runs the report against one company or every company of an office session. The result
 * is shown in a grid over a DataView, where search, status and company filters combine into one
 * RowFilter. Rows can be marked for step 2, and the result can be exported to XLSX. _wynik and
 * _widok hold the shown result. _parametryWyniku keeps the parameters that produced it, which step
 * 2 and the account-connections dialog read later. _wczytanieList numbers each list load so that a
 * stale load stops itself once it resumes.
 */
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using RewizorSerwis.Model;
using RewizorSerwis.Przewodnik;
using RewizorSerwis.Raporty;
using RewizorSerwis.Umiejscowienie;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis;

public partial class MainWindow : Window
{
    private readonly Praca _praca;
    /// <summary>
    /// The main session supplies the program, server name and report catalog even in office mode.
    /// Per-company work goes through _praca.Sesje or _praca.Sesja(baza).
    /// </summary>
    private readonly Sesja _sesja;
    /// <summary>
    /// Maps each parameter name to its input control: a ComboBox, CheckBox or TextBox. The map is
    /// rebuilt on every report change. The office balance-version parameter has no entry, so any
    /// reader must check WersjaZPodmiotow before indexing.
    /// </summary>
    private readonly Dictionary<string, Control> _polaParametrow = new();
    /// <summary>
    /// A new source is created for each run. Przerwij_Click and window closing only signal it;
    /// UruchomAsync turns the cancellation into a status message.
    /// </summary>
    private CancellationTokenSource? _anulowanie;
    /// <summary>
    /// Null when no result is shown. While a result is current, its table's ColumnChanged is hooked
    /// to Zaznaczenie_Zmiana, and it must be unhooked before _wynik is replaced.
    /// </summary>
    private WynikRaportu? _wynik;
    /// <summary>
    /// The result table's DefaultView, bound to the grid. Its RowFilter decides what the grid
    /// shows, the visible-row count, which rows "mark visible" touches, and the view passed to the
    /// exporter.
    /// </summary>
    private DataView? _widok;

    // Wynik każdej firmy biura: policzona albo pominięta z powodem.
    private IReadOnlyList<WynikPodmiotu> _podsumowanie = [];

    // Parametry, z którymi wykonano bieżący wynik.
    private Dictionary<string, object?> _parametryWyniku = new();

    /// <summary>
    /// True only while the list loader assigns items to a combo. Selection changes made during that
    /// time must not start another reload.
    /// </summary>
    private bool _ladowanieList;
    /// <summary>
    /// Request counter for list loads. Each load keeps the number it got and gives up once the
    /// counter has moved on.
    /// </summary>
    private int _wczytanieList;

    public MainWindow(Praca praca)
    {
        InitializeComponent();

        _praca = praca;
        _sesja = praca.Glowna;

        // Office mode shows the company count and lists each company with its balance version in
        // the tooltip. Single mode shows the server, company, database and operator.
        if (praca.Biuro)
        {
            Title = "Rewizor Serwis - biuro (" + Odmiana.Firmy(praca.Sesje.Count) + ")";
            ProgramText.Text = praca.Linia.Nazwa() + " · BIURO" + (_sesja.Demo ? " · DEMO" : "");
            KontekstText.Text = $"Serwer  {_sesja.Serwer.Serwer}     Firm  {praca.Sesje.Count}" +
                $"     Konto Windows  {Environment.UserName}";
            // A blank company name falls back to the database name, and a company without a
            // balance version is listed as "Bilans".
            KontekstText.ToolTip = "Podmioty i wersje bilansu:\n" + string.Join("\n", praca.Sesje.Select(s =>
                $"• {(string.IsNullOrWhiteSpace(s.Podmiot.Nazwa) ? s.Podmiot.Baza : s.Podmiot.Nazwa)} " +
                $"({s.Podmiot.Baza}) - {s.WersjaBilansu?.Nazwa() ?? "Bilans"}"));
        }
        else
        {
            var firma = string.IsNullOrWhiteSpace(_sesja.Podmiot.Nazwa) ? _sesja.Podmiot.Baza : _sesja.Podmiot.Nazwa;
            Title = "Rewizor Serwis - " + firma;
            ProgramText.Text = _sesja.Demo ? _sesja.NazwaProgramu + " · DEMO" : _sesja.NazwaProgramu;
            KontekstText.Text = $"Serwer  {_sesja.Serwer.Serwer}     Podmiot  {firma}     Baza  {_sesja.Podmiot.Baza}     " +
                $"Operator  {_sesja.Operator.Login}";

            KontekstText.ToolTip = $"{_sesja.Serwer.Opis}\n{_sesja.InformacjaSerwera.Wersja}\n" +
                $"{_sesja.Podmiot.Szczegoly}\n" +
                "Tryb bez Sfery: dostęp chroni login SQL, operator trafia do dziennika.";
        }

        // The company filter and the export layout choice only mean something when the result
        // spans several companies.
        PodmiotFiltrCombo.Visibility = UkladEksportuCombo.Visibility = praca.Biuro
            ? Visibility.Visible : Visibility.Collapsed;

        // Only reports for the session's program are listed. Selecting the first one below should
        // lead, through the combo's selection change, to Raport_Zmiana building its fields.
        var raporty = KatalogRaportow.DlaProgramu(_sesja.Program);
        foreach (var raport in raporty)
        {
            RaportCombo.Items.Add(raport);
        }

        if (KatalogRaportow.Bledy.Count > 0)
        {
            // Pominięte definicje nie znikają po cichu.
            KatalogBledy.Text = "Pominięte błędne definicje:\n" + string.Join("\n", KatalogRaportow.Bledy);
            KatalogBledy.Visibility = Visibility.Visible;
        }

        if (raporty.Count > 0)
        {
            RaportCombo.SelectedIndex = 0;
        }
        else
        {
            // With no reports there is nothing to run, so the run button stays disabled for the
            // life of the window.
            RaportOpis.Text = "Brak raportów dla programu " + _sesja.NazwaProgramu + ".";
            UruchomButton.IsEnabled = false;
        }

        // Without step 2, the continue button, the marking counters and the tab 2 radio are hidden
        // or disabled. The same licence text goes on both the tab radio and the licence strip, so
        // the reason is visible.
        if (!OperacjeWlaczone)
        {
            DalejButton.Visibility = Visibility.Collapsed;
            ZaznaczonychKafelek.Visibility = PasekZaznaczania.Visibility = Visibility.Collapsed;
            PustyStanOpis.Text = "Wynik pojawi się tutaj. Można go przeszukać i zapisać do XLSX.";
            ZakladkaOperacjeRadio.IsEnabled = false;
            var opisLicencji = "Krok 2 (nadawanie umiejscowienia kontom) nie jest objęty licencją. " +
                Licencja.Podsumowanie() +
                ". Krok 2 obejmują poziomy Pełna i Biuro rachunkowe - panel licencji w oknie logowania („Konto i licencja…”).";
            ZakladkaOperacjeRadio.ToolTip = LicencjaPasek.ToolTip = opisLicencji;
            LicencjaPasek.Visibility = Visibility.Visible;
        }

        // The licence badge is shown only for a real, licensed session. It uses the OK brush when
        // account connection is licensed and the warning brush otherwise.
        if (!_sesja.Demo && Licencja.Raporty)
        {
            var podlaczanie = Licencja.PodlaczanieKont;
            LicencjaNaklejkaText.Text = "LICENCJA: " + Licencja.Poziom;
            LicencjaNaklejkaIkona.Text = podlaczanie ? "\uE73E" : "\uE72E";
            LicencjaNaklejka.Background = (Brush)FindResource(podlaczanie ? "Brush.Ok" : "Brush.Warning");
            LicencjaNaklejka.ToolTip = Licencja.Podsumowanie();
            LicencjaNaklejka.Visibility = Visibility.Visible;
        }

        // Po zmianie definicji w zakładce 2 raport liczy się od nowa.
        ZakladkaOperacje.ZmienionoDefinicje += async (_, komunikat) =>
        {
            // Tab 1 is selected first because the status line lives there. The message is written
            // after the run, since UruchomAsync sets its own status while it runs.
            ZakladkaRaportRadio.IsChecked = true;
            await UruchomAsync();
            UstawStatus(komunikat + " Raport odświeżony.", blad: false);
        };
        Okna.DopasujDoEkranu(this);

        Loaded += (_, _) => Okna.NaWierzch(this);
    }

    // Zakładka 2 jest dostępna w demonstracji albo z licencją na podłączanie kont.
    private bool OperacjeWlaczone
    {
        get { return _sesja.Demo || Licencja.PodlaczanieKont; }
    }

    // W biurze wersję bilansu bierze się z ustawień każdej firmy, nie z pola parametru.
    private bool WersjaZPodmiotow(ParametrRaportu p)
    {
        return _praca.Biuro && p.Nazwa == "WersjaBilansu" && _sesja.Program.PrzyFirmie();
    }

    internal Praca Praca
    {
        get { return _praca; }
    }

    public bool PowrotDoLogowania { get; private set; }

    private DefinicjaRaportu? WybranyRaport
    {
        get { return RaportCombo.SelectedItem as DefinicjaRaportu; }
    }

    /// <summary>
    /// Rebuilds the parameter panel for the newly selected report. Old controls and map entries are
    /// dropped first, each parameter then gets a control by type, the previous result is cleared,
    /// and list loading starts without being awaited.
    /// </summary>
    private void Raport_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        ParametryPanel.Children.Clear();
        _polaParametrow.Clear();
        UstawStatus("");

        var raport = WybranyRaport;
        if (raport == null)
        {
            return;
        }

        RaportOpis.Text = raport.Opis;

        if (raport.Parametry.Count == 0)
        {
            ParametryPanel.Children.Add(new TextBlock { Text = "Raport nie ma parametrów.",
                Style = (Style)FindResource("Text.Caption") });
        }

        foreach (var p in raport.Parametry)
        {
            // The office balance version gets only a label and an explanation, with no control.
            // OdczytajParametry fills its value without looking in _polaParametrow.
            if (WersjaZPodmiotow(p)) { ParametryPanel.Children.Add(new TextBlock { Text = p.Etykieta, Style = (Style)FindResource("Text.Label") }); ParametryPanel.Children.Add(new TextBlock { Text = "Według ustawień każdej firmy (wybrane przy logowaniu - najedź na pasek u góry, żeby zobaczyć).", Style = (Style)FindResource("Text.Caption"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) }); continue; }

            if (p.Typ == TypParametru.Lista)
            {
                ParametryPanel.Children.Add(new TextBlock { Text = p.Etykieta, Style = (Style)FindResource("Text.Label") });

                // The combo starts disabled. WczytajListyAsync enables it only when the database
                // returns more than one item.
                var combo = new ComboBox
                {
                    Style = (Style)FindResource("ComboBox.Minimal"),
                    Height = (double)FindResource("Wysokosc.Pola"),
                    Margin = new Thickness(0, 0, 0, 10),
                    IsEnabled = false
                };

                var nazwa = p.Nazwa;

                // Lista zależna od innych parametrów przeładowuje się, gdy ktoś je zmieni.
                if (raport.Parametry.Any(x => x.Zaleznosci(raport.Parametry).Contains(nazwa)))
                {
                    combo.SelectionChanged += (_, _) =>
                    {
                        // Selection changes made by the loader itself are ignored. So are changes
                        // from combos of a report that is no longer selected. The reload is
                        // fire-and-forget.
                        if (!_ladowanieList && ReferenceEquals(WybranyRaport, raport))
                        {
                            _ = WczytajListyAsync(raport, nazwa);
                        }
                    };
                }

                _polaParametrow[p.Nazwa] = combo;
                ParametryPanel.Children.Add(combo);
            }
            else if (p.Typ == TypParametru.TakNie)
            {
                // The checkbox starts checked only for an initial value of exactly "1" or "tak".
                var pole = new CheckBox
                {
                    Content = p.Etykieta,
                    IsChecked = p.WartoscPoczatkowa() is "1" or "tak",
                    Style = (Style)FindResource("CheckBox.Minimal"),
                    Margin = new Thickness(0, 4, 0, 10)
                };
                _polaParametrow[p.Nazwa] = pole;
                ParametryPanel.Children.Add(pole);
            }
            else
            {
                // Date fields are plain text boxes with a format hint in the label. The text is
                // converted later by Przetworz when the report runs.
                ParametryPanel.Children.Add(new TextBlock
                {
                    Text = p.Typ == TypParametru.Data ? p.Etykieta + " (dd.mm.rrrr)" : p.Etykieta,
                    Style = (Style)FindResource("Text.Label")
                });

                var pole = new TextBox { Text = p.WartoscPoczatkowa() };
                pole.Style = (Style)FindResource("TextBox.Minimal");
                pole.Height = (double)FindResource("Wysokosc.Pola");
                pole.Margin = new Thickness(0, 0, 0, 10);
                _polaParametrow[p.Nazwa] = pole;
                ParametryPanel.Children.Add(pole);
            }
        }

        // The old result no longer matches the new report's columns or parameters, so it is
        // cleared before the lists load.
        WyczyscWynik("Wybierz parametry i kliknij „Uruchom raport”");
        _ = WczytajListyAsync(raport);
    }

    // Listy wyboru z bazy, zależne od wybranych już parametrów. Przestarzałe wczytania są porzucane
    // przez numer żądania.
    private async Task WczytajListyAsync(DefinicjaRaportu raport, string? zmieniona = null)
    {
        // The office balance version is excluded because it has no combo to fill.
        var listy = raport.Parametry
            .Where(p => p.Typ == TypParametru.Lista && !WersjaZPodmiotow(p))
            .ToList();
        if (listy.Count == 0)
        {
            // A new request number drops a load still running for the previous report, and the run
            // button that load disabled is enabled again.
            ++_wczytanieList;
            UruchomButton.IsEnabled = true;
            return;
        }

        // From here on this load is the current one. Any earlier load still awaiting will find a
        // different number and return.
        var numer = ++_wczytanieList;
        // Collects the changed parameter and every list reloaded after it, so the reload cascades.
        // If A changes and B depends on A, B reloads and joins the set. C, which depends on B,
        // then reloads too, but only if C comes after B in the parameter order.
        var zmienione = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (zmieniona != null)
        {
            zmienione.Add(zmieniona);
        }

        // Running stays blocked until every list has a selection. After an empty list or a failure
        // the button is left disabled.
        UruchomButton.IsEnabled = false;
        UstawStatus(_praca.Biuro
            ? "Wczytuję listy wyboru z " + _praca.Sesje.Count + " firm…"
            : "Wczytuję listy wyboru z bazy…");

        try
        {
            foreach (var p in listy)
            {
                // Przeładowuje się tylko to, co zależy od zmienionego parametru.
                if (zmieniona != null &&
                    !p.Zaleznosci(raport.Parametry).Any(zmienione.Contains))
                {
                    continue;
                }

                zmienione.Add(p.Nazwa);

                // Current selections of the other combos are passed to the list query so dependent
                // lists are filtered. Text and checkbox fields are not included, and neither are
                // combos with nothing selected.
                var wybrane = _polaParametrow
                    .Where(x => x.Key != p.Nazwa && x.Value is ComboBox c && c.SelectedItem is PozycjaListy)
                    .ToDictionary(x => x.Key, x => (object?)((PozycjaListy)((ComboBox)x.Value).SelectedItem).Wartosc);

                // No cancellation token is used. Stale results are discarded by the checks below
                // instead.
                IReadOnlyList<PozycjaListy> pozycje = _praca.Biuro
                    ? await WykonawcaBiura.ListaAsync(p, _praca, CancellationToken.None, wybrane)
                    : await WykonawcaRaportu.ListaAsync(p, _sesja, CancellationToken.None, wybrane);
                // After the await, the result is dropped if a newer load started, another report
                // was selected, or the field no longer exists as a combo.
                if (numer != _wczytanieList || !ReferenceEquals(WybranyRaport, raport) ||
                    _polaParametrow.GetValueOrDefault(p.Nazwa) is not ComboBox pole)
                {
                    return;
                }

                // The flag is reset in finally, so a failing assignment cannot leave selection
                // hooks permanently muted.
                _ladowanieList = true;
                try
                {
                    pole.ItemsSource = pozycje;
                    // The first item is selected automatically. A single item leaves the combo
                    // disabled as a fixed choice, and zero items leave no selection.
                    pole.SelectedIndex = pozycje.Count > 0 ? 0 : -1;
                    pole.IsEnabled = pozycje.Count > 1;
                }
                finally
                {
                    _ladowanieList = false;
                }

                // An empty list stops the load. The remaining lists are not filled and the run
                // button stays disabled.
                if (pozycje.Count == 0)
                {
                    UstawStatus("„" + p.Etykieta + "”: w bazie nie ma żadnej pozycji do wyboru.", blad: true);
                    return;
                }
            }

            UstawStatus("");
            UruchomButton.IsEnabled = true;
        }
        catch (Exception wyjatek)
        {
            // Failures of a superseded load are neither logged nor shown, because a newer load
            // owns the status line.
            if (numer != _wczytanieList)
            {
                return;
            }

            Log.Blad("Nie udało się wczytać list wyboru raportu „" + raport.Nazwa + "”.", wyjatek);
            UstawStatus("Nie udało się wczytać list wyboru: " + Komunikaty.Opisz(wyjatek), blad: true);
        }
    }

    /// <summary>
    /// Turns the current field values into the parameter dictionary that is passed to the executors
    /// and later saved as _parametryWyniku. A FormatException raised here, including the date-range
    /// check, is what UruchomAsync shows as a status message.
    /// </summary>
    private Dictionary<string, object?> OdczytajParametry(DefinicjaRaportu raport)
    {
        var slownik = new Dictionary<string, object?>();

        foreach (var p in raport.Parametry)
        {
            // Parametr wersji bilansu w biurze dostaje wartość wersji standardowej.
            if (WersjaZPodmiotow(p))
            {
                // The key stays present with the standard version's value. WersjaDla looks for
                // "WersjaBilansu" in the saved parameters and then uses each company's own setting
                // instead.
                slownik[p.Nazwa] = WersjaBilansu.Standardowy.WartoscParametru(_sesja.Program);
                continue;
            }

            var pole = _polaParametrow[p.Nazwa];
            // A checkbox yields a bool. A combo passes its selected item's value to Przetworz, or
            // "" when nothing is selected. Any other control is treated as a TextBox, and its text
            // goes to Przetworz.
            slownik[p.Nazwa] = pole switch
            {
                CheckBox cb => cb.IsChecked ?? false,
                ComboBox combo => p.Przetworz((combo.SelectedItem as PozycjaListy)?.Wartosc ?? ""),
                _ => p.Przetworz(((TextBox)pole).Text)
            };
        }

        // Para DataOd/DataDo musi wyznaczać niepusty zakres.
        foreach (var (nazwaOd, nazwaDo) in new[] { ("DataOd", "DataDo") })
        {
            // The check applies only when both values parsed to DateTime. Equal dates pass, while
            // DataOd 31.12.2024 with DataDo 01.01.2024 throws.
            if (slownik.TryGetValue(nazwaOd, out var wOd) && slownik.TryGetValue(nazwaDo, out var wDo) &&
                wOd is DateTime dOd && wDo is DateTime dDo && dOd > dDo)
            {
                throw new FormatException("Data „od” jest późniejsza niż data „do”.");
            }
        }

        return slownik;
    }

    private async void Uruchom_Click(object sender, RoutedEventArgs e)
    {
        await UruchomAsync();
    }

    // Liczy wybrany raport - w jednej firmie albo we wszystkich firmach biura - i pokazuje wynik.
    private async Task UruchomAsync()
    {
        var raport = WybranyRaport;
        if (raport == null)
        {
            return;
        }

        Dictionary<string, object?> parametry;
        try
        {
            parametry = OdczytajParametry(raport);
        }
        catch (FormatException wyjatek)
        {
            UstawStatus(wyjatek.Message, blad: true);
            return;
        }

        // Each run gets its own source. Przerwij and window closing cancel whichever source is
        // current.
        _anulowanie = new CancellationTokenSource();
        var token = _anulowanie.Token;
        // Progress<T> posts to the dispatcher, so a message may arrive after the run has ended.
        var skonczone = false;
        // While busy, Stop replaces Run, and the report choice and parameters are locked so they
        // cannot change during the run.
        UstawZajetosc(true);
        UstawStatus("Liczę raport „" + raport.Nazwa + "”…");
        try
        {
            WynikRaportu wynik;
            if (_praca.Biuro)
            {
                (wynik, _podsumowanie) = await WykonawcaBiura.WykonajAsync(raport, _praca, parametry,
                    new Progress<string>(tekst => { if (!skonczone) UstawStatus(tekst); }), token);
            }
            else
            {
                wynik = await WykonawcaRaportu.WykonajAsync(raport, _sesja, parametry, token);
            }

            // Step 2 reads the year, balance version and statement of the shown result from here.
            _parametryWyniku = parametry;
            // The result must be in place before the office summary fills the company filter,
            // because filtering reads _wynik and _widok. If the run fails or is cancelled, the
            // previous result and _parametryWyniku stay as they were.
            PokazWynik(wynik);
            if (_praca.Biuro)
            {
                PokazPodsumowanieBiura(wynik.Obciety);
            }
            else
            {
                UstawStatus("");
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // A cancelled query may surface as a SqlException rather than a cancellation.
            UstawStatus("Przerwano - wynik nie został policzony.", blad: true);
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Raport „" + raport.Nazwa + "” nie powiódł się.", wyjatek);
            UstawStatus(Komunikaty.Opisz(wyjatek), blad: true);
        }
        finally
        {
            skonczone = true;
            UstawZajetosc(false);
        }
    }

    /// <summary>
    /// Writes the office summary to the status line and rebuilds the company filter. For example, 5
    /// companies with 1 skipped gives "… policzonych 4, pominiętych 1 (name: reason)." At most
    /// three reasons appear inline, followed by "; …" when there are more. The text is coloured as
    /// an error when anything was skipped or truncated.
    /// </summary>
    private void PokazPodsumowanieBiura(bool obciety)
    {
        var pominiete = _podsumowanie.Where(p => p.Pominiety != null).ToList();
        var tekst = $"{Odmiana.Firmy(_podsumowanie.Count)}: policzonych {_podsumowanie.Count - pominiete.Count}" +
            (pominiete.Count > 0
                ? $", pominiętych {pominiete.Count} ({string.Join("; ", pominiete.Take(3).Select(p => p.Nazwa + ": " + p.Pominiety))}{(pominiete.Count > 3 ? "; …" : "")})"
                : "") +
            (obciety ? $". Wynik części firm ucięty do {100000:N0} wierszy." : ".");

        UstawStatus(tekst, blad: pominiete.Count > 0 || obciety);

        // The tooltip holds the full list: each skipped company with its reason, and each counted
        // company with its row count and status counts.
        StatusText.ToolTip = string.Join("\n", _podsumowanie.Select(p => p.Pominiety != null
            ? $"• {p.Nazwa}: POMINIĘTA - {p.Pominiety}"
            : $"• {p.Nazwa}: {p.Wierszy} kont" +
              (p.Statusy.Count > 0 ? " (" + string.Join(", ", p.Statusy.Select(s => $"{s.Key} {s.Value}")) + ")" : "")));

        // Filtr podmiotu obejmuje tylko firmy, z których jest wynik.
        var poprzedni = (PodmiotFiltrCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        PodmiotFiltrCombo.Items.Clear();
        // A null Tag means no company condition in ZastosujFiltr.
        PodmiotFiltrCombo.Items.Add(new ComboBoxItem { Content = "Wszystkie podmioty", Tag = null });
        foreach (var p in _podsumowanie.Where(p => p.Pominiety == null))
        {
            PodmiotFiltrCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{p.Nazwa} ({p.Wierszy})",
                Tag = p.Sesja.Podmiot.Baza
            });
        }

        PodmiotFiltrCombo.SelectedItem = PodmiotFiltrCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == poprzedni) ?? PodmiotFiltrCombo.Items[0];
    }

    private void PodmiotFiltr_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        ZastosujFiltr();
    }

    private void Przerwij_Click(object sender, RoutedEventArgs e)
    {
        _anulowanie?.Cancel();
    }

    private void UstawZajetosc(bool zajety)
    {
        // The busy bar is Hidden rather than Collapsed, so it keeps its layout space. Only the two
        // buttons swap places.
        PasekZajetosci.Visibility = zajety ? Visibility.Visible : Visibility.Hidden;
        UruchomButton.Visibility = zajety ? Visibility.Collapsed : Visibility.Visible;
        PrzerwijButton.Visibility = zajety ? Visibility.Visible : Visibility.Collapsed;
        RaportCombo.IsEnabled = ParametryPanel.IsEnabled = !zajety;
    }

    private void UstawStatus(string tekst, bool blad = false)
    {
        StatusText.Text = tekst;
        StatusText.Foreground = (Brush)FindResource(blad ? "Brush.Danger" : "Brush.Muted");
    }

    /// <summary>
    /// Binds a new result to the grid. The previous table is unhooked first, so marking rows in it
    /// no longer updates the counters. The new table is then hooked, the columns are rebuilt, the
    /// search is reset, the filters are reapplied, and the labels and buttons are refreshed.
    /// </summary>
    private void PokazWynik(WynikRaportu wynik)
    {
        if (_wynik != null)
        {
            _wynik.Tabela.ColumnChanged -= Zaznaczenie_Zmiana;
        }

        _wynik = wynik;
        _widok = wynik.Tabela.DefaultView;
        wynik.Tabela.ColumnChanged += Zaznaczenie_Zmiana;

        WynikGrid.Columns.Clear();
        // Zaznaczanie tylko gdy raport ma klucz wiersza: raport bez klucza zostaje wyłącznie
        // do wglądu i eksportu.
        var zaznaczanie = wynik.Klucz != null && OperacjeWlaczone;
        if (zaznaczanie)
        {
            WynikGrid.Columns.Add(KolumnaZaznaczenia());
        }
        foreach (var k in wynik.Kolumny)
        {
            WynikGrid.Columns.Add(KolumnaDanych(wynik.Tabela, k));
        }
        // Clearing the search may raise its text-changed handler before the new view is bound.
        // ZastosujFiltr runs again explicitly below once ItemsSource is set.
        SzukajBox.Text = "";
        StatusFiltrCombo.Visibility = wynik.Kolumny.Any(k => k.Naglowek == "Status")
            ? Visibility.Visible : Visibility.Collapsed;
        WynikGrid.ItemsSource = _widok;
        ZastosujFiltr();

        PustyStan.Visibility = wynik.Tabela.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PustyStanTytul.Text = "Raport nie zwrócił żadnych wierszy";
        PustyStanOpis.Text = "Zmień parametry i uruchom ponownie.";
        SzukajBox.IsEnabled = EksportButton.IsEnabled = wynik.Tabela.Rows.Count > 0;
        ZaznaczWidoczneButton.IsEnabled = OdznaczButton.IsEnabled = zaznaczanie && wynik.Tabela.Rows.Count > 0;
        PodlaczeniaButton.IsEnabled = zaznaczanie && OperacjeWlaczone;
        // Three cases are possible: the key is shown when marking is available, a licence note
        // appears when a key exists but step 2 is unavailable outside demo, and otherwise the
        // result is view-only.
        KluczText.Text = zaznaczanie
            ? "Wiersz rozpoznawany po: " + wynik.Klucz!.Naglowek
            : wynik.Klucz != null && !_sesja.Demo
                ? "Licencja na raport: wynik do wglądu i eksportu; krok 2 (umiejscowienie) nieobjęty licencją."
                : "Raport tylko do wglądu i eksportu.";
        // Durations under 10 s show one decimal place, so 3.46 s becomes "3.5 s" and 12.3 s
        // becomes "12 s".
        CzasText.Text = wynik.Trwanie.TotalSeconds < 10
            ? $"{wynik.Trwanie.TotalSeconds:0.0} s" : $"{wynik.Trwanie.TotalSeconds:0} s";
        StopkaText.Text = $"Wynik z {wynik.Wykonano:HH:mm:ss} · „{wynik.Raport.Nazwa}” · zmiany w bazie wymagają ponownego uruchomienia" +
                          (wynik.Obciety ? $" · UCIĘTY do {100000:N0} wierszy" : "");

        OdswiezLiczniki();
    }

    /// <summary>
    /// Returns the window to its empty state. The table handler is unhooked and the view dropped,
    /// the grid is unbound, every result action is disabled, and the counters show "-".
    /// </summary>
    private void WyczyscWynik(string tytul)
    {
        if (_wynik != null)
        {
            _wynik.Tabela.ColumnChanged -= Zaznaczenie_Zmiana;
        }

        _wynik = null;
        _widok = null;
        WynikGrid.ItemsSource = null;
        WynikGrid.Columns.Clear();

        PustyStan.Visibility = Visibility.Visible;
        PustyStanTytul.Text = tytul;
        PustyStanOpis.Text = OperacjeWlaczone
            ? "Wynik pojawi się tutaj. Zaznaczone wiersze przejdą do zakładki 2."
            : "Wynik pojawi się tutaj. Można go przeszukać i zapisać do XLSX.";
        SzukajBox.IsEnabled =
            ZaznaczWidoczneButton.IsEnabled = OdznaczButton.IsEnabled = EksportButton.IsEnabled = false;
        PodlaczeniaButton.IsEnabled = false;
        KluczText.Text = "";
        CzasText.Text = "-";
        StopkaText.Text = "Brak wyniku.";
        OdswiezLiczniki();
    }

    // Kolumna zaznaczenia ze stylem CheckBox.Minimal zamiast zwykłego DataGridCheckBoxColumn.
    private DataGridTemplateColumn KolumnaZaznaczenia()
    {
        var szablon = new FrameworkElementFactory(typeof(CheckBox));
        szablon.SetValue(FrameworkElement.StyleProperty, FindResource("CheckBox.Minimal"));
        szablon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        // The "[name]" path indexes the DataRowView. TwoWay with PropertyChanged writes each click
        // straight into the DataRow, which raises ColumnChanged and refreshes the counters at
        // once.
        szablon.SetBinding(ToggleButton.IsCheckedProperty, new Binding("[" + WynikRaportu.KolumnaZaznaczenia + "]")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        return new DataGridTemplateColumn
        {
            Header = "✓",
            Width = 44,
            CanUserResize = false,
            SortMemberPath = WynikRaportu.KolumnaZaznaczenia,
            CellTemplate = new DataTemplate { VisualTree = szablon }
        };
    }

    /// <summary>
    /// Builds a read-only column bound by column name, with a width cap and type-specific
    /// formatting.
    /// </summary>
    private static DataGridTextColumn KolumnaDanych(DataTable tabela, KolumnaWyniku k)
    {
        var wiazanie = new Binding("[" + k.Nazwa + "]");
        var wynik = new DataGridTextColumn
        {
            Header = k.Naglowek,
            Binding = wiazanie,
            IsReadOnly = true,
            SortMemberPath = k.Nazwa,
            MaxWidth = 420 // długie wartości nie rozciągają kolumny
        };

        if (k.Typ == typeof(DateTime))
        {
            // The time of day is shown only if some row has one other than midnight. The table is
            // scanned once, when the column is built.
            var maCzas = tabela.Rows.Cast<DataRow>().Any(r => r[k.Nazwa] is DateTime d && d.TimeOfDay != TimeSpan.Zero);
            wiazanie.StringFormat = maCzas ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy";
        }
        else if (k.Typ == typeof(decimal) || k.Typ == typeof(double) || k.Typ == typeof(float))
        {
            // Fractional numbers use two decimals in Polish format and are right-aligned, so
            // 1234.5 shows as "1 234,50".
            wiazanie.StringFormat = "N2";
            wiazanie.ConverterCulture = new System.Globalization.CultureInfo("pl-PL");
            wynik.ElementStyle = new Style(typeof(TextBlock));
            wynik.ElementStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
        }

        return wynik;
    }

    /// <summary>
    /// Only changes to the marking column affect the counters. Other column edits are ignored.
    /// </summary>
    private void Zaznaczenie_Zmiana(object sender, DataColumnChangeEventArgs e)
    {
        if (e.Column?.ColumnName == WynikRaportu.KolumnaZaznaczenia)
        {
            OdswiezLiczniki();
        }
    }

    /// <summary>
    /// Refreshes the row and mark counters and the continue button. While a filter hides rows, the
    /// row text reads "120 z 1 500"; otherwise it shows the total. Step 2 becomes available only
    /// with at least one marked row, a row key and step 2 enabled. Odmiana.Licz receives three word
    /// forms for the count.
    /// </summary>
    private void OdswiezLiczniki()
    {
        var zaznaczonych = _wynik?.Zaznaczonych ?? 0;
        WierszyText.Text = _wynik == null ? "-"
            : _widok != null && _widok.Count != _wynik.Tabela.Rows.Count
                ? $"{_widok.Count:N0} z {_wynik.Tabela.Rows.Count:N0}"
                : $"{_wynik.Tabela.Rows.Count:N0}";
        ZaznaczonychText.Text = _wynik == null ? "-" : $"{zaznaczonych:N0}";

        var gotowe = zaznaczonych > 0 && _wynik?.Klucz != null && OperacjeWlaczone;
        ZakladkaOperacjeRadio.IsEnabled = DalejButton.IsEnabled = gotowe;
        DalejButton.Content = gotowe
            ? "Dalej: umiejscowienie " + Odmiana.Licz(zaznaczonych, "zaznaczonego konta", "zaznaczonych kont", "zaznaczonych kont") + " →"
            : "Dalej: umiejscowienie zaznaczonych kont →";
        DalejButton.Style = (Style)FindResource(gotowe ? "Button.Primary" : "Button.Secondary");
        ZaznaczonychZnacznik.Visibility = gotowe ? Visibility.Visible : Visibility.Collapsed;
        ZaznaczonychZnacznikText.Text = Odmiana.Licz(zaznaczonych, "zaznaczone", "zaznaczone", "zaznaczonych");
    }

    private void Szukaj_Zmiana(object sender, TextChangedEventArgs e)
    {
        SzukajPodpowiedz.Visibility = SzukajBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ZastosujFiltr();
    }

    private void StatusFiltr_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        ZastosujFiltr();
    }

    /// <summary>
    /// Combines up to three conditions with AND: the search text, a status prefix, and, in office
    /// mode, the company database. An empty list clears the filter. The counters refresh afterwards
    /// because the visible count may have changed.
    /// </summary>
    private void ZastosujFiltr()
    {
        if (_wynik == null || _widok == null)
        {
            return;
        }

        var warunki = new List<string>();

        var szukaj = FiltrWierszy(_wynik, SzukajBox.Text.Trim());
        if (szukaj.Length > 0)
        {
            warunki.Add("(" + szukaj + ")");
        }

        var kolStatus = _wynik.Kolumny.FirstOrDefault(k => k.Naglowek == "Status")?.Nazwa;
        // Index 0 means no status condition. A chosen "OK" becomes "[col] LIKE 'OK*'", a prefix
        // match with apostrophes doubled.
        if (kolStatus != null && StatusFiltrCombo.SelectedIndex > 0 &&
            StatusFiltrCombo.SelectedItem is ComboBoxItem { Content: string wybrany })
        {
            warunki.Add($"[{kolStatus}] LIKE '{wybrany.Replace("'", "''")}*'");
        }

        if (_praca.Biuro)
        {
            // Filtr po bazie z Tag pozycji, nie po tekście z liczbą wierszy w Content.
            string? baza = (PodmiotFiltrCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (baza != null && _wynik.Tabela.Columns.Contains(WykonawcaBiura.KolumnaBazy))
            {
                warunki.Add($"[p_baza] = '{baza.Replace("'", "''")}'");
            }
        }

        _widok.RowFilter = string.Join(" AND ", warunki);
        OdswiezLiczniki();
    }

    // Wiersz przechodzi, gdy któraś kolumna zawiera szukany tekst.
    private static string FiltrWierszy(WynikRaportu wynik, string tekst)
    {
        if (tekst.Length == 0)
        {
            return "";
        }

        // Znaki specjalne LIKE ([, ], %, *) idą w nawiasach, apostrof podwojony.
        var wzorzec = new System.Text.StringBuilder();
        foreach (var znak in tekst)
        {
            if (znak is '%' or '*' or '[' or ']')
            {
                wzorzec.Append('[').Append(znak).Append(']');
            }
            else if (znak == '\'')
            {
                wzorzec.Append("''");
            }
            else
            {
                wzorzec.Append(znak);
            }
        }

        // Kolumny nietekstowe porównywane po zamianie na tekst.
        var warunki = wynik.Kolumny.Select(k => k.Typ == typeof(string)
            ? $"[{k.Nazwa}] LIKE '%{wzorzec}%'"
            : $"CONVERT([{k.Nazwa}], 'System.String') LIKE '%{wzorzec}%'");

        return string.Join(" OR ", warunki);
    }

    private void ZaznaczWidoczne_Click(object sender, RoutedEventArgs e)
    {
        Zaznacz(tylkoWidoczne: true, wartosc: true);
    }

    private void Odznacz_Click(object sender, RoutedEventArgs e)
    {
        Zaznacz(tylkoWidoczne: false, wartosc: false);
    }

    /// <summary>
    /// Marks or unmarks rows in bulk. The handler is detached during the loop so the counters
    /// refresh once at the end rather than once per row, and it is reattached in finally even if a
    /// write fails. The rows are copied into a list first, so the loop does not enumerate the live
    /// view while rows change. "Mark visible" touches only filtered rows, while "unmark" clears
    /// every row, hidden ones included.
    /// </summary>
    private void Zaznacz(bool tylkoWidoczne, bool wartosc)
    {
        if (_wynik == null || _widok == null)
        {
            return;
        }

        _wynik.Tabela.ColumnChanged -= Zaznaczenie_Zmiana;
        try
        {
            IEnumerable<DataRow> wiersze = tylkoWidoczne
                ? _widok.Cast<DataRowView>().Select(v => v.Row).ToList()
                : _wynik.Tabela.Rows.Cast<DataRow>().ToList();

            foreach (var r in wiersze)
            {
                r[WynikRaportu.KolumnaZaznaczenia] = wartosc;
            }
        }
        finally
        {
            _wynik.Tabela.ColumnChanged += Zaznaczenie_Zmiana;
        }

        OdswiezLiczniki();
    }

    private void Eksport_Click(object sender, RoutedEventArgs e)
    {
        if (_wynik == null || _widok == null)
        {
            return;
        }

        // The suggested file name combines the report, the company or office size, and the run
        // time. It goes through BezpiecznaNazwa, since report names may contain characters that
        // Windows does not allow in file names.
        var plik = new SaveFileDialog
        {
            Title = "Zapisz wynik raportu",
            Filter = "Skoroszyt Excel (*.xlsx)|*.xlsx",
            FileName = BezpiecznaNazwa(_wynik.Raport.Nazwa + " - " +
                (_praca.Biuro ? "biuro " + Odmiana.Firmy(_praca.Sesje.Count) : _sesja.Podmiot.Baza) + " - " +
                _wynik.Wykonano.ToString("yyyy-MM-dd HHmm")) + ".xlsx"
        };
        if (plik.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // Office export adds the per-company summary, and the layout combo's second entry
            // selects the alternative layout. Both exporters receive the current view together
            // with the result.
            if (_praca.Biuro)
            {
                EksportXlsx.ZapiszBiuro(_wynik, _widok, plik.FileName,
                    $"{_praca.Linia.Nazwa()}, biuro: {Odmiana.Firmy(_praca.Sesje.Count)}, serwer {_sesja.Serwer.Serwer}",
                    UkladEksportuCombo.SelectedIndex == 1, _podsumowanie);
            }
            else
            {
                EksportXlsx.Zapisz(_wynik, _widok, plik.FileName,
                    _sesja.NazwaProgramu + ", baza " + _sesja.Podmiot.Baza);
            }

            Log.Info($"Eksport raportu „{_wynik.Raport.Nazwa}” ({_widok.Count} wierszy) do {plik.FileName}.");
            UstawStatus("Zapisano: " + Path.GetFileName(plik.FileName));
            Okna.PokazPlik(plik.FileName);
        }
        catch (IOException wyjatek)
        {
            UstawStatus("Nie udało się zapisać pliku - jeśli jest otwarty w Excelu, zamknij go i spróbuj ponownie. " + wyjatek.Message, blad: true);
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Eksport XLSX nie powiódł się.", wyjatek);
            UstawStatus("Nie udało się zapisać pliku: " + wyjatek.Message, blad: true);
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with a space, so "A/B" becomes "A B".
    /// </summary>
    private static string BezpiecznaNazwa(string nazwa)
    {
        return new string(nazwa.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray());
    }
    /// <summary>
    /// Switches between the report tab and the step 2 tab. The IsInitialized check skips radio
    /// events raised while the XAML is still loading, before the tab elements exist.
    /// </summary>
    private async void Zakladka_Zmiana(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }

        var operacje = ZakladkaOperacjeRadio.IsChecked == true;

        ZakladkaRaport.Visibility = operacje ? Visibility.Collapsed : Visibility.Visible;
        ZakladkaOperacje.Visibility = operacje ? Visibility.Visible : Visibility.Collapsed;
        // The continue button appears only on the report tab, and only when step 2 is enabled.
        DalejButton.Visibility = !operacje && OperacjeWlaczone ? Visibility.Visible : Visibility.Collapsed;

        // Wczytanie na wejście: świeżo zaznaczone wiersze to pierwsze, co użytkownik chce uzgodnić.
        if (operacje && _wynik != null)
        {
            // The marked rows are reloaded each time the tab is entered, so changes made in tab 1
            // are picked up. A result without the required columns is reported, not lost.
            try
            {
                await ZaladujUmiejscowienieAsync(_wynik);
            }
            catch (Exception wyjatek)
            {
                Log.Blad("Nie udało się wczytać zaznaczonych wierszy do kroku 2.", wyjatek);
                // Shown in tab 2, because the main status line sits in the hidden tab 1.
                ZakladkaOperacje.UstawStatus(Komunikaty.Opisz(wyjatek), true);
            }
        }
    }

    // Umiejscowienie zaznaczonych wierszy wyniku.
    private async Task ZaladujUmiejscowienieAsync(WynikRaportu wynik)
    {
        string ZnajdzKolumne(string naglowek)
        {
            return wynik.Kolumny.FirstOrDefault(k => k.Naglowek == naglowek)?.Nazwa
                   ?? throw new InvalidOperationException("Raport nie ma kolumny „" + naglowek + "”.");
        }

        var konto = ZnajdzKolumne("Konto");
        var nazwa = ZnajdzKolumne("Nazwa konta");
        var syntetyka = ZnajdzKolumne("Syntetyka");
        var status = wynik.Kolumny.FirstOrDefault(k => k.Naglowek == "Status")?.Nazwa;
        var zBaza = wynik.Tabela.Columns.Contains(WykonawcaBiura.KolumnaBazy);

        var zaznaczone = wynik.Tabela.Rows.Cast<DataRow>()
            .Where(r => r.Field<bool>(WynikRaportu.KolumnaZaznaczenia))
            .Select(r => (PodmiotBaza: zBaza ? Convert.ToString(r[WykonawcaBiura.KolumnaBazy]) ?? "" : _sesja.Podmiot.Baza,
                Konto: Convert.ToString(r[konto]).Trim(),
                Nazwa: Convert.ToString(r[nazwa]) ?? "",
                Syntetyka: Convert.ToString(r[syntetyka]).Trim(),
                Status: status != null ? Convert.ToString(r[status]) ?? "" : ""))
            .ToList();

        // Sprawozdanie każdej firmy z kolumny wyniku - z pierwszego zaznaczonego wiersza tej firmy.
        var kolSprawozdanie = wynik.Kolumny.FirstOrDefault(k => k.Naglowek == "Sprawozdanie")?.Nazwa;
        // Null when the result has no "Sprawozdanie" column. Otherwise each company's key is
        // matched case-insensitively and maps to the value in its first marked row.
        var mapa = kolSprawozdanie == null ? null :
            wynik.Tabela.Rows.Cast<DataRow>().Where(r => r.Field<bool>(WynikRaportu.KolumnaZaznaczenia))
                  .GroupBy(r => zBaza ? Convert.ToString(r[WykonawcaBiura.KolumnaBazy]) ?? "" : _sesja.Podmiot.Baza,
                           StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key,
                                g => Convert.ToString(g.First()[kolSprawozdanie]) ?? "",
                                StringComparer.OrdinalIgnoreCase);

        // Rok z parametrów, z którymi wykonano wynik, nie z bieżących pól.
        var okres = RokWyniku();

        // WersjaDla is passed as a delegate, so step 2 resolves the balance version separately for
        // each company's session.
        await ZakladkaOperacje.ZaladujAsync(_praca, okres, WersjaDla, zaznaczone, mapa, SprawozdanieWyniku());
    }

    // Sprawozdanie, którego dotyczy bieżący wynik (parametr „Sprawozdanie”).
    private string? SprawozdanieWyniku()
    {
        // Convert.ToString turns a missing parameter into an empty string.
        return Convert.ToString(_parametryWyniku.GetValueOrDefault("Sprawozdanie"));
    }

    // Rok sprawozdania z wyniku - raporty podają go jako „RokObrotowy” albo „Okres”. Pusty, gdy
    // raport roku nie ma.
    private string RokWyniku()
    {
        // "RokObrotowy" is used when present. "Okres" is used only when "RokObrotowy" is absent or
        // null.
        return Convert.ToString(_parametryWyniku.GetValueOrDefault("RokObrotowy") ??
                                _parametryWyniku.GetValueOrDefault("Okres")) ?? "";
    }

    // Wersja bilansu dla sesji: w biurze z ustawień firmy, poza tym parametr wyniku.
    private string? WersjaDla(Sesja sesja)
    {
        // A result with no balance-version parameter gives null, meaning no version.
        if (!_parametryWyniku.TryGetValue("WersjaBilansu", out var w))
        {
            return null;
        }

        // The office case ignores the saved placeholder and uses the session's own version. A
        // session without one falls back to the enum's default value.
        return _praca.Biuro && sesja.Program.PrzyFirmie()
            ? sesja.WersjaBilansu.GetValueOrDefault().WartoscParametru(sesja.Program)
            : Convert.ToString(w);
    }

    // Przejście do umiejscowienia - tak samo, jak kliknięcie zakładki drugiej.
    private void Dalej_Click(object sender, RoutedEventArgs e)
    {
        ZakladkaOperacjeRadio.IsChecked = true;
    }

    // Podłączenia konta z bieżącego wiersza; w biurze dla firmy tego wiersza albo wybranej w filtrze.
    private async void Podlaczenia_Click(object sender, RoutedEventArgs e)
    {
        if (_wynik == null)
        {
            return;
        }

        try
        {
            var konto = "";
            var wiersz = WynikGrid.CurrentItem as DataRowView;
            var kolKonto = _wynik.Kolumny.FirstOrDefault(k => k.Naglowek == "Konto")?.Nazwa;
            if (kolKonto != null && wiersz != null)
            {
                konto = Convert.ToString(wiersz[kolKonto])?.Trim() ?? "";
            }

            var sesja = _sesja;
            if (_praca.Biuro)
            {
                var baza = wiersz != null && _wynik.Tabela.Columns.Contains(WykonawcaBiura.KolumnaBazy)
                    ? Convert.ToString(wiersz[WykonawcaBiura.KolumnaBazy])
                    : (PodmiotFiltrCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                var wybrana = baza != null ? _praca.Sesja(baza) : null;
                if (wybrana == null)
                {
                    UstawStatus("Wskaż firmę: kliknij wiersz tej firmy w wyniku albo wybierz ją w filtrze podmiotu.", blad: true);
                    return;
                }

                sesja = wybrana;
            }

            var rok = RokWyniku();
            var kontekst = await RepozytoriumSprawozdania.KontekstAsync(sesja, rok, WersjaDla(sesja),
                SprawozdanieWyniku(), CancellationToken.None);
            var pola = UmiejscowienieWidok.Splaszcz(
                    await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, kontekst, CancellationToken.None))
                .ToDictionary(p => p.Id);

            var okno = new PodlaczeniaOkno(this, sesja, kontekst, pola, konto);
            okno.ShowDialog();
            if (okno.Zmieniono)
            {
                // The status is set after the rerun, because UruchomAsync overwrites it.
                await UruchomAsync();
                UstawStatus("Zmieniono podłączenia kont. Raport odświeżony.");
            }
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Nie udało się otworzyć podłączeń konta.", wyjatek);
            UstawStatus(Komunikaty.Opisz(wyjatek), blad: true);
        }
    }

    private void ZmienBaze_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before Close so the window's owner can tell a return to login from a
        // plain exit. Closing also cancels any running report.
        PowrotDoLogowania = true;
        Close();
    }

    private void Dziennik_Click(object sender, RoutedEventArgs e)
    {
        Okna.OtworzKatalog(Log.Katalog);
    }

    private void Pomoc_Click(object sender, RoutedEventArgs e)
    {
        new PomocOkno(this).ShowDialog();
    }

    /// <summary>
    /// Starts the chosen guide. The guide needs demo data, so a real session, an office session or
    /// a path that begins at login all go back to the login window. A real session asks for
    /// confirmation first. Only a single-company demo with a path that does not start at login runs
    /// in this window.
    /// </summary>
    private void Przewodnik_Click(object sender, RoutedEventArgs e)
    {
        var sciezka = WyborOkno.Wybierz(this, _praca.Linia);
        if (sciezka == null)
        {
            return;
        }

        if (!_sesja.Demo || _praca.Biuro || sciezka.OdLogowania)
        {
            if (!_sesja.Demo && System.Windows.MessageBox.Show(this,
                    "Przewodnik działa na danych demonstracyjnych (fikcyjna firma, żadna baza nie jest używana).\n\n" +
                    "Program wróci do okna logowania i stamtąd poprowadzi dalej. Wynik raportu w tym oknie zostanie zamknięty - zmiany zapisane wcześniej w bazie zostają bez zmian.\n\n" +
                    "Kontynuować?", "Przewodnik", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            Silnik.Start(sciezka);
            PowrotDoLogowania = true;
            Close();
            return;
        }

        Silnik.Start(sciezka);
    }

    /// <summary>
    /// A report still running is cancelled when the window closes.
    /// </summary>
    private void Okno_Closing(object? sender, CancelEventArgs e)
    {
        _anulowanie?.Cancel();
    }
}
