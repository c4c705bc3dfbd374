/*
 * Lets the user attach ledger accounts to positions of a financial report and write those
 * attachments to each firm's database. ZaladujAsync opens one session per database named in the
 * account list and loads each firm's report context, position tree, existing definitions and
 * following years. It then fills _konta, and a group combo picks the template firm _wzor, whose
 * tree is shown and whose report name filters the account grid. Assigning, suggesting and clearing
 * change only the in-memory KontoDoNadania objects. Zapisz_Click groups ready accounts by firm,
 * asks for confirmation and saves firm by firm through ZapiszFirmeAsync and ZapiszRokAsync, while
 * AktualizujStan keeps button states and captions in step with the selection, the ready accounts
 * and the busy bar.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Umiejscowienie kont w sprawozdaniu - wczytaj pozycje, przypisz konta, zapisz. W biurze widok
/// obsługuje kilka baz naraz: lista kont jest wspólna, a drzewo pokazuje sprawozdanie wybranej grupy firm.
/// </summary>
public partial class UmiejscowienieWidok : UserControl
{
    /// <summary>
    /// Filtered view over _konta that backs the grid; its filter reads _wzor when it is evaluated,
    /// so any change of _wzor needs a Refresh to take effect.
    /// </summary>
    private readonly ICollectionView _widokKont;
    /// <summary>
    /// Accounts of every loaded firm, across all groups; the grid sees only the subset passing the
    /// group filter.
    /// </summary>
    private readonly ObservableCollection<KontoDoNadania> _konta = new();

    /// <summary>
    /// Replaced as a whole at the end of a successful load; firms that failed to load in office
    /// mode are absent here, and so are their accounts.
    /// </summary>
    private List<FirmaUmiejscowienia> _firmy = new();

    /// <summary>Firma, której drzewo jest pokazane.</summary>
    private FirmaUmiejscowienia? _wzor;

    /// <summary>Praca w biurze: kilka firm naraz, lista kont dostaje kolumnę z firmą.</summary>
    private bool _biuro;

    /// <summary>Linia Nexo: własna lista funkcji.</summary>
    private bool _nexo;

    /// <summary>Funkcje pozycji dostępne dla linii programu.</summary>
    public IReadOnlyList<FunkcjaNaLiscie> FunkcjeLinii { get; private set; } = ListaFunkcji;

    /// <summary>
    /// The grid is bound to the filtered view rather than to _konta directly, so hidden groups
    /// never appear in it.
    /// </summary>
    public UmiejscowienieWidok()
    {
        // Must run first, because the lines below touch the named controls KontaGrid and the rest,
        // which it creates.
        InitializeComponent();

        // With _wzor still null, the filter lets every account through until PokazGrupe sets a
        // template.
        _widokKont = CollectionViewSource.GetDefaultView(_konta);
        // Filtr zawsze po firmie konta.
        _widokKont.Filter = o => _wzor == null || o is KontoDoNadania k && NazwaGrupy(k.Firma) == NazwaGrupy(_wzor);

        // Selection in the grid therefore only ever contains accounts of the shown group, which
        // Cele and AktualizujStan rely on.
        KontaGrid.ItemsSource = _widokKont;

        // Adding, removing or clearing accounts (including removal after a successful save)
        // refreshes the buttons through this handler.
        _konta.CollectionChanged += (_, _) => AktualizujStan();
    }

    /// <summary>Zgłasza zmianę definicji (zapis umiejscowienia, zmiana podłączeń) wraz z opisem.</summary>
    public event EventHandler<string>? ZmienionoDefinicje;

    /// <summary>Grupą firmy jest nazwa jej sprawozdania.</summary>
    private static string NazwaGrupy(FirmaUmiejscowienia f) => f.Kontekst.NazwaSprawozdania;

    // --- wczytywanie ---------------------------------------------------------------------

    /// <summary>
    /// Wczytuje sprawozdanie każdej firmy z listy kont i pokazuje konta do umiejscowienia. W biurze firma,
    /// której nie udało się wczytać, jest pomijana; poza biurem błąd przerywa wczytywanie.
    /// </summary>
    public async Task ZaladujAsync(Praca praca, string rok, Func<Sesja, string> wersjaBilansu,
        IReadOnlyList<(string PodmiotBaza, string Konto, string Nazwa, string Syntetyka, string Status)> konta,
        IReadOnlyDictionary<string, string>? sprawozdaniaRaportu = null, string? sprawozdanie = null)
    {
        // Mode flags are set before any awaited work, so column visibility and the function list
        // follow the new job even if loading later fails.
        _biuro = praca.Biuro;
        _nexo = praca.Linia == LiniaProgramu.Nexo;
        PodmiotKolumna.Visibility = _biuro ? Visibility.Visible : Visibility.Collapsed;
        // Shows the busy bar, which disables every action button through AktualizujStan until the
        // finally block hides it.
        UstawZajetosc(true, "Wczytuję pozycje sprawozdania…");
        try
        {
            // One entry per distinct database, compared case-insensitively, so "A" and "a" open
            // one session.
            var bazy = konta.Select(k => k.PodmiotBaza).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no accounts at all, the main session alone is loaded so the tree can still be
            // shown; OfType drops bases for which no session is returned.
            var sesje = bazy.Count == 0 ? [praca.Glowna] : bazy.Select(praca.Sesja).OfType<Sesja>().ToList();

            var firmy = new List<FirmaUmiejscowienia>();
            var bledy = new List<string>();
            for (var i = 0; i < sesje.Count; i++)
            {
                var sesja = sesje[i];
                // Progress text names the firm only when several are loaded, e.g. "firma 2 z 3".
                if (sesje.Count > 1)
                    UstawStatus($"Wczytuję pozycje sprawozdania - firma {i + 1} z {sesje.Count}: {sesja.Podmiot.Baza}…", false);
                try
                {
                    // Each firm is awaited in turn, so firms load one after another and the status
                    // line follows them.
                    var firma = await WczytajFirmeAsync(sesja, rok, wersjaBilansu(sesja), sprawozdanie);

                    // Raport i umiejscowienie muszą dotyczyć tego samego sprawozdania.
                    var zRaportu = sprawozdaniaRaportu?.GetValueOrDefault(sesja.Podmiot.Baza);
                    // Names are compared trimmed and case-insensitively; a mismatch is logged and
                    // thrown, which in office mode only drops this firm and otherwise aborts the
                    // whole load.
                    if (zRaportu != null && !string.Equals(zRaportu.Trim(), firma.Kontekst.NazwaSprawozdania.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Ostrzezenie($"Krok 2 ({sesja.Podmiot.Baza}): raport „{zRaportu}”, krok 2 „{firma.Kontekst.NazwaSprawozdania}” (Id {firma.Kontekst.IdSprawozdania}).", null);
                        throw new InvalidOperationException(
                            $"Raport policzono dla sprawozdania „{zRaportu}”, a krok 2 znalazł „{firma.Kontekst.NazwaSprawozdania}”. " +
                            "Zapis wstrzymany, żeby nie trafił w inne sprawozdanie. Uruchom raport ponownie; jeśli się powtarza - zgłoś do Pridefen (skrypt sql\\Nexo_Diagnostyka_RZiS.sql).");
                    }
                    // Reached only when the report name matched or no report name was given for
                    // this database.
                    firmy.Add(firma);
                }
                catch (Exception ex)
                {
                    // Outside office mode the error goes to the outer catch, so _firmy and _konta
                    // keep their previous contents.
                    if (!_biuro) throw;
                    // The failed database is logged and described in the status, and loading moves
                    // on to the next session.
                    Log.Blad("Nie udało się wczytać sprawozdania bazy " + sesja.Podmiot.Baza + ".", ex);
                    bledy.Add(sesja.Podmiot.Baza + ": " + Komunikaty.Opisz(ex));
                }
            }

            // Only firms that loaded successfully are kept; accounts of other bases are skipped
            // below.
            _firmy = firmy;
            // For the line flagged by _nexo the function list depends on whether the first firm's
            // report is a balance sheet, defaulting to true when no firm loaded; other lines use
            // the full static list.
            FunkcjeLinii = _nexo
                ? RepozytoriumNexo.DlaSprawozdania(_firmy.FirstOrDefault()?.Kontekst.Bilans ?? true)
                    .Select(kod => new FunkcjaNaLiscie(kod, Funkcje.Nazwa(kod))).ToList()
                : ListaFunkcji;
            // Resetting ItemsSource clears any chosen function, matching the rule that a function
            // is picked anew.
            FunkcjaCombo.ItemsSource = FunkcjeLinii;

            // Old accounts are dropped before refilling; each Clear and Add triggers
            // AktualizujStan through the CollectionChanged handler.
            _konta.Clear();
            foreach (var (baza, konto, nazwa, syntetyka, status) in konta)
            {
                // Accounts are matched to firms by database name, case-insensitively, the same
                // comparison used when collecting bases.
                var firma = _firmy.FirstOrDefault(f => f.Sesja.Podmiot.Baza.Equals(baza, StringComparison.OrdinalIgnoreCase));
                // Accounts of a database that has no session or failed to load are silently left
                // out.
                if (firma == null) continue;
                var k = new KontoDoNadania { Konto = konto, Nazwa = nazwa, Syntetyka = syntetyka, Status = status, Firma = firma };
                // Edits to a single account, such as ticking or assigning a position, refresh the
                // buttons.
                k.PropertyChanged += (_, _) => AktualizujStan();
                _konta.Add(k);
            }

            // Groups are the distinct report names in load order; firms sharing a report name
            // share one tree view.
            var grupy = _firmy.Select(NazwaGrupy).Distinct().ToList();

            // The handler is detached while the items and selection are replaced, so PokazGrupe
            // runs once, explicitly, below rather than also from the event.
            GrupaCombo.SelectionChanged -= Grupa_Zmiana;
            // Each item shows the report name with its account count, e.g. "Bilans (12 kont)", and
            // carries the bare name in Tag for Grupa_Zmiana.
            GrupaCombo.ItemsSource = grupy.Select(g => new ComboBoxItem
            {
                Content = $"{g} ({_konta.Count(k => NazwaGrupy(k.Firma) == g)} kont)",
                Tag = g
            }).ToList();
            GrupaCombo.SelectedIndex = grupy.Count > 0 ? 0 : -1;
            GrupaCombo.SelectionChanged += Grupa_Zmiana;

            // The group picker is shown only when firms use more than one report.
            GrupaPanel.Visibility = grupy.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            // With no groups this passes null, which clears the tree and shows the empty-report
            // text.
            PokazGrupe(grupy.FirstOrDefault());

            // Years are offered only when at least one firm has a following year without a skip
            // reason; the box is always reset to unticked.
            var lata = LataDostepne().ToList();
            LataNastepneCheck.IsChecked = false;
            LataNastepneCheck.IsEnabled = lata.Count > 0;
            LataNastepneCheck.Content = lata.Count > 0
                ? "Zapisz także w latach następnych (" + string.Join(", ", lata) + ")"
                : "Zapisz także w latach następnych (brak)";

            // If any loaded session is a demo one, the status is prefixed with a warning that
            // nothing reaches a database.
            var jestDemo = _firmy.Any(f => f.Sesja.Demo);
            // Shown in the error colour only when some firm was skipped; the firm count is added
            // only in office mode.
            UstawStatus((jestDemo ? "DANE DEMONSTRACYJNE - zapis zmienia tylko dane w pamięci programu, żadna baza nie jest używana. " : "")
                + $"Kont do umiejscowienia: {_konta.Count}{(_biuro ? $" w {_firmy.Count} {(_firmy.Count == 1 ? "firmie" : "firmach")}" : "")}. Zaznacz konta ptaszkiem, wybierz pozycję w drzewie i kliknij „Przypisz”."
                + (bledy.Count > 0 ? " Pominięto firmy: " + string.Join("; ", bledy) : ""), bledy.Count > 0);
        }
        catch (Exception ex)
        {
            // Catches a load error outside office mode, or any other failure in the steps above.
            Log.Blad("Nie udało się wczytać sprawozdania do umiejscowienia.", ex);
            UstawStatus(Komunikaty.Opisz(ex), true);
        }
        finally
        {
            // Always hides the busy bar, which re-enables the buttons via AktualizujStan.
            UstawZajetosc(false);
        }
    }

    /// <summary>Wczytuje kontekst, drzewo pozycji, definicje i lata następne jednej firmy.</summary>
    private static async Task<FirmaUmiejscowienia> WczytajFirmeAsync(Sesja sesja, string rok,
        string wersjaBilansu, string? sprawozdanie)
    {
        // The context comes first, because the tree, definitions and following years are all read
        // for it.
        var kontekst = await RepozytoriumSprawozdania.KontekstAsync(sesja, rok, wersjaBilansu, sprawozdanie);
        var drzewo = await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, kontekst);
        // Pola indexes every position of the flattened tree by Id; ToDictionary throws on a
        // duplicate Id, which fails this firm's load.
        return new FirmaUmiejscowienia
        {
            Sesja = sesja,
            Kontekst = kontekst,
            Drzewo = drzewo,
            Pola = Splaszcz(drzewo).ToDictionary(p => p.Id),
            Definicje = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, kontekst),
            LataNastepne = await RepozytoriumSprawozdania.LataNastepneAsync(sesja, kontekst)
        };
    }

    /// <summary>Lata następne, w których da się zapisać, w kolejności rosnącej.</summary>
    private IEnumerable<string> LataDostepne() => _firmy.SelectMany(f => f.LataNastepne
        .Where(r => r.PowodPominiecia == null).Select(r => r.Kontekst.Rok)).Distinct()
        .OrderBy(r => r, StringComparer.Ordinal);

    // --- lewa strona ---------------------------------------------------------------------

    private void Grupa_Zmiana(object sender, SelectionChangedEventArgs e) =>
        PokazGrupe((GrupaCombo.SelectedItem as ComboBoxItem)?.Tag as string);

    /// <summary>
    /// Called with null when there are no groups or the combo selection has no tagged item.
    /// </summary>
    private void PokazGrupe(string? grupa)
    {
        // Wzorem dla drzewa jest pierwsza firma z tej grupy.
        _wzor = _firmy.FirstOrDefault(f => NazwaGrupy(f) == grupa);

        // A null template clears the tree; the path text is reset because the previous selection
        // belonged to another tree.
        PolaDrzewo.ItemsSource = _wzor?.Drzewo;
        PoleSciezka.Text = "";

        // Reapplies the group filter now that _wzor has changed, so the grid shows only this
        // group's accounts.
        _widokKont.Refresh();

        if (_wzor == null)
        {
            KontekstText.Text = "Brak sprawozdania do umiejscowienia.";
            return;
        }

        // Counts firms sharing the group; e.g. 3 firms give "3 firm", one gives "1 firma".
        var ileFirm = _firmy.Count(f => NazwaGrupy(f) == grupa);
        KontekstText.Text = _biuro
            ? $"{_wzor.Kontekst.NazwaSprawozdania} · {_wzor.Kontekst.OpisRoku} · {ileFirm} {(ileFirm == 1 ? "firma" : "firm")}"
            : $"{_wzor.Kontekst.NazwaSprawozdania} · {_wzor.Kontekst.OpisRoku} · baza {_wzor.Sesja.Podmiot.Baza}";
        // The tree title is the report name in upper case, using invariant rules.
        DrzewoTytul.Text = _wzor.Kontekst.NazwaSprawozdania.ToUpperInvariant();

        // Switching groups discards any chosen function and the "korygująco" tick.
        WyczyscFunkcje();
        AktualizujStan();
    }

    /// <summary>
    /// Null when nothing is selected in the tree or the selected item is not a report position.
    /// </summary>
    private PoleSprawozdania? WybranePole => PolaDrzewo.SelectedItem as PoleSprawozdania;

    /// <summary>
    /// The path is shown only for positions that can be defined; others get a hint instead, and the
    /// buttons are refreshed either way.
    /// </summary>
    private void Pole_Zmiana(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (WybranePole is { } pole && _wzor != null)
            PoleSciezka.Text = pole.Definiowalne ? pole.Sciezka : "Tej pozycji nie da się definiować - wybierz inną.";
        AktualizujStan();
    }

    private void Konta_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualizujStan();

    /// <summary>
    /// The hint stays visible while no function is chosen, which also keeps the assign button
    /// disabled.
    /// </summary>
    private void Funkcja_Zmiana(object sender, SelectionChangedEventArgs e)
    {
        FunkcjaPodpowiedz.Visibility = FunkcjaCombo.SelectedValue == null ? Visibility.Visible : Visibility.Collapsed;
        AktualizujStan();
    }

    /// <summary>Funkcję wybiera się przy każdym przypisaniu od nowa.</summary>
    private void WyczyscFunkcje()
    {
        // Setting SelectedIndex to -1 raises Funkcja_Zmiana, which shows the hint and refreshes
        // the buttons.
        FunkcjaCombo.SelectedIndex = -1;
        KorygujacoCheck.IsChecked = false;
        FunkcjaPodpowiedz.Visibility = Visibility.Visible;
    }

    /// <summary>Konta widoczne po filtrze.</summary>
    private IEnumerable<KontoDoNadania> Widoczne => _widokKont.Cast<KontoDoNadania>();

    /// <summary>Widoczne konta z ptaszkiem; jeżeli żadne nie ma ptaszka - konta zaznaczone w tabeli.</summary>
    private List<KontoDoNadania> Cele()
    {
        // Ticks take priority over grid selection; ticked accounts of hidden groups are never
        // targets.
        var zaznaczone = Widoczne.Where(k => k.Zaznaczone).ToList();
        return zaznaczone.Count > 0 ? zaznaczone : KontaGrid.SelectedItems.OfType<KontoDoNadania>().ToList();
    }

    /// <summary>
    /// Ticks only the accounts of the shown group.
    /// </summary>
    private void ZaznaczWszystkie_Click(object sender, RoutedEventArgs e)
    {
        foreach (var k in Widoczne) k.Zaznaczone = true;
    }

    /// <summary>
    /// Unticks across all groups, including accounts currently hidden by the filter.
    /// </summary>
    private void OdznaczWszystkie_Click(object sender, RoutedEventArgs e)
    {
        foreach (var k in _konta) k.Zaznaczone = false;
    }

    private void Wyczysc_Click(object sender, RoutedEventArgs e)
    {
        // Czyści przypisanie tylko w pamięci - w bazie nic się nie zmienia.
        var cele = Widoczne.Any(k => k.Zaznaczone)
            ? Widoczne.Where(k => k.Zaznaczone).ToList()
            : Widoczne.ToList();
        // Only accounts that have a position or a source note are counted, so repeated clicks
        // report "Nie było czego czyścić."
        var czyszczono = 0;
        foreach (var k in cele.Where(k => k.Pole != null || k.Zrodlo.Length > 0))
        {
            k.Pole = null;
            k.Funkcja = "";
            k.Korygujaco = false;
            k.Zrodlo = "";
            czyszczono++;
        }
        UstawStatus(czyszczono == 0 ? "Nie było czego czyścić." : "Wyczyszczono przypisanie " + Odmiana.Konta(czyszczono) + ". W bazie nic się nie zmieniło.", false);
    }

    /// <summary>
    /// Does nothing unless a definable position and a function are selected, the same conditions
    /// that enable the button.
    /// </summary>
    private void Przypisz_Click(object sender, RoutedEventArgs e)
    {
        // The function is taken from SelectedValue as a string code; a null value stops the
        // assignment.
        if (WybranePole is not { Definiowalne: true } pole || FunkcjaCombo.SelectedValue is not string funkcja) return;

        var nieznaleziono = new List<string>();
        foreach (var k in Cele())
        {
            // Konta firmy wzorcowej dostają wybraną pozycję, pozostałe - jej odpowiednik w swojej firmie.
            var docelowe = k.Firma == _wzor ? pole : k.Firma.Odpowiednik(pole);
            // No counterpart in the account's firm: any earlier position is removed and the
            // account is marked for separate handling instead of keeping a stale one.
            if (docelowe == null)
            {
                k.Pole = null;
                k.Zrodlo = "brak tej pozycji w firmie - przypisz osobno";
                nieznaleziono.Add(k.Podmiot + " (" + k.Konto + ")");
                continue;
            }
            // Every successful target gets the same function and "korygująco" flag, and its source
            // is marked as manual.
            k.Pole = docelowe;
            k.Funkcja = funkcja;
            k.Korygujaco = KorygujacoCheck.IsChecked == true;
            k.Zrodlo = "ręcznie";
        }
        // Clearing the function after each assignment forces an explicit choice for the next
        // batch.
        WyczyscFunkcje();

        // Lists at most five failed accounts, then an ellipsis; e.g. 7 failures show five names
        // and "…".
        if (nieznaleziono.Count > 0)
            UstawStatus($"Nie przypisano {nieznaleziono.Count} kont - ich firma nie ma pozycji o tej samej numeracji i nazwie: "
                        + string.Join(", ", nieznaleziono.Take(5)) + (nieznaleziono.Count > 5 ? ", …" : "") + ".", true);
    }

    /// <summary>Podpowiada pozycje kontom bez przypisania, firma po firmie.</summary>
    private async void PodpowiedzWszystkim_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the handler at once while the suggest button is hidden or disabled, for example
        // while busy.
        if (PodpowiedzButton.Visibility != Visibility.Visible || !PodpowiedzButton.IsEnabled) return;

        // Account names are read once per firm that has accounts, because parent names are looked
        // up in that firm's chart.
        var nazwy = new Dictionary<FirmaUmiejscowienia, Dictionary<string, string>>();
        foreach (var firma in _konta.Select(k => k.Firma).Distinct())
            nazwy[firma] = await RepozytoriumSprawozdania.NazwyKontAsync(firma.Sesja, firma.Kontekst.IdRoku);

        var podpowiedziane = 0;
        // Works on every unassigned account in all groups, not only the shown one.
        foreach (var k in _konta.Where(k => k.Pole == null))
        {
            // When the account has no parent number, the suggestion is made without a parent name.
            var numerNadrzednego = Podpowiedzi.NumerNadrzednego(k.Konto);
            var nazwaNadrzednego = numerNadrzednego != null ? nazwy[k.Firma].GetValueOrDefault(numerNadrzednego) : null;
            var podpowiedz = Podpowiedzi.PoNazwie(k.Nazwa, k.Firma.Pola, k.Konto, k.Firma.Definicje, nazwaNadrzednego);
            if (podpowiedz is null) continue;
            // The suggested position is set but the function is cleared, so the user still chooses
            // the function before saving.
            k.Pole = podpowiedz.Pole;
            k.Funkcja = "";
            k.Korygujaco = false;
            k.Zrodlo = "podpowiedź: " + podpowiedz.Uzasadnienie;
            podpowiedziane++;
        }

        // Counted after suggesting, across all groups, to tell how many still need manual
        // assignment.
        var bezPodpowiedzi = _konta.Count(k => k.Pole == null);
        UstawStatus("Podpowiedziano pozycję " + Odmiana.Konta(podpowiedziane) + ". Wybierz funkcję i sprawdź przed zapisem"
                    + (bezPodpowiedzi > 0 ? "; " + Odmiana.Konta(bezPodpowiedzi) + " bez podpowiedzi - przypisz ręcznie." : "."), false);
    }

    private async void Zapisz_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing with no loaded firm or with no account marked ready.
        if (_firmy.Count == 0) return;
        var gotowe = _konta.Where(k => k.Gotowe).ToList();
        if (gotowe.Count == 0) return;
        // One group per firm; the saves below run in this order, one firm at a time.
        var poFirmach = gotowe.GroupBy(k => k.Firma).ToList();

        var ostrzezenia = new List<string>();
        // Accounts the report already counts are listed, at most six by name, in a warning inside
        // the confirmation window.
        var dublowane = gotowe.Where(k => k.GroziDublowanie).ToList();
        if (dublowane.Count > 0)
            ostrzezenia.Add($"UWAGA: {dublowane.Count} {(dublowane.Count == 1 ? "konto jest" : "kont jest")} już liczone w sprawozdaniu "
                            + $"({string.Join(", ", dublowane.Take(6).Select(k => (_biuro ? k.Podmiot + ": " : "") + k.Konto + " - " + k.Status))}{(dublowane.Count > 6 ? ", …" : "")}). "
                            + "Podłączenie ich w całości zdubluje kwoty. Zapisz tylko, jeśli świadomie przebudowujesz podłączenia.");

        // Konto nadrzędne zapisywane razem ze swoją analityką w tej samej firmie.
        var zAnalityka = gotowe.SelectMany(k => gotowe
                .Where(n => n.Firma == k.Firma && n != k && k.Konto.StartsWith(n.Konto + "-", StringComparison.Ordinal))
                .Select(n => (_biuro ? k.Podmiot + ": " : "") + n.Konto + " i " + k.Konto))
            .ToList();
        if (zAnalityka.Count > 0)
            ostrzezenia.Add("UWAGA: zapisujesz jednocześnie konto i jego analitykę (" + string.Join(", ", zAnalityka.Take(6))
                            + (zAnalityka.Count > 6 ? ", …" : "")
                            + "). Rewizor policzy analitykę dwa razy - zwykle wystarczy podłączyć samo konto nadrzędne albo same analityki.");

        // Flags account numbers whose trimmed, lower-cased names differ among the ready accounts,
        // e.g. 401 named "Zużycie" in one firm and "Materiały" in another.
        var rozneNazwy = gotowe.GroupBy(k => k.Konto)
            .Where(g => g.Select(k => k.Nazwa.Trim().ToLowerInvariant()).Distinct().Count() > 1)
            .Select(g => g.Key)
            .ToList();
        if (rozneNazwy.Count > 0)
            ostrzezenia.Add("UWAGA: te same numery kont mają w firmach różne nazwy (" + string.Join(", ", rozneNazwy.Take(6))
                            + (rozneNazwy.Count > 6 ? ", …" : "")
                            + "). Sprawdź na liście, czy pozycja pasuje do konta w każdej firmie.");

        // The year list in the text is the union over all firms, although each firm later saves
        // only its own following years.
        var zLatami = LataNastepneCheck.IsChecked == true;
        var opisLat = zLatami ? " oraz w latach następnych (" + string.Join(", ", LataDostepne()) + ")" : "";

        // Rows sorted by firm, then account number in ordinal order, with a warning sign on
        // accounts at risk of double counting.
        var wiersze = gotowe.OrderBy(k => k.Podmiot).ThenBy(k => k.Konto, StringComparer.Ordinal)
            .Select(k => $"{(k.GroziDublowanie ? "⚠ " : "")}{(_biuro ? k.Podmiot + "  ·  " : "")}{k.Konto}  →  {k.Pole!.Sciezka}  ·  {Funkcje.Nazwa(k.Funkcja)}{(k.Korygujaco ? " (korygująco)" : "")}");
        // Warnings are joined with blank lines; null means the window shows none.
        var ostrzezenie = ostrzezenia.Count == 0 ? null : string.Join("\n\n", ostrzezenia);

        PotwierdzenieOkno okno;
        if (_biuro)
        {
            var liczbaFirm = poFirmach.Count.ToString();
            // In office mode the user must type the number of firms to confirm, e.g. "3" for three
            // firms.
            okno = new PotwierdzenieOkno(Window.GetWindow(this),
                $"Zapisać umiejscowienie ({Odmiana.Konta(gotowe.Count)}) w {poFirmach.Count} {(poFirmach.Count == 1 ? "firmie" : "firmach")}?",
                $"{Wielka(_firmy[0].Kontekst.OpisRoku)}{opisLat}. Firmy: {string.Join(", ", poFirmach.Select(g => $"{g.Key.Nazwa} ({g.Count()})"))}. "
                + "Każda firma zapisuje się osobno - błąd w jednej nie cofa pozostałych.",
                wiersze, "Zapisz", ostrzezenie, liczbaFirm, "Wpisz liczbę firm (" + liczbaFirm + "), żeby potwierdzić");
        }
        else
        {
            // Outside office mode the description uses the first loaded firm and no typed
            // confirmation is required.
            var pierwsza = _firmy[0];
            okno = new PotwierdzenieOkno(Window.GetWindow(this),
                $"Zapisać umiejscowienie {gotowe.Count} {(gotowe.Count == 1 ? "konta" : "kont")}?",
                $"{pierwsza.Kontekst.NazwaSprawozdania}, {pierwsza.Kontekst.OpisRoku}{opisLat}, baza {pierwsza.Sesja.Podmiot.Baza}",
                wiersze, "Zapisz", ostrzezenie, null, null);
        }
        // Cancelling leaves every account and assignment as it was.
        if (okno.ShowDialog() != true) return;

        UstawZajetosc(true, "Zapisuję…");
        var podsumowanie = new List<string>();
        var udane = 0;
        var zapisano = 0;
        try
        {
            // Firms are saved one at a time; in office mode a failed firm does not undo the ones
            // already saved.
            for (var i = 0; i < poFirmach.Count; i++)
            {
                var firma = poFirmach[i].Key;
                var kontaFirmy = poFirmach[i].ToList();
                if (_biuro)
                    UstawStatus($"Zapisuję - firma {i + 1} z {poFirmach.Count}: {firma.Nazwa}…", false);
                try
                {
                    // Only the current-year count is added to the total; following-year results
                    // are in the description text alone.
                    var (opis, dodane) = await ZapiszFirmeAsync(firma, kontaFirmy, zLatami);
                    // Saved accounts leave the list, and each removal refreshes the buttons;
                    // accounts of a failed firm stay for a retry.
                    foreach (var k in kontaFirmy) _konta.Remove(k);
                    // Definitions are reloaded so later suggestions see what was just saved.
                    firma.Definicje = await RepozytoriumSprawozdania.DefinicjeAsync(firma.Sesja, firma.Kontekst);
                    podsumowanie.Add(_biuro ? firma.Nazwa + ": " + opis : opis);
                    zapisano += dodane;
                    udane++;
                }
                catch (Exception ex) when (_biuro)
                {
                    // A blocked definition is reported by its own message without a log entry;
                    // other errors are logged and described.
                    if (ex is not DefinicjaZablokowanaException)
                        Log.Blad("Zapis umiejscowienia w bazie " + firma.Sesja.Podmiot.Baza + " nie powiódł się.", ex);
                    podsumowanie.Add(firma.Nazwa + ": NIC NIE ZAPISANO - " + (ex is DefinicjaZablokowanaException ? ex.Message : Komunikaty.Opisz(ex)));
                }
            }

            // E.g. 3 firms with 2 saved give bledne = 1, which colours the status as an error.
            var bledne = poFirmach.Count - udane;
            // Outside office mode there is a single summary entry, shown as it is.
            var tekst = _biuro
                ? $"Zapisano {zapisano} umiejscowień w {udane} z {poFirmach.Count} firm"
                  + (bledne > 0 ? $" ({bledne} z błędem - konta zostały na liście)" : "")
                  + ". " + string.Join(" · ", podsumowanie)
                : podsumowanie[0];
            UstawStatus(tekst, bledne > 0);
            // Set after UstawStatus, which clears the tooltip; the reverse order would lose the
            // per-firm list.
            if (_biuro)
                StatusText.ToolTip = string.Join("\n", podsumowanie);
            // Listeners hear only when at least one firm saved something.
            if (udane > 0)
                ZmienionoDefinicje?.Invoke(this, _biuro ? $"Zapisano {zapisano} umiejscowień w {udane} z {poFirmach.Count} firm." : tekst);
        }
        catch (DefinicjaZablokowanaException ex)
        {
            UstawStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            Log.Blad("Zapis umiejscowienia nie powiódł się.", ex);
            UstawStatus("Nic nie zapisano: " + Komunikaty.Opisz(ex), true);
        }
        finally
        {
            UstawZajetosc(false);
        }
    }

    /// <summary>Zapisuje konta jednej firmy w bieżącym roku i, na życzenie, w latach następnych.</summary>
    private async Task<(string Opis, int Dodane)> ZapiszFirmeAsync(FirmaUmiejscowienia firma,
        IReadOnlyList<KontoDoNadania> konta, bool zLatami)
    {
        // Pole is non-null here because Zapisz_Click passes only accounts marked ready.
        var nowe = konta.Select(k => new NowaDefinicja(k.Konto, k.Pole!.Id, k.Funkcja, k.Korygujaco)).ToList();
        // The current year is saved first; an exception there skips the following years of this
        // firm.
        var wynik = await ZapiszRokAsync(firma, firma.Kontekst, nowe);

        var opisyLat = new List<string>();
        if (zLatami)
        {
            // Only following years without a skip reason are tried, in the order ZaladujAsync
            // loaded them.
            foreach (var rok in firma.LataNastepne.Where(r => r.PowodPominiecia == null).Select(r => r.Kontekst))
            {
                try
                {
                    // Maps the new definitions onto that year's positions; those that cannot be
                    // mapped come back as skipped descriptions.
                    var (dopasowane, pominiete) = await RepozytoriumSprawozdania.DopasujDoRokuAsync(firma.Sesja, rok, nowe);
                    // A year where nothing matched makes no write call and reports 0.
                    var wynikRoku = dopasowane.Count > 0 ? await ZapiszRokAsync(firma, rok, dopasowane) : null;
                    opisyLat.Add($"{rok.Rok}: {wynikRoku?.Dodane.Count ?? 0}"
                                 + (pominiete.Count > 0 ? $" (pominięto {pominiete.Count}: {string.Join("; ", pominiete.Take(3))})" : ""));
                }
                catch (Exception ex) when (ex is not DefinicjaZablokowanaException)
                {
                    Log.Blad($"Zapis umiejscowienia w roku {rok.Rok} (baza {firma.Sesja.Podmiot.Baza}) nie powiódł się.", ex);
                    opisyLat.Add(rok.Rok + ": BŁĄD - " + Komunikaty.Opisz(ex));
                }
            }
        }

        // E.g. 1 added gives "umiejscowienie" and 3 gives "umiejscowień", with skipped duplicates
        // and per-year results appended.
        return ($"Zapisano {wynik.Dodane.Count} {(wynik.Dodane.Count == 1 ? "umiejscowienie" : "umiejscowień")} {firma.Kontekst.WRoku}"
                + (wynik.PominieteDuplikaty.Count > 0 ? $", pominięto {wynik.PominieteDuplikaty.Count} istniejących" : "")
                + (opisyLat.Count > 0 ? ". Lata następne - " + string.Join(", ", opisyLat) : "")
                + ".", wynik.Dodane.Count);
    }

    /// <summary>Dodaje definicje w jednym roku i dopisuje je do dziennika operacji.</summary>
    private static async Task<WynikDodania> ZapiszRokAsync(FirmaUmiejscowienia firma, KontekstSprawozdania rok,
        IReadOnlyList<NowaDefinicja> nowe)
    {
        // The returned result separates added definitions from duplicates that already existed.
        var wynik = await ZapisUmiejscowienia.DodajAsync(firma.Sesja, rok, nowe);
        // The journal gets an entry only when something was added; positions missing from this
        // firm's loaded Pola are journalled with an empty path.
        if (wynik.Dodane.Count > 0)
            DziennikOperacji.Dopisz(firma.Sesja, DziennikOperacji.Nowa(firma.Sesja, rok, RodzajOperacji.Dodanie,
                wynik.Dodane.Select(d => new WierszDziennika(d.Id, d.Definicja.Konto, d.Definicja.IdPola,
                    firma.Pola.GetValueOrDefault(d.Definicja.IdPola)?.Sciezka ?? "", d.Definicja.Funkcja, d.Definicja.Korygujaco))));
        return wynik;
    }

    /// <summary>
    /// Uses the firm of the selected grid row, or the template firm when no row is selected.
    /// </summary>
    private async void Podlaczenia_Click(object sender, RoutedEventArgs e)
    {
        var konto = KontaGrid.SelectedItem as KontoDoNadania;
        var firma = konto?.Firma ?? _wzor;
        if (firma == null) return;

        // Opens with the selected account number prefilled, or an empty string when no account is
        // selected.
        var okno = new PodlaczeniaOkno(Window.GetWindow(this), firma.Sesja, firma.Kontekst, firma.Pola, konto?.Konto ?? "");
        okno.ShowDialog();
        // Definitions are reloaded and listeners notified only when the window reports a change.
        if (okno.Zmieniono)
        {
            firma.Definicje = await RepozytoriumSprawozdania.DefinicjeAsync(firma.Sesja, firma.Kontekst);
            ZmienionoDefinicje?.Invoke(this, "Zmieniono podłączenia kont.");
        }
    }

    /// <summary>Odświeża dostępność i opisy przycisków „Przypisz”, „Wyczyść przypisanie” i „Zapisz umiejscowienie”.</summary>
    private void AktualizujStan()
    {
        // Counted in the shown group, where Cele() and Wyczysc_Click act.
        var zaznaczone = Widoczne.Count(k => k.Zaznaczone);
        // The same choice Cele makes: ticked accounts if any, otherwise the grid selection.
        var cele = zaznaczone > 0 ? zaznaczone : KontaGrid.SelectedItems.Count;
        // Needs targets, a definable position and a function, and is off while the busy bar is
        // visible.
        PrzypiszButton.IsEnabled = cele > 0 && WybranePole is { Definiowalne: true } && FunkcjaCombo.SelectedValue is string
                                                                                          && PasekZajetosci.Visibility != Visibility.Visible;
        // The tooltip names the first missing condition, checked in the order targets, position,
        // function.
        PrzypiszButton.ToolTip = cele == 0
            ? "Zaznacz konta ptaszkiem po lewej."
            : WybranePole is not { Definiowalne: true }
                ? "Kliknij w drzewie pozycję, którą da się definiować."
                : FunkcjaCombo.SelectedValue is not string
                    ? "Wybierz funkcję (Saldo Wn / Ma …) - program nie ustawia jej sam."
                    : "Ustawia wybraną pozycję, funkcję i „korygująco” kontom z ptaszkiem. Nic jeszcze nie zapisuje w bazie.";
        PrzypiszButton.Content = cele > 0 ? $"Przypisz zaznaczonym kontom ({cele})" : "Przypisz zaznaczonym kontom";

        // Same rule as clearing: ticked accounts if any, otherwise all accounts of the shown group.
        var widoczne = zaznaczone > 0 ? Widoczne.Where(k => k.Zaznaczone) : Widoczne;
        // Counts accounts with a position or a source note, the same test Wyczysc_Click uses.
        var doCzyszczenia = widoczne.Count(k => k.Pole != null || k.Zrodlo.Length > 0);
        WyczyscButton.IsEnabled = doCzyszczenia > 0 && PasekZajetosci.Visibility != Visibility.Visible;
        WyczyscButton.Content = doCzyszczenia > 0 ? $"Wyczyść przypisanie ({doCzyszczenia})" : "Wyczyść przypisanie";

        // Save counts span all groups, since Zapisz_Click saves every ready account regardless of
        // the shown group.
        var doZapisu = _konta.Count(k => k.Gotowe);
        var firmy = _konta.Where(k => k.Gotowe).Select(k => k.Firma).Distinct().Count();
        ZapiszButton.IsEnabled = doZapisu > 0 && _firmy.Count > 0 && PasekZajetosci.Visibility != Visibility.Visible;
        ZapiszButton.Content = doZapisu == 0 ? "Zapisz umiejscowienie…"
            : _biuro ? $"Zapisz umiejscowienie ({Odmiana.Konta(doZapisu)}, {Odmiana.Firmy(firmy)})…"
            : $"Zapisz umiejscowienie ({doZapisu})…";

        // Suggesting is possible while any account in any group has no position.
        PodpowiedzButton.IsEnabled = _konta.Any(k => k.Pole == null) && PasekZajetosci.Visibility != Visibility.Visible;
    }

    /// <summary>Pokazuje lub chowa pasek zajętości i odświeża przyciski.</summary>
    private void UstawZajetosc(bool zajety, string? tekst = null)
    {
        // Hidden rather than Collapsed keeps the bar's layout space; buttons test for Visible, so
        // both off states enable them.
        PasekZajetosci.Visibility = zajety ? Visibility.Visible : Visibility.Hidden;
        if (tekst != null) UstawStatus(tekst, false);
        AktualizujStan();
    }

    internal void UstawStatus(string tekst, bool blad)
    {
        StatusText.Text = tekst;
        // Every status change drops the tooltip, so callers must set a tooltip after calling this.
        StatusText.ToolTip = null;
        StatusText.Foreground = (Brush)FindResource(blad ? "Brush.Danger" : "Brush.Muted");
    }

    /// <summary>
    /// Upper-cases only the first character and keeps an empty string as it is; e.g. "abc" becomes
    /// "Abc".
    /// </summary>
    private static string Wielka(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>Spłaszcza drzewo pozycji razem z pozycjami podrzędnymi.</summary>
    internal static IEnumerable<PoleSprawozdania> Splaszcz(IEnumerable<PoleSprawozdania> pola) =>
        pola.SelectMany(p => new[] { p }.Concat(Splaszcz(p.Podrzedne)));

    /// <summary>
    /// Built once from all functions and used as the default list for lines other than the one
    /// flagged by _nexo.
    /// </summary>
    public static IReadOnlyList<FunkcjaNaLiscie> ListaFunkcji { get; } =
        Funkcje.Wszystkie.Select(f => new FunkcjaNaLiscie(f.Kod, f.Nazwa)).ToList();
}
