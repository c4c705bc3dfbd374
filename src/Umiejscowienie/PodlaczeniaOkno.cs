/*
 * Shows how one account is linked into a report, with one check box per link, and lists the base's
 * operation history. The Loaded event and the "Pokaż" button both call WczytajAsync, which reloads
 * the links for the typed account through RepozytoriumSprawozdania and the history through
 * DziennikOperacji. Removing and undoing first ask for confirmation in PotwierdzenieOkno, then run
 * inside ZapiszAsync. ZapiszAsync disables the window during the write, puts the result text in
 * the status line and reloads both lists while keeping that text. Zmieniono becomes true after a
 * removal that removed something or after any undo, so the caller knows to recompute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>Podłączenia konta w sprawozdaniu (z usuwaniem) i historia operacji bazy (z cofaniem).
/// Każdy zapis wymaga potwierdzenia i trafia do dziennika operacji.</summary>
public sealed class PodlaczeniaOkno : Window
{
    private readonly Sesja _sesja;
    private readonly KontekstSprawozdania _kontekst;
    /// <summary>
    /// Maps a field id to its report field for readable positions; ids missing from it fall back to
    /// "pozycja n" in Sciezka.
    /// </summary>
    private readonly Dictionary<int, PoleSprawozdania> _pola;
    private readonly TextBox _konto;
    /// <summary>
    /// Holds either one CheckBox per definition, with the DefinicjaKonta in Tag, or a single hint
    /// TextBlock when there are none.
    /// </summary>
    private readonly StackPanel _definicje;
    private readonly ListBox _historia;
    private readonly Button _usun, _cofnij;
    /// <summary>
    /// Shows write results and errors; ZapiszAsync restores its text after the reload that follows
    /// a write.
    /// </summary>
    private readonly TextBlock _status;

    /// <summary>Czy cokolwiek zapisano - wtedy wywołujący liczy raport od nowa.</summary>
    public bool Zmieniono { get; private set; }

    public PodlaczeniaOkno(Window? wlasciciel, Sesja sesja, KontekstSprawozdania kontekst,
        Dictionary<int, PoleSprawozdania> pola, string konto)
    {
        _sesja = sesja;
        _kontekst = kontekst;
        _pola = pola;
        Owner = wlasciciel;
        Title = "Podłączenia konta i historia";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        // Caps the auto-height window at 60 units below the work area, so tall content cannot push
        // it off screen.
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        // CenterOwner needs an owner, so without one the window is centred on the screen.
        WindowStartupLocation = wlasciciel is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("Brush.Canvas");

        var glowa = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        glowa.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Text.Display"), FontSize = 19 });
        glowa.Children.Add(new TextBlock
        {
            Text = $"{kontekst.NazwaSprawozdania} · {kontekst.OpisRoku} · baza {sesja.Podmiot.Baza}",
            Style = (Style)FindResource("Text.Muted"),
            Margin = new Thickness(0, 6, 0, 0),
        });

        glowa.Children.Add(new TextBlock { Text = "Konto", Style = (Style)FindResource("Text.Label"), Margin = new Thickness(0, 14, 0, 0) });
        var wiersz = new DockPanel();
        // IsDefault: Enter in the account box shows its links.
        var pokaz = new Button { Content = "Pokaż", Style = (Style)FindResource("Button.Secondary"), IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        // The handler awaits WczytajAsync, which catches its own exceptions, so nothing escapes
        // into the event.
        pokaz.Click += async (_, _) => await WczytajAsync();
        DockPanel.SetDock(pokaz, Dock.Right);
        wiersz.Children.Add(pokaz);
        // Starts with the caller's account; the Loaded handler then shows its links at once.
        _konto = new TextBox { Text = konto, Style = (Style)FindResource("TextBox.Minimal"), Height = (double)FindResource("Wysokosc.Pola") };
        wiersz.Children.Add(_konto);
        glowa.Children.Add(wiersz);

        // Check boxes, not a ListBox: the guide finds the history as the window's first ListBox.
        _definicje = new StackPanel();
        // Up to 200 units of links, with a scroll bar only when they overflow.
        glowa.Children.Add(new ScrollViewer
        {
            Content = _definicje,
            MaxHeight = 200,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 0),
        });
        _usun = new Button
        {
            Content = "Usuń zaznaczone podłączenia…",
            Style = (Style)FindResource("Button.Secondary"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        _usun.Click += async (_, _) => await UsunAsync();
        glowa.Children.Add(_usun);

        glowa.Children.Add(new TextBlock { Text = "Historia operacji", Style = (Style)FindResource("Text.Label"), Margin = new Thickness(0, 16, 0, 0) });
        _historia = new ListBox
        {
            MaxHeight = 220,
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = (Brush)FindResource("Brush.Line"),
        };
        // A new selection re-checks whether the selected operation can still be undone.
        _historia.SelectionChanged += (_, _) => AktualizujPrzyciski();
        glowa.Children.Add(_historia);

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)FindResource("Text.Caption"), Margin = new Thickness(0, 10, 0, 0) };
        glowa.Children.Add(_status);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        _cofnij = new Button { Content = "Cofnij zaznaczoną operację…", Style = (Style)FindResource("Button.Secondary") };
        _cofnij.Click += async (_, _) => await CofnijAsync();
        // IsCancel lets Escape close the window too.
        var zamknij = new Button { Content = "Zamknij", Style = (Style)FindResource("Button.Primary"), IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
        zamknij.Click += (_, _) => Close();
        przyciski.Children.Add(_cofnij);
        przyciski.Children.Add(zamknij);
        glowa.Children.Add(przyciski);

        Content = glowa;
        Loaded += async (_, _) => await WczytajAsync();
    }

    /// <summary>
    /// OfType skips the hint TextBlock, and every CheckBox comes from WczytajAsync with a
    /// DefinicjaKonta in Tag, so the cast holds.
    /// </summary>
    private List<DefinicjaKonta> Zaznaczone =>
        _definicje.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (DefinicjaKonta)c.Tag).ToList();

    /// <summary>
    /// Example: id 7 not in _pola gives "pozycja 7".
    /// </summary>
    private string Sciezka(int idPola) => _pola.GetValueOrDefault(idPola)?.Sciezka ?? $"pozycja {idPola}";

    /// <summary>Wczytuje definicje konta i historię operacji bazy.</summary>
    private async Task WczytajAsync()
    {
        try
        {
            // The list is cleared before the await, so it stays empty while loading and after a
            // failed query.
            _definicje.Children.Clear();
            var konto = _konto.Text.Trim();
            // An empty account skips the query and yields no definitions, which leads to the
            // "Wpisz numer konta" hint below.
            IReadOnlyList<DefinicjaKonta> definicje = konto.Length == 0 ? [] : await RepozytoriumSprawozdania.DefinicjeAsync(_sesja, _kontekst, konto);
            foreach (var d in definicje)
            {
                _definicje.Children.Add(new CheckBox
                {
                    Content = $"{Sciezka(d.IdPola)}  ·  {Funkcje.Nazwa(d.Funkcja)}{(d.Korygujaco ? "  ·  korygująco" : "")}",
                    Tag = d,
                    Margin = new Thickness(0, 2, 0, 2),
                });
            }
            if (definicje.Count == 0)
            {
                _definicje.Children.Add(new TextBlock
                {
                    Text = konto.Length == 0 ? "Wpisz numer konta i kliknij „Pokaż”." : $"Konto {konto} nie jest podłączone w tym sprawozdaniu.",
                    Style = (Style)FindResource("Text.Caption"),
                });
            }
            // The history is reloaded on every load, oldest first, so an undo just made shows up
            // in the list.
            _historia.ItemsSource = DziennikOperacji.Wczytaj(_sesja).OrderBy(o => o.Czas).ToList();
        }
        catch (Exception ex)
        {
            Log.Blad("Nie udało się wczytać podłączeń konta.", ex);
            // The status shows the described error; whatever was already added to the lists stays.
            _status.Text = Komunikaty.Opisz(ex);
        }
        // Runs after both success and failure, so the buttons match what the lists now hold.
        AktualizujPrzyciski();
    }

    private void AktualizujPrzyciski()
    {
        // Enabled whenever any link box exists, even if none is checked; UsunAsync then asks the
        // user to check some.
        _usun.IsEnabled = _definicje.Children.OfType<CheckBox>().Any();
        // Undo is allowed only for a selected operation with no CofnietaPrzez, that is one not yet
        // undone.
        _cofnij.IsEnabled = _historia.SelectedItem is OperacjaUmiejscowienia { CofnietaPrzez: null };
    }

    private async Task UsunAsync()
    {
        // The checked links are read once, so the confirmation and the removal use the same set.
        var zaznaczone = Zaznaczone;
        if (zaznaczone.Count == 0)
        {
            _status.Text = "Zaznacz podłączenia do usunięcia.";
            return;
        }
        var okno = new PotwierdzenieOkno(this, $"Usunąć podłączenia konta {_konto.Text.Trim()} ({zaznaczone.Count})?",
            $"{_kontekst.NazwaSprawozdania}, {_kontekst.OpisRoku}, baza {_sesja.Podmiot.Baza}",
            zaznaczone.Select(d => $"{d.Konto}  →  {Sciezka(d.IdPola)}  ·  {Funkcje.Nazwa(d.Funkcja)}{(d.Korygujaco ? " (korygująco)" : "")}"),
            "Usuń");
        // Anything but an explicit confirm leaves the base untouched.
        if (okno.ShowDialog() != true) return;

        await ZapiszAsync(async () =>
        {
            var wynik = await ZapisUmiejscowienia.UsunAsync(_sesja, _kontekst, zaznaczone);
            // Only when something was removed is a journal entry written and Zmieniono set; a
            // removal that found nothing leaves no trace in the history.
            if (wynik.Usuniete.Count > 0)
            {
                // Each journal row stores the position path resolved now, next to the definition's
                // id, account, function and correcting flag.
                DziennikOperacji.Dopisz(_sesja, DziennikOperacji.Nowa(_sesja, _kontekst, RodzajOperacji.Usuniecie,
                    wynik.Usuniete.Select(d => new WierszDziennika(d.Id, d.Konto, d.IdPola, Sciezka(d.IdPola), d.Funkcja, d.Korygujaco))));
                Zmieniono = true;
            }
            // Example: 3 checked, 2 removed and 1 not found gives "Usunięto 2, nie znaleziono 1
            // (zmienione w międzyczasie)."
            return $"Usunięto {wynik.Usuniete.Count}" +
                   (wynik.Nieznalezione.Count > 0 ? $", nie znaleziono {wynik.Nieznalezione.Count} (zmienione w międzyczasie)" : "") + ".";
        });
    }

    private async Task CofnijAsync()
    {
        // Repeats the enabling rule from AktualizujPrzyciski, so an operation already undone is
        // never reversed twice.
        if (_historia.SelectedItem is not OperacjaUmiejscowienia { CofnietaPrzez: null } operacja) return;
        // An added link is undone by removing it; any other kind of operation is undone by adding
        // its rows back.
        var odwrotnie = operacja.Rodzaj == RodzajOperacji.Dodanie ? "usunięcie" : "dodanie";
        var okno = new PotwierdzenieOkno(this, "Cofnąć operację?", operacja.Opis,
            operacja.Wiersze.Select(w => $"{odwrotnie}: {w.Konto}  →  {w.Pozycja}  ·  {Funkcje.Nazwa(w.Funkcja)}{(w.Korygujaco ? " (korygująco)" : "")}"),
            "Cofnij");
        if (okno.ShowDialog() != true) return;

        await ZapiszAsync(async () =>
        {
            // The reverse operation may cover fewer rows than the original, for example "usunięcie
            // 2 z 3 wierszy".
            var odwrotna = await DziennikOperacji.CofnijAsync(_sesja, operacja);
            // Set after every undo that returns, even if no row was reversed.
            Zmieniono = true;
            return $"Cofnięto operację: {odwrotnie} {odwrotna.Wiersze.Count} z {operacja.Wiersze.Count} wierszy.";
        });
    }

    /// <summary>Wykonuje zapis, pokazuje jego wynik albo błąd i wczytuje listy od nowa.</summary>
    private async Task ZapiszAsync(Func<Task<string>> zapis)
    {
        // The disabled window blocks a second write or a close through its buttons while this one
        // is pending.
        IsEnabled = false;
        try
        {
            _status.Text = await zapis();
        }
        catch (DefinicjaZablokowanaException ex)
        {
            // A blocked definition shows only its message, without a log entry.
            _status.Text = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Blad("Zapis w oknie podłączeń nie powiódł się.", ex);
            // Other failures are logged and reported with the prefix "Nic nie zapisano".
            _status.Text = "Nic nie zapisano: " + Komunikaty.Opisz(ex);
        }
        finally
        {
            IsEnabled = true;
        }
        // WczytajAsync changes the status only when it fails, so after this reload the write
        // result replaces a reload error message.
        var status = _status.Text;
        await WczytajAsync();
        _status.Text = status;
    }
}
