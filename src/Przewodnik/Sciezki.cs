/*
 * Defines the built-in guided tours as data. Each path is a list of Krok objects whose lambdas
 * locate the control to point at, test whether the user has already done the step, and can perform
 * it for them. The window and control helpers re-evaluate on every access, so each lambda sees the
 * interface as it is at that moment rather than a snapshot taken when the path was built. The
 * accountant path runs on demo data. It drives the report, selects account 010-05, assigns it a
 * position and function, saves through the confirmation window and then undoes that save. A
 * captured operation counter shows whether each confirmation actually wrote something. The IT
 * administrator path mostly points at login-window controls and offers copyable values. Wszystkie
 * hands both paths, as factory methods, to the selection screen.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RewizorSerwis.Demo;
using RewizorSerwis.Logowanie;
using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Umiejscowienie;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Wbudowane ścieżki przewodnika. Kolejność kroków = kolejność przycisków „Dalej”. Każdy
/// element celu szukany jest za każdym razem, gdy przewodnik go potrzebuje (Func/Action),
/// a nie raz na początek.
/// </summary>
public static class Sciezki
{
    // Konto, na którym prowadzimy pokaz. Syntetyka „010” dziedziczy po analitykach - jej
    // podłączenie zdublowałoby kwoty.
    private const string KontoPrzyklad = "010-05";
    /// <summary>
    /// PozycjaPrzyklad is compared with == against PoleSprawozdania.Etykieta, both in the tree
    /// search and in the k-pozycja completion test. It must therefore match the label's exact
    /// spelling and case; "Inne środki trwałe" would not match. KontoPrzyklad is compared just as
    /// strictly, both in report cells and in the operations-tab list.
    /// </summary>
    private const string PozycjaPrzyklad = "inne środki trwałe";

    /// <summary>
    /// Read afresh through Elementy.Okno each time, not cached, so a main window that opens between
    /// steps is picked up. The result is nullable, and every caller reaches through it with ?. or a
    /// pattern match.
    /// </summary>
    private static MainWindow? Glowne => Elementy.Okno<MainWindow>();
    /// <summary>
    /// The same per-read lookup for the login window. Steps that target login controls go through
    /// ?., so their targets become null once that window is gone.
    /// </summary>
    private static LogowanieWindow? Logowanie => Elementy.Okno<LogowanieWindow>();
    /// <summary>
    /// The main window's operations tab, which the step texts call step 2. It is null whenever the
    /// main window is missing, and that in turn nulls every KontoKroku2, PozycjaDrzewa and
    /// Krok2-based target.
    /// </summary>
    private static UmiejscowienieWidok? Krok2 => Glowne?.ZakladkaOperacje;

    /// <summary>Czy programem (w Glównym albo w Logowaniu) jest Rewizor nexo.</summary>
    private static bool Nexo
        => Glowne is MainWindow g
            ? g.Praca.Linia == LiniaProgramu.Nexo
            : Logowanie?.RewizorNexoRadio.IsChecked == true;

    /// <summary>
    /// True only when a main window exists, its Praca.Glowna.Demo flag is set and Praca.Biuro is
    /// false. The three demo-entry steps use it both to skip themselves and as their completion
    /// test, and WOknieGlownym uses it to gate every main-window target. Nexo, above, prefers the
    /// main window's Praca.Linia and falls back to the login window's radio button; it gives false
    /// when neither window exists.
    /// </summary>
    private static bool WDemo => Glowne is MainWindow m && m.Praca.Glowna.Demo && !m.Praca.Biuro;

    /// <summary>Element okna głównego - tylko dla ścieżki na danych demo.</summary>
    private static FrameworkElement? WOknieGlownym(Func<MainWindow, FrameworkElement?> element)
        => WDemo ? element(Glowne!) : null;

    /// <summary>
    /// Scans the rows currently in WynikGrid and returns the first one that has a cell, in any
    /// column, holding a string exactly equal to konto. With "010-05", a row containing "010-05"
    /// matches, while one containing only "010-050" or "010-05 " does not. Without a main window,
    /// or without a match, the result is null.
    /// </summary>
    private static DataRowView? WierszRaportu(string konto)
        => Glowne?.WynikGrid.Items.OfType<DataRowView>()
            .FirstOrDefault(r => r.Row.ItemArray.Any(v => v is string s && s == konto));

    /// <summary>
    /// True only when the row exists and its WynikRaportu.KolumnaZaznaczenia cell holds a boxed
    /// bool true. A missing row, a DBNull cell or false all give false, so k-zaznacz stays
    /// unfinished until that cell is really set, whether by the user's check box or by the step's
    /// Wykonaj, which writes true into the same column.
    /// </summary>
    private static bool ZaznaczonyWRaporcie(string konto)
        => WierszRaportu(konto) is { } r && r[WynikRaportu.KolumnaZaznaczenia] is bool z && z;

    /// <summary>Czy okno główne pokazuje gotowy raport bilansu (nie pusty i nie surowe parametry).</summary>
    private static bool RaportBilansuPokazany
    {
        get
        {
            // Three conditions must all hold: the report tab is visible, a definition is selected,
            // and that definition has a parameter named WersjaBilansu. That parameter is how the
            // balance report is recognised here, both in this property and in k-raport.
            if (Glowne is { } m && m.ZakladkaRaport.IsVisible
                && m.RaportCombo.SelectedItem is DefinicjaRaportu d
                && d.Parametry.Any(p => p.Nazwa == "WersjaBilansu"))
            {
                // An empty grid counts as not shown. k-uruchom therefore cannot complete on a
                // report that returned no rows, and it additionally requires the 010-05 row to be
                // present.
                return m.WynikGrid.Items.Count > 0;
            }
            // Reached when any condition fails, for example no main window, the report tab hidden,
            // or the other report selected.
            return false;
        }
    }

    /// <summary>
    /// Returns the first entry in the operations tab's account list whose Konto equals the given
    /// number exactly. It is null when the tab is missing or the account is not in the list. That
    /// makes k-krok2 and k-ptaszek point nowhere until 010-05 appears there.
    /// </summary>
    private static KontoDoNadania? KontoKroku2(string konto)
        => Krok2?.KontaGrid.Items.OfType<KontoDoNadania>().FirstOrDefault(k => k.Konto == konto);

    /// <summary>
    /// Searches PolaDrzewo through Elementy.Potomek for a TreeViewItem whose DataContext is the
    /// PoleSprawozdania with that label. k-pozycja points at the item's header via
    /// Elementy.Naglowek and performs the step by setting IsSelected. Its Gotowe then checks
    /// PolaDrzewo.SelectedItem rather than the TreeViewItem itself.
    /// </summary>
    private static TreeViewItem? PozycjaDrzewa(string etykieta)
        => Elementy.Potomek<TreeViewItem>(Krok2?.PolaDrzewo, t =>
            t.DataContext is PoleSprawozdania pole && pole.Etykieta == etykieta);

    // Okna pokazywane dopiero po zapisie: potwierdzenie i lista operacji.
    private static PotwierdzenieOkno? Potwierdzenie => Elementy.Okno<PotwierdzenieOkno>();
    /// <summary>
    /// Like the other windows, both are looked up on each read, and the steps use their presence as
    /// state. Potwierdzenie appearing completes k-zapisz and k-cofnij, and its disappearance is
    /// half of each confirmation test. Podlaczenia appearing completes k-historia, and its closing
    /// completes k-zamknij.
    /// </summary>
    private static PodlaczeniaOkno? Podlaczenia => Elementy.Okno<PodlaczeniaOkno>();

    /// <summary>
    /// Wpisuje słowo potwierdzenia w oknie potwierdzenia i klika jego domyślny przycisk.
    /// </summary>
    private static void Potwierdz()
    {
        // Has no effect unless both the confirmation window and a TextBox inside it are found, so
        // Wykonaj on k-potwierdzam or k-cofnij-potwierdz does nothing before that window opens.
        if (Potwierdzenie is not { } okno || Elementy.Potomek<TextBox>(okno) is not { } pole)
        {
            return;
        }

        // The word comes from PotwierdzenieOkno.Slowo instead of a literal, so the text written
        // here follows whatever that window expects.
        pole.Text = PotwierdzenieOkno.Slowo;
        // The button is found by IsDefault, not by caption. If no button is marked default,
        // Kliknij receives null.
        Elementy.Kliknij(Elementy.Potomek<Button>(okno, b => b.IsDefault));
    }

    // Rok następny dla opisu znacznika „dotyczy lat następnych”.
    private static string RokNastepny => $"{DateTime.Today.Year + 1}";

    /// <summary>
    /// Kroki zaczynające ścieżkę na danych demo: wersja, jedna firma i „Pracuj na
    /// danych demonstracyjnych”.
    /// </summary>
    private static IEnumerable<Krok> DoDanychDemo(string prefiks) =>
    [
        new()
        {
            // Ids are built from the prefix, so "k" yields k-program, k-tryb and k-demo. All three
            // steps have Pomin returning WDemo, so once demo data is open they are all skipped,
            // for example when the path is started from the main window. The first step only
            // informs; k-tryb and k-demo can be performed for the user.
            Id = $"{prefiks}-program",
            Tytul = "Wersja programu",
            Cel = () => Logowanie?.KafelkiProgramu,
            Pomin = () => WDemo,
            Tresc = "Najpierw wybierasz, z jakim programem pracujesz: Rewizor GT / Navireo albo " +
                    "Rewizor nexo. Od kafelka zależy, jakie bazy program pokaże i jak zapisuje " +
                    "zmiany. Przewodnik użyje wersji, która jest zaznaczona - możesz ją teraz zmienić.",
        },
        new()
        {
            Id = $"{prefiks}-tryb",
            Tytul = "Jedna firma",
            Cel = () => Logowanie?.TrybPanel,
            Pomin = () => WDemo,
            Gotowe = () => Logowanie?.JednaFirmaRadio.IsChecked == true,
            Wykonaj = () =>
            {
                // If the login window is gone, nothing is set. Gotowe reads the same radio button,
                // so the step counts as done exactly when JednaFirmaRadio is checked.
                if (Logowanie is { } l)
                {
                    // k-demo later waits for WDemo, which requires Praca.Biuro to be false.
                    // Single-company mode therefore has to be chosen before the demo button in
                    // k-demo is pressed.
                    l.JednaFirmaRadio.IsChecked = true;
                }
            },
            Polecenie = "zaznacz „Jedna firma”.",
            Tresc = "„Biuro rachunkowe” to praca na wielu firmach naraz - ten sam raport i zapis " +
                    "firma po firmie. Przewodnik prowadzi po jednej firmie.",
        },
        new()
        {
            Id = $"{prefiks}-demo",
            Tytul = "Dane demonstracyjne",
            Cel = () => Logowanie?.DemoButton,
            Pomin = () => WDemo,
            Gotowe = () => WDemo,
            Wykonaj = () => Elementy.Kliknij(Logowanie?.DemoButton),
            Polecenie = "kliknij „Pracuj na danych demonstracyjnych”.",
            Tresc = "Na co dzień łączysz się tu z serwerem SQL, wybierasz firmę i operatora. " +
                    "Przewodnik pracuje na fikcyjnej firmie „Demo Handel sp. z o.o.” - działa wszystko, " +
                    "łącznie z zapisem, ale tylko w pamięci programu. Żadna baza nie jest używana.",
        },
    ];

    /// <summary>Przewodnik dla księgowej: raport → podłączenie konta do pozycji sprawozdania → historia i cofnięcie.</summary>
    private static IReadOnlyList<Krok> Ksiegowa()
    {
        // Liczba operacji w danych demo przed zapisem - punkt odniesienia dla kroku potwierdzenia
        // (sprawdza, czy zapis faktycznie się odbył).
        int operacje = 0;
        // The list below closes over the local operacje, so each call to Ksiegowa gets its own
        // counter shared by its steps. NaWejscie on k-zapisz and k-cofnij stores
        // DaneDemo.LiczbaOperacji. k-potwierdzam and k-cofnij-potwierdz finish only when the
        // confirmation window has closed and the count has grown. With 3 operations stored on
        // entry, a confirmed save makes 4, and 4 > 3 completes the step; closing with Wróć leaves
        // 3, so the step stays open. Re-storing on entry to k-cofnij keeps the save's own
        // operation from completing the undo confirmation.
        return
        [
            new()
            {
                // A null Cel means the opening step points at no control. After it come the
                // spread-in demo-entry steps, and everything after those assumes a demo main
                // window, because WOknieGlownym returns null for main-window targets otherwise.
                // Steps with Tekst lambdas, such as k-parametry, k-funkcja and k-koniec, read Nexo
                // each time the lambda runs, so their wording follows the program line currently
                // chosen.
                Id = "k-start",
                Tytul = "Przewodnik dla księgowej",
                Cel = null,
                Tresc = "Przejdziemy cały proces: raport kont, które nie trafiają do bilansu, " +
                        "nadanie kontu pozycji w sprawozdaniu, zapis - i na koniec cofnięcie tej zmiany.\n\n" +
                        "„Dalej” - następny krok, „Wstecz” - poprzedni, × - koniec. Gdy krok czeka " +
                        "na Twój ruch, możesz też kliknąć „Zrób to za mnie”.",
            },
            .. DoDanychDemo("k"),
            new()
            {
                Id = "k-pasek",
                Tytul = "Na czym pracujesz",
                Cel = () => WOknieGlownym(m => m.PasekKontekstu),
                Tresc = "Ciemny pasek jest zawsze widoczny: program, serwer, firma, baza i operator. " +
                        "Zanim cokolwiek zapiszesz, rzuć na niego okiem - to najprostsza ochrona przed " +
                        "pracą w złej firmie. Tu widać „DEMO”.",
            },
            new()
            {
                Id = "k-raport",
                Tytul = "Krok 1: raport",
                Cel = () => WOknieGlownym(m => m.RaportCombo),
                Gotowe = () => Glowne?.RaportCombo.SelectedItem is DefinicjaRaportu d
                               && d.Parametry.Any(p => p.Nazwa == "WersjaBilansu"),
                Wykonaj = () =>
                {
                    // Does nothing without a main window. The balance report is chosen by the same
                    // WersjaBilansu test that Gotowe and RaportBilansuPokazany use, so performing
                    // the step always satisfies its own completion check when such a definition
                    // exists.
                    if (Glowne is { } m)
                    {
                        // Takes the first matching definition in combo order. If none has that
                        // parameter, FirstOrDefault gives null, the selection is cleared and the
                        // step stays unfinished. Later steps follow the same pattern of writing
                        // model state directly: k-zaznacz sets the row's selection cell, k-ptaszek
                        // sets Zaznaczone, and k-funkcja assigns the value "SaldoWn", which its
                        // Gotowe compares against.
                        m.RaportCombo.SelectedItem = m.RaportCombo.Items.OfType<DefinicjaRaportu>()
                            .FirstOrDefault(d => d.Parametry.Any(p => p.Nazwa == "WersjaBilansu"));
                    }
                },
                Polecenie = "wybierz „Konta niepodłączone do bilansu”.",
                Tresc = "Program ma dwa raporty: konta niepodłączone do bilansu i do rachunku zysków i " +
                        "strat. Raport tylko czyta dane - niczego nie zmienia w bazie.",
            },
            new()
            {
                Id = "k-parametry",
                Tytul = "Parametry",
                Cel = () => WOknieGlownym(m => m.ParametryPanel),
                Tekst = () => Nexo
                    ? "Rok obrotowy (okres obrachunkowy), wersja bilansu i definicja składników. " +
                      "Domyślnie „według parametrów okresu” - czyli tak, jak firma ma ustawione w " +
                      "Rewizorze nexo. Zwykle nic tu nie zmieniasz."
                    : "Rok obrotowy i wersja bilansu: zwykły, dla jednostek mikro albo dla małych " +
                      "jednostek - ta, której firma używa w Rewizorze. Program podpowiada bieżący rok.",
            },
            new()
            {
                Id = "k-uruchom",
                Tytul = "Uruchom raport",
                Cel = () => WOknieGlownym(m => m.UruchomButton),
                Gotowe = () => RaportBilansuPokazany && WierszRaportu(KontoPrzyklad) is not null,
                Wykonaj = () => Elementy.Kliknij(Glowne?.UruchomButton),
                Polecenie = "kliknij „Uruchom raport”.",
                Tresc = "Raport liczy się w kilka sekund (na danych demo - od razu).",
            },
            new()
            {
                Id = "k-wynik",
                Tytul = "Wynik i statusy",
                Cel = () => WOknieGlownym(m => m.WynikGrid),
                DymekNad = () => Glowne?.PanelRaportu,
                Tresc = "Na liście są konta bez własnego podłączenia do bilansu - każdy poziom konta osobno. " +
                        "Najważniejsza jest kolumna Status:\n" +
                        "• niepodłączone - konto nie trafia do bilansu; trzeba mu nadać pozycję,\n" +
                        "• dziedziczy - samo konto nie jest podłączone, ale jego analityki tak (np. 010) - zwykle nic nie robisz,\n" +
                        "• ujęte przez konto nadrzędne - liczy się przez syntetykę (np. 130-01 przez 130) - tego też nie podłączaj.\n" +
                        "Podłączenie konta „dziedziczy” albo „ujęte…” w całości zdublowałoby kwoty - " +
                        "program ostrzega przed takim zapisem.",
            },
            new()
            {
                Id = "k-filtr",
                Tytul = "Filtr i wyszukiwanie",
                Cel = () => WOknieGlownym(m => m.StatusFiltrCombo),
                Tresc = "Filtr statusu i pole „Szukaj w wyniku…” zawężają listę - np. tylko " +
                        "„niepodłączone”. „Eksport XLSX” zapisuje do Excela to, co widać.",
            },
            new()
            {
                Id = "k-zaznacz",
                Tytul = "Zaznacz konto 010-05",
                Cel = () => WierszRaportu(KontoPrzyklad) is { } w
                    ? Glowne?.WynikGrid.ItemContainerGenerator.ContainerFromItem(w) as FrameworkElement
                    : null,
                Gotowe = () => ZaznaczonyWRaporcie(KontoPrzyklad),
                Wykonaj = () => { if (WierszRaportu(KontoPrzyklad) is { } w) { w[WynikRaportu.KolumnaZaznaczenia] = true; } },
                Polecenie = "zaznacz kratkę na początku wiersza 010-05.",
                Tresc = "Konto 010-05 „Inne środki trwałe” ma status „niepodłączone” - jego saldo nie " +
                        "trafia do bilansu. Zaznaczone konta przechodzą do kroku 2. Można zaznaczyć " +
                        "wiele naraz („Zaznacz widoczne”).",
            },
            new()
            {
                Id = "k-dalej",
                Tytul = "Do kroku 2",
                Cel = () => WOknieGlownym(m => m.DalejButton),
                Gotowe = () => Krok2?.IsVisible == true,
                Wykonaj = () => Elementy.Kliknij(Glowne?.DalejButton),
                Polecenie = "kliknij „Dalej: umiejscowienie 1 zaznaczonego konta →”.",
                Tresc = "Przechodzimy do nadawania miejsca w sprawozdaniu. Nic się jeszcze nie zapisuje.",
            },
            new()
            {
                Id = "k-krok2",
                Tytul = "Krok 2: umiejscowienie",
                Cel = () => KontoKroku2(KontoPrzyklad) is not null ? Krok2?.KontaGrid : null,
                DymekNad = () => Krok2?.KontaGrid,
                Tresc = "Po lewej konta z raportu, po prawej drzewo pozycji sprawozdania - tak jak w " +
                        "oknie „Definiuj” Rewizora. Pasek u góry mówi, które sprawozdanie i rok edytujesz.",
            },
            new()
            {
                Id = "k-ptaszek",
                Tytul = "Ptaszek przy koncie",
                Cel = () => KontoKroku2(KontoPrzyklad) is { } k
                    ? Krok2?.KontaGrid.ItemContainerGenerator.ContainerFromItem(k) as FrameworkElement
                    : null,
                Gotowe = () => KontoKroku2(KontoPrzyklad)?.Zaznaczone == true,
                Wykonaj = () => { if (KontoKroku2(KontoPrzyklad) is { } k) { k.Zaznaczone = true; } },
                Polecenie = "zaznacz ptaszkiem konto 010-05.",
                Tresc = "Ptaszek mówi, którym kontom „Przypisz” nada pozycję. Konta, które idą do tej " +
                        "samej pozycji, możesz zaznaczyć razem.",
            },
            new()
            {
                Id = "k-pozycja",
                Tytul = "Pozycja w bilansie",
                Cel = () => PozycjaDrzewa(PozycjaPrzyklad) is { } t ? Elementy.Naglowek(t) : null,
                Gotowe = () => Krok2?.PolaDrzewo.SelectedItem is PoleSprawozdania p
                               && p.Etykieta == PozycjaPrzyklad,
                Wykonaj = () => { if (PozycjaDrzewa(PozycjaPrzyklad) is { } t) { t.IsSelected = true; } },
                Polecenie = $"kliknij w drzewie „e) {PozycjaPrzyklad}”.",
                Tresc = "Aktywa › A. Aktywa trwałe › II. Rzeczowe aktywa trwałe › 1. Środki trwałe › e) " +
                        "inne środki trwałe. Szare pozycje to sumy - nie przyjmują kont.",
            },
            new()
            {
                Id = "k-funkcja",
                Tytul = "Funkcja",
                Cel = () => Krok2?.FunkcjaCombo,
                Gotowe = () => Krok2?.FunkcjaCombo.SelectedValue as string == "SaldoWn",
                Wykonaj = () => { if (Krok2 is { } k) { k.FunkcjaCombo.SelectedValue = "SaldoWn"; } },
                Polecenie = "wybierz „Saldo Wn”.",
                Tekst = () => "Funkcja mówi, jaką wartość konta bierze pozycja. W bilansie zwykle " +
                              "Saldo Wn (aktywa) albo Saldo Ma (pasywa); konta rozrachunkowe bywają w dwóch " +
                              "pozycjach. " +
                              (Nexo ? "W Rewizorze nexo w bilansie są Saldo Wn i Saldo Ma, w RZiS dochodzą " +
                                      "Saldo WnBKZWF i Saldo MaBKZWF. "
                                    : "W RZiS zwykle Obroty narastająco Wn / Ma. ") +
                              "Program nigdy nie wybiera funkcji sam - za każdym razem robisz to świadomie.",
            },
            new()
            {
                Id = "k-korygujaco",
                Tytul = "Korygująco",
                Cel = () => Krok2?.KorygujacoCheck,
                Tresc = "„Korygująco” odejmuje wartość konta od pozycji zamiast ją dodawać - np. " +
                        "umorzenie środków trwałych. Dla 010-05 zostaw puste.",
            },
            new()
            {
                Id = "k-przypisz",
                Tytul = "Przypisz",
                Cel = () => Krok2?.PrzypiszButton,
                Gotowe = () => KontoKroku2(KontoPrzyklad)?.Pole is not null,
                Wykonaj = () => Elementy.Kliknij(Krok2?.PrzypiszButton),
                Polecenie = "kliknij „Przypisz zaznaczonym kontom (1)”.",
                Tresc = "„Przypisz” ustawia pozycję i funkcję na liście - w bazie jeszcze nic " +
                        "się nie zmienia. Wybór widać w kolumnach „Pozycja w sprawozdaniu” i „Funkcja”; " +
                        "pomyłkę poprawisz w wierszu albo „Wyczyść przypisanie”.",
            },
            new()
            {
                Id = "k-lata",
                Tytul = "Lata następne",
                Cel = () => Krok2?.LataNastepneCheck,
                Tresc = "Rewizor trzyma umiejscowienie osobno dla każdego roku. Ten znacznik zapisze to " +
                        $"samo także w latach następnych (w demo: {RokNastepny}). Konta, których w danym " +
                        "roku nie ma w planie kont, są pomijane z wyjaśnieniem. Teraz go nie zaznaczaj.",
            },
            new()
            {
                Id = "k-zapisz",
                Tytul = "Zapisz",
                Cel = () => Krok2?.ZapiszButton,
                NaWejscie = () => operacje = DaneDemo.LiczbaOperacji,
                Gotowe = () => Potwierdzenie is not null,
                Wykonaj = () => Elementy.Kliknij(Krok2?.ZapiszButton),
                Polecenie = "kliknij „Zapisz umiejscowienie (1)…”.",
                Tresc = "Zapis najpierw pokaże, co dokładnie się zmieni.",
            },
            new()
            {
                Id = "k-lista-zmian",
                Tytul = "Lista zmian",
                Cel = () => Elementy.Potomek<System.Windows.Controls.ListBox>(Potwierdzenie),
                GdyBrakCelu = "k-zapisz",
                Tresc = "Okno potwierdzenia: lista „konto → pozycja · funkcja”. Czerwona ramka pojawia " +
                        "się, gdy zapis grozi zdublowaniem kwot (konto „dziedziczy”, „ujęte przez konto " +
                        "nadrzędne” albo konto razem ze swoją analityką). „Wróć” zamyka okno bez zapisu.",
            },
            new()
            {
                Id = "k-potwierdzam",
                Tytul = "POTWIERDZAM",
                Cel = () => Elementy.Potomek<TextBox>(Potwierdzenie),
                Przyciemnij = false,
                GdyBrakCelu = "k-zapisz",
                Gotowe = () => Potwierdzenie is null && DaneDemo.LiczbaOperacji > operacje,
                Wykonaj = Potwierdz,
                Polecenie = "wpisz POTWIERDZAM i naciśnij Enter (albo kliknij „Zapisz”).",
                Tresc = "Ostatnia kontrola przed zmianą w bazie: słowo POTWIERDZAM " +
                        "(wielkość liter bez znaczenia). W trybie biura wpisuje się liczbę firm.",
            },
            new()
            {
                Id = "k-po-zapisie",
                Tytul = "Zapisane",
                Cel = () => WOknieGlownym(m => m.WynikGrid.IsVisible ? m.WynikGrid : null),
                DymekNad = () => Glowne?.PanelRaportu,
                Tresc = "Program sam wrócił do raportu i przeliczył go - konta 010-05 już na liście " +
                        "nie ma, bo ma miejsce w bilansie. Na prawdziwej bazie zmiana jest od razu widoczna " +
                        "w Rewizorze (Definiuj sprawozdanie).",
            },
            new()
            {
                Id = "k-blokada",
                Tytul = "Gdy zapis się nie uda",
                Tresc = "Jeśli ktoś ma otwarte w Rewizorze okno „Definiuj” tego sprawozdania, program nic nie " +
                        "zapisze i powie, kto blokuje: stanowisko, użytkownik i od kiedy. To celowe - " +
                        "program używa tego samego zabezpieczenia co Rewizor. Poproś o zamknięcie „Definiuj” " +
                        "na tym stanowisku i zapisz ponownie - przypisania na liście zostają.",
            },
            new()
            {
                Id = "k-historia",
                Tytul = "Historia zmian",
                Cel = () => WOknieGlownym(m => m.PodlaczeniaButton),
                Gotowe = () => Podlaczenia is not null,
                Wykonaj = () => Elementy.Kliknij(Glowne?.PodlaczeniaButton),
                Polecenie = "kliknij „Podłączenia konta i historia (cofanie)…”.",
                Tresc = "Każda zmiana zrobiona programem trafia do historii - i każdą można cofnąć.",
            },
            new()
            {
                Id = "k-operacja",
                Tytul = "Wybierz operację",
                Cel = () => Elementy.Potomek<System.Windows.Controls.ListBox>(Podlaczenia),
                GdyBrakCelu = "k-historia",
                Gotowe = () => Elementy.Potomek<System.Windows.Controls.ListBox>(Podlaczenia)
                                   ?.SelectedItem is OperacjaUmiejscowienia { CofnietaPrzez: null },
                Wykonaj = () =>
                {
                    // Finds the history window's ListBox anew each time; without the window or the
                    // list, nothing is selected. This step and k-cofnij name k-historia in
                    // GdyBrakCelu, the step that opens that window.
                    if (Elementy.Potomek<System.Windows.Controls.ListBox>(Podlaczenia) is { } lb)
                    {
                        // Selects the last operation in list order whose CofnietaPrzez is null,
                        // meaning it is not yet undone. Gotowe accepts any such selection, not
                        // only this one. If every listed operation is already undone, null is
                        // assigned and the step stays unfinished until the user picks one.
                        lb.SelectedItem = lb.Items.OfType<OperacjaUmiejscowienia>()
                            .LastOrDefault(o => o.CofnietaPrzez is null);
                    }
                },
                Polecenie = "kliknij operację na liście historii.",
                Tresc = "Na dole historia: kiedy, co (dodanie / usunięcie), ile wierszy, sprawozdanie i " +
                        "operator. U góry można wpisać numer konta i zobaczyć wszystkie jego podłączenia - " +
                        "z możliwością usunięcia.",
            },
            new()
            {
                Id = "k-cofnij",
                Tytul = "Cofnij",
                Cel = () => Elementy.Przycisk(Podlaczenia, "Cofnij"),
                GdyBrakCelu = "k-historia",
                NaWejscie = () => operacje = DaneDemo.LiczbaOperacji,
                Gotowe = () => Potwierdzenie is not null,
                Wykonaj = () => Elementy.Kliknij(Elementy.Przycisk(Podlaczenia, "Cofnij")),
                Polecenie = "kliknij „Cofnij zaznaczoną operację…”.",
                Tresc = "Cofamy właśnie zrobiony zapis.",
            },
            new()
            {
                Id = "k-cofnij-potwierdz",
                Tytul = "Potwierdź cofnięcie",
                Cel = () => Elementy.Potomek<TextBox>(Potwierdzenie),
                Przyciemnij = false,
                GdyBrakCelu = "k-cofnij",
                Gotowe = () => Potwierdzenie is null && DaneDemo.LiczbaOperacji > operacje,
                Wykonaj = Potwierdz,
                Polecenie = "wpisz POTWIERDZAM i naciśnij Enter.",
                Tresc = "Cofnięcie też wymaga potwierdzenia i też trafia do historii - więc i je można " +
                        "odwrócić. Program cofa tylko wiersze, których nikt w międzyczasie nie zmienił w Rewizorze.",
            },
            new()
            {
                Id = "k-zamknij",
                Tytul = "Zamknij okno",
                Cel = () => Elementy.Przycisk(Podlaczenia, "Zamknij"),
                Gotowe = () => Podlaczenia is null,
                Wykonaj = () => Podlaczenia?.Close(),
                Polecenie = "kliknij „Zamknij”.",
                Tresc = "Operacja ma teraz dopisek COFNIĘTA, a pod nią jest operacja cofnięcia. " +
                        "Po zamknięciu okna raport policzy się od nowa.",
            },
            new()
            {
                Id = "k-koniec",
                Tytul = "Gotowe",
                Cel = () => WOknieGlownym(m => m.PomocButton),
                Tekst = () => "Konto 010-05 znów jest w raporcie - cofnęliśmy zapis. Tak samo pracujesz z rachunkiem " +
                              "zysków i strat: raport „Konta niepodłączone do rachunku zysków i strat”, funkcje " +
                              (Nexo ? "Saldo WnBKZWF / Saldo MaBKZWF. " : "Obroty narastająco Wn / Ma. ") +
                              "Instrukcja jest pod przyciskiem „Pomoc”, a przewodnik uruchomisz ponownie " +
                              "w każdej chwili. Dane demo wracają do stanu początkowego przy następnym " +
                              "„Pracuj na danych demonstracyjnych”.",
            },
        ];
    }

    /// <summary>Przewodnik dla administratora IT: wymagania, połączenie, licencja i to, co program zostawia na stanowisku.</summary>
    private static IReadOnlyList<Krok> AdministratorIT() =>
    [
        new()
        {
            // Unlike Ksiegowa, this path has no captured state and does not use DoDanychDemo. Most
            // steps only point at a login-window control, with no completion test, and several
            // offer a Kopiuj value. a-demo is the only step with Wykonaj. a-operator targets
            // OperatorCombo while JednaFirmaPanel is visible and TrybPanel otherwise. a-pasek and
            // a-dziennik reach the main window only through WOknieGlownym, so they point nowhere
            // outside demo mode.
            Id = "a-start",
            Tytul = "Przewodnik dla administratora IT",
            Cel = null,
            Tresc = "Czego program potrzebuje od strony technicznej: połączenie z SQL Server, " +
                    "konto i uprawnienia, licencja - i co zostawia na komputerze. Zaczynamy " +
                    "w oknie logowania; niczego nie trzeba wpisywać.",
        },
        new()
        {
            Id = "a-wymagania",
            Tytul = "Wymagania",
            Cel = null,
            Tresc = "Windows 10 / 11, 64-bit. Program to jeden plik RewizorSerwis.exe - bez " +
                    "instalacji i bez .NET (jest w środku). Aktualizacja to podmiana pliku. Działa " +
                    "na prawach zwykłego użytkownika; swoje pliki trzyma w profilu użytkownika " +
                    "(%LOCALAPPDATA%\\Nordvale\\RewizorSerwis).",
        },
        new()
        {
            Id = "a-program",
            Tytul = "Wersja programu",
            Cel = () => Logowanie?.KafelkiProgramu,
            Tresc = "Rewizor GT / Navireo - bazy linii InsERT GT (rozpoznawane po właściwościach " +
                    "rozszerzonych bazy), Rewizor nexo - bazy nexo (schemat ModelDanychContainer). " +
                    "Licencja może obejmować jedną albo obie wersje.",
        },
        new()
        {
            Id = "a-serwer",
            Tytul = "Serwer SQL",
            Cel = () => Logowanie?.PolaczeniePanel,
            NaWejscie = () =>
            {
                // The visibility check makes entry repeatable. The toggle is clicked only while
                // the panel is hidden, so coming back to this step with Wstecz does not click it a
                // second time.
                if (Logowanie is { } l && l.PolaczeniePanel.Visibility != Visibility.Visible)
                {
                    // The panel is opened through its toggle rather than by setting Visibility, so
                    // whatever the login window does on that click runs as well.
                    Elementy.Kliknij(l.PolaczenieToggle);
                }
            },
            Tresc = "Lista serwerów to instancje z rejestru tego komputera; „Szukaj serwerów w " +
                    "sieci” odpytuje usługę SQL Browser (UDP 1434). Gdy serwera nie widać, wpisz " +
                    "nazwę ręcznie - tak jak w programie InsERT: KOMPUTER\\INSTANCJA albo adres,port.",
        },
        new()
        {
            Id = "a-konto",
            Tytul = "Konto Windows albo login SQL",
            Cel = () => Logowanie?.AutentykacjaWindowsCheck,
            Tresc = "Logowanie kontem Windows (zalecane w domenie) albo loginem SQL. Program nie " +
                    "sprawdza haseł operatorów InsERT - dostęp do bazy chroni właśnie konto SQL. " +
                    "Zalecamy osobny login (albo grupę Windows) dla Rewizor Serwis, nie sa.",
        },
        new()
        {
            Id = "a-uprawnienia",
            Tytul = "Uprawnienia w bazie firmy",
            Cel = () => Logowanie?.LoginSqlBox,
            Tresc = "Raport tylko czyta (db_datareader); każde zapytanie idzie w transakcji, która " +
                    "jest zawsze wycofywana.\n" +
                    "Krok 2 zapisuje definicje sprawozdań tak jak okno „Definiuj” Rewizora: " +
                    "GT / Navireo - sf_Definicja, blokada w ins_blokada, procedura dbo.spIdentyfikator; " +
                    "nexo - tabele definicji sprawozdań finansowych i NaglowkiEncji.\n" +
                    "Najprościej: db_datareader + db_datawriter + EXECUTE w bazach firm. Licencja " +
                    "„tylko raporty” wystarczy z samym odczytem.",
        },
        new()
        {
            Id = "a-szyfrowanie",
            Tytul = "Szyfrowanie i certyfikat",
            Cel = () => Logowanie?.CertyfikatCheck,
            Tresc = "Połączenie z SQL Server jest zawsze szyfrowane. „Sprawdzaj certyfikat serwera” " +
                    "dodatkowo weryfikuje jego tożsamość - włącz, gdy serwer ma certyfikat z zaufanego " +
                    "urzędu. Instancje InsERT mają zwykle certyfikat samopodpisany i przy tej opcji " +
                    "się nie połączą.",
        },
        new()
        {
            Id = "a-polacz",
            Tytul = "Połącz",
            Cel = () => Logowanie?.PolaczButton,
            Tresc = "„Połącz” sprawdza połączenie i wyszukuje na serwerze bazy wybranej wersji programu. " +
                    "Bazy InsERT, na których nie da się pracować (np. Rachmistrz, firma bez ksiąg " +
                    "rachunkowych), są w podpowiedzi listy - z powodem.",
        },
        new()
        {
            Id = "a-tryb",
            Tytul = "Jedna firma albo biuro",
            Cel = () => Logowanie?.TrybPanel,
            Tresc = "Biuro rachunkowe to wiele firm z jednego serwera naraz (osobna opcja licencji). " +
                    "W GT / Navireo przy każdej firmie wybiera się wersję bilansu - Rewizor nie " +
                    "zapisuje jej w bazie.",
        },
        new()
        {
            Id = "a-operator",
            Tytul = "Operator",
            Cel = () => Logowanie?.JednaFirmaPanel.IsVisible == true ? Logowanie.OperatorCombo : Logowanie?.TrybPanel,
            Tresc = "Operator jest podpisem w historii i dzienniku. Hasła operatora program nie sprawdza: " +
                    "format haseł InsERT jest nieudokumentowany, a kto ma login SQL, i tak ma dostęp " +
                    "do bazy. Dlatego tak ważne jest osobne konto SQL.",
        },
        new()
        {
            Id = "a-zapamietaj",
            Tytul = "Zapamiętane połączenie",
            Cel = () => Logowanie?.ZapamietajCheck,
            Kopiuj = () => @"HKEY_CURRENT_USER\Software\Nordvale\RewizorSerwis",
            Tresc = "Serwer, login i hasło SQL, firma i operator trafiają do rejestru użytkownika " +
                    "(HKCU\\Software\\Nordvale\\RewizorSerwis), zaszyfrowane DPAPI - odczyta je tylko to " +
                    "konto Windows na tym komputerze. Hasło operatora nie jest zapisywane nigdy.",
        },
        new()
        {
            Id = "a-licencja",
            Tytul = "Licencja",
            Cel = () => Logowanie?.LicencjaPanel,
            Kopiuj = () => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "Nordvale", "RewizorSerwis"),
            Tresc = "Licencja to podpisany plik .rslic od Nordvale: wersje programu, biuro, NIP-y firm, " +
                    "zakres (raporty albo pełna) i termin. Program szuka pliku licencja.rslic obok " +
                    "exe, w %ProgramData%\\Nordvale\\RewizorSerwis (dla wszystkich użytkowników) i w " +
                    "profilu użytkownika. Przy wdrożeniu na wielu stanowiskach połóż go w %ProgramData% " +
                    "- „Kopiuj” daje tę ścieżkę.",
        },
        new()
        {
            Id = "a-demo",
            Tytul = "Okno główne",
            Cel = () => Logowanie?.DemoButton,
            Gotowe = () => WDemo,
            Wykonaj = () =>
            {
                // Without the login window nothing happens. Gotowe waits for WDemo, so the step
                // simply stays open.
                if (Logowanie is not { } l)
                {
                    return;
                }

                // This path has no separate single-company step. WDemo, which completes this step,
                // needs Praca.Biuro to be false, so the radio is set here before the button is
                // pressed.
                l.JednaFirmaRadio.IsChecked = true;
                // This is the same demo button k-demo presses in the accountant path. Wszystkie
                // below passes the method groups Ksiegowa and AdministratorIT, not finished lists,
                // so each path's steps, including Ksiegowa's counter, are built by calling its
                // method. The list order there is the order of the buttons on the selection
                // screen.
                Elementy.Kliknij(l.DemoButton);
            },
            Polecenie = "kliknij „Pracuj na danych demonstracyjnych”.",
            Tresc = "Bez serwera i bez licencji działa tryb demonstracyjny - zajrzyjmy do okna głównego.",
        },
        new()
        {
            Id = "a-pasek",
            Tytul = "Pasek kontekstu",
            Cel = () => WOknieGlownym(m => m.PasekKontekstu),
            Tresc = "Program, serwer, firma, baza, operator - zawsze na wierzchu. Dymek po najechaniu " +
                    "pokazuje wersję SQL Server i sposób logowania. W pracy na bazie obok jest naklejka " +
                    "licencji: PEŁNA albo RAPORTY.",
        },
        new()
        {
            Id = "a-dziennik",
            Tytul = "Dziennik techniczny",
            Cel = () => WOknieGlownym(m => m.DziennikButton),
            Kopiuj = () => Log.Katalog,
            Tresc = "Jeden plik na dzień (RRRR-MM-DD.log); pliki starsze niż 60 dni " +
                    "program usuwa sam przy starcie. " +
                    "Są tu połączenia, błędy z pełnym opisem i każda zmiana w definicjach sprawozdań - " +
                    "konto po koncie, z operatorem, kontem Windows i nazwą komputera. Haseł w dzienniku nie ma nigdy.",
        },
        new()
        {
            Id = "a-operacje",
            Tytul = "Historia operacji",
            Kopiuj = () => DziennikOperacji.Katalog,
            Tresc = "Historia zmian do „Cofnij”: katalog operacje obok dziennika, jeden plik JSON na " +
                    "serwer i bazę. Nie czyść go - usunięcie pliku to utrata możliwości cofnięcia zmian " +
                    "zrobionych programem. Dane demo nie zapisują tu niczego.",
        },
        new()
        {
            Id = "a-diagnostyka",
            Tytul = "Diagnostyka dla serwisu",
            Kopiuj = () => "RewizorSerwis.exe --diagnostyka serwer=.\\INSERTGT",
            Tresc = "Na prośbę serwisu Nordvale: RewizorSerwis.exe --diagnostyka serwer=KOMPUTER\\INSTANCJA " +
                    "[login=… haslo=…] [certyfikat]. Bez okna: łączy się, rozpoznaje bazy, uruchamia " +
                    "raporty na każdej firmie (tylko odczyt) i zapisuje wynik w logi\\diagnostyka.txt - " +
                    "ten plik odsyłasz do serwisu. Bez login= używa konta Windows.",
        },
        new()
        {
            Id = "a-koniec",
            Tytul = "Podsumowanie",
            Cel = null,
            Tresc = "Jeden plik exe, połączenie zawsze szyfrowane, dostęp chroniony kontem SQL, licencja " +
                    "w pliku .rslic. Na komputerze " +
                    "zostają: zapamiętane połączenie w HKCU (DPAPI), dziennik techniczny (60 dni) i historia " +
                    "operacji. Przy zgłoszeniu do serwisu przydadzą się plik dziennika z dnia problemu " +
                    "i wynik --diagnostyka.",
        },
    ];

    /// <summary>Wszystkie ścieżki - kolejność = kolejność przycisków na ekranie wyboru.</summary>
    public static IReadOnlyList<Sciezka> Wszystkie { get; } =
    [
        new("ksiegowa", "Księgowa",
            "Raport kont niepodłączonych do bilansu, nadanie kontu pozycji w sprawozdaniu, zapis z " +
            "potwierdzeniem, historia i cofnięcie zmiany.",
            "\uE8EF", Ksiegowa, false),
        new("it", "Administrator IT",
            "Wymagania, połączenie z SQL Server, konto i uprawnienia, szyfrowanie, licencja oraz co " +
            "program zapisuje na komputerze (rejestr, dziennik, historia).",
            "\uE7EF", AdministratorIT, true),
    ];
}
