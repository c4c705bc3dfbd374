/*
 * A borderless, transparent window that does not take focus and shows one guide step: a header
 * line, a title, body text, a "your move" frame, a warning frame and a row of buttons. The
 * constructor builds the whole visual tree once and routes the close, back, do-it and next buttons
 * to static `Silnik` methods. `Pokaz` refills texts and visibilities for a given `Krok`.
 * `UstawPolozenie`, called after content changes, measures the window and places it beside a
 * target, over it or centred, always inside the monitor work area. `Pokaz` stores the copy text,
 * which the Kopiuj click handler reads later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Okienko-dialog z treścią i przyciskami (Dalej / Wstecz / Zrób to za mnie / Kopiuj). Nie zabiera
/// fokusu (<c>ShowActivated=false</c>) i samo wybiera, gdzie stanąć względem wskazanego elementu.
/// </summary>
internal sealed class DymekOkno : Window
{
    // Sztywna szerokość: pozycję liczymy zanim okno się zmierzy, żeby mieścić jego prawdziwy rozmiar.
    private const double Szerokosc = 380;

    /// <summary>
    /// Gap between the target edge and the window when placed beside it; the content Border's
    /// transparent 14-unit margin adds to it, so the visible panel sits 18 units away.
    /// </summary>
    private const double Odstep = 4;

    private readonly TextBlock _naglowek, _tytul, _tresc, _polecenie, _uwaga;
    private readonly Border _polecenieRamka, _uwagaRamka;
    private readonly Button _wstecz, _dalej, _zrob, _kopiuj;
    /// <summary>
    /// String returned by the step's `Kopiuj` function at the last `Pokaz`; null hides the Kopiuj
    /// button and makes its click a no-op.
    /// </summary>
    private string? _doSchowka;

    public DymekOkno(Window wlasciciel)
    {
        Owner = wlasciciel;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // The owner keeps keyboard focus, so the user can keep working in it while the bubble is
        // shown.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // The content Border has a fixed width, so the window width is constant (380 + 2 × 14 =
        // 408) and only the height follows the text.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "Przewodnik";
        // `FindResource` throws when a key is missing, so the application resources must define
        // every key used in this constructor and in `Pokaz`.
        FontFamily = (FontFamily)FindResource("Font.Ui");
        // The window starts far off-screen and stays there until `UstawPolozenie` moves it.
        Left = Top = -10000;

        _naglowek = new TextBlock
        {
            Style = (Style)FindResource("Text.Section"),
            Margin = new Thickness(0),
            FontSize = 10.5,
        };

        var zakoncz = new Button
        {
            Content = "\uE711", // MDL2 close
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Style = (Style)FindResource("Button.Ghost"),
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 0,
            MinHeight = 0,
            ToolTip = "Zakończ przewodnik. Można go uruchomić ponownie w każdej chwili.",
            VerticalAlignment = VerticalAlignment.Top,
        };
        zakoncz.Click += static (_, _) => Silnik.Zakoncz();

        // The close button must be added before the header: with `LastChildFill` the last child
        // takes the remaining width, so the header gets whatever the button leaves.
        var pasek = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(zakoncz, Dock.Right);
        pasek.Children.Add(zakoncz);
        pasek.Children.Add(_naglowek);

        _tytul = new TextBlock { Style = (Style)FindResource("Text.Display"), FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _tresc = new TextBlock { Style = (Style)FindResource("Text.Body"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), LineHeight = 19 };

        _polecenie = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Brush.Ink"),
        };
        _polecenieRamka = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(5),
            Background = (Brush)FindResource("Brush.MarkaTlo"),
            BorderBrush = (Brush)FindResource("Brush.Marka"),
            BorderThickness = new Thickness(1),
            Child = _polecenie,
        };

        _uwaga = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = (Brush)FindResource("Brush.Ink"),
        };
        _uwagaRamka = new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(5),
            Background = (Brush)FindResource("Brush.WarningTlo"),
            BorderBrush = (Brush)FindResource("Brush.Warning"),
            BorderThickness = new Thickness(1),
            Child = _uwaga,
            Visibility = Visibility.Collapsed,
        };

        _wstecz = new Button { Content = "← Wstecz", Style = (Style)FindResource("Button.Ghost"), ToolTip = "Poprzedni krok." };
        _wstecz.Click += static (_, _) => Silnik.Wstecz();

        _kopiuj = new Button { Content = "Kopiuj", Style = (Style)FindResource("Button.Secondary"), Margin = new Thickness(6, 0, 0, 0) };
        _kopiuj.Click += (_, _) => Kopiuj();

        _zrob = new Button
        {
            Content = "Zrób to za mnie",
            Style = (Style)FindResource("Button.Secondary"),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Przewodnik wykona ten ruch sam - zobaczysz, co się zmieni w oknie.",
        };
        _zrob.Click += static (_, _) => Silnik.ZrobZaMnie();

        _dalej = new Button
        {
            Content = "Dalej →",
            Style = (Style)FindResource("Button.Primary"),
            Margin = new Thickness(6, 0, 0, 0),
            MinWidth = 96,
        };
        _dalej.Click += static (_, _) => Silnik.Dalej();

        // Nothing stretches here. Right-docked children stack inward from the right edge in the
        // order they are added, so from left to right the footer shows Wstecz … Kopiuj, Zrób,
        // Dalej, with Dalej at the far right.
        var stopka = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        DockPanel.SetDock(_wstecz, Dock.Left);
        stopka.Children.Add(_wstecz);
        foreach (var przycisk in new[] { _dalej, _zrob, _kopiuj })
        {
            DockPanel.SetDock(przycisk, Dock.Right);
            stopka.Children.Add(przycisk);
        }

        var tresc = new StackPanel();
        tresc.Children.Add(pasek);
        tresc.Children.Add(_tytul);
        tresc.Children.Add(_tresc);
        tresc.Children.Add(_polecenieRamka);
        tresc.Children.Add(_uwagaRamka);
        tresc.Children.Add(stopka);

        // Jasny panel z cieniem i lewym paskiem w kolorze marki - to właśnie „dymek wskazujący”.
        Content = new Border
        {
            Width = Szerokosc,
            Margin = new Thickness(14),
            Padding = new Thickness(18, 14, 14, 16),
            CornerRadius = new CornerRadius(8),
            Background = (Brush)FindResource("Brush.Surface"),
            BorderBrush = (Brush)FindResource("Brush.Marka"),
            BorderThickness = new Thickness(4, 1, 1, 1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.35, Color = Colors.Black },
            Child = tresc,
        };
    }

    /// <summary>Pokazuje krok. <paramref name="sciezka"/> + numer to nagłówek „PRZEWODNIK · X · Krok i z n”.</summary>
    public void Pokaz(Krok krok, string sciezka, int nr, int ile, bool zrobione, bool brakCelu, bool mozeWstecz)
    {
        _naglowek.Text = $"PRZEWODNIK · {sciezka.ToUpperInvariant()} · KROK {nr} Z {ile}";
        _tytul.Text = krok.Tytul;
        _tresc.Text = krok.Tekst();

        // True when the step has a completion check the user has not satisfied yet. It disables
        // Dalej and is required before Zrób appears.
        var czekaNaRuch = krok.Gotowe is not null && !zrobione;

        // The frame appears only when both `Polecenie` and `Gotowe` are set; a step with
        // `Polecenie` but no `Gotowe` shows no frame.
        _polecenieRamka.Visibility = krok.Polecenie is not null && krok.Gotowe is not null ? Visibility.Visible : Visibility.Collapsed;
        _polecenie.Text = zrobione ? "✓ Zrobione." : $"Twój ruch: {krok.Polecenie}";
        // Once done, the frame switches from the brand brushes to the Ok brushes along with the
        // check-mark text.
        _polecenieRamka.Background = (Brush)FindResource(zrobione ? "Brush.OkTlo" : "Brush.MarkaTlo");
        _polecenieRamka.BorderBrush = (Brush)FindResource(zrobione ? "Brush.Ok" : "Brush.Marka");

        _uwagaRamka.Visibility = brakCelu ? Visibility.Visible : Visibility.Collapsed;
        _uwaga.Text = "Nie widzę teraz elementu, o którym mowa w tym kroku. "
            + "Wróć do właściwego okna albo kliknij „Wstecz”.";

        // `Hidden` keeps Wstecz's layout slot, unlike `Collapsed` used for the other optional
        // controls.
        _wstecz.Visibility = mozeWstecz ? Visibility.Visible : Visibility.Hidden;
        // "Do it for me" needs three things: a pending move, a `Wykonaj` action, and a visible
        // target.
        _zrob.Visibility = czekaNaRuch && krok.Wykonaj is not null && !brakCelu ? Visibility.Visible : Visibility.Collapsed;

        // The copy function runs once per `Pokaz`, so the tooltip and the clipboard get the same
        // string. The content is reset to clear a "Skopiowano ✓" left over from the previous step.
        _doSchowka = krok.Kopiuj?.Invoke();
        _kopiuj.Visibility = _doSchowka is null ? Visibility.Collapsed : Visibility.Visible;
        _kopiuj.Content = "Kopiuj";
        _kopiuj.ToolTip = _doSchowka is null ? null : $"Kopiuje do schowka: {_doSchowka}";

        // Example: nr 5 of ile 5 labels the button "Zakończ", but the click still goes to
        // `Silnik.Dalej`.
        var koniec = nr == ile;
        _dalej.Content = koniec ? "Zakończ" : "Dalej →";
        _dalej.IsEnabled = !czekaNaRuch;
        _dalej.ToolTip = czekaNaRuch ? "Najpierw wykonaj ruch opisany w ramce (albo kliknij „Zrób to za mnie”)." : null;
    }

    /// <summary>
    /// Stawia okno obok <paramref name="cel"/> (z prawej, z lewej, poniżej albo powyżej), a gdy nigdzie
    /// nie ma miejsca - w jego rogu. Bez celu - na środku okna-właściciela. Zawsze w obszarze roboczym monitora.
    /// </summary>
    public void UstawPolozenie(Rect? cel, bool naSrodku = false)
    {
        // Forces a measure so `ActualWidth`/`ActualHeight` reflect the content just set by
        // `Pokaz`. With a zero size the method returns and leaves the position unchanged.
        UpdateLayout();
        var szer = ActualWidth;
        var wys = ActualHeight;
        if (szer <= 0 || wys <= 0) return;

        // Obszar roboczy monitora okna-właściciela; bez właściciela - obszar roboczy monitora głównego.
        var obszarWlasciciela = Owner is { } wlasc ? RewizorSerwis.Uslugi.Okna.ObszarMonitora(wlasc) : null;
        var obszarRoboczy = obszarWlasciciela ?? System.Windows.SystemParameters.WorkArea;

        Point poz;
        if (naSrodku && cel is { } k)
        {
            // na środku celu
            poz = new Point(k.Left + (k.Width - szer) / 2, k.Top + (k.Height - wys) / 2);
        }
        else if (cel is { } c)
        {
            // Subtracting 14 lines the visible panel's top edge (inside the transparent margin) up
            // with the target's top, then clamps into the area. Example: c.Top 900, wys 300, area
            // 0–1040: max(886, 0) = 886, min(886, 740) = 740.
            var gora = Math.Min(Math.Max(c.Top - 14, obszarRoboczy.Top), obszarRoboczy.Bottom - wys);
            var lewo = Math.Min(Math.Max(c.Left - 14, obszarRoboczy.Left), obszarRoboczy.Right - szer);

            // The sides are tried in order: right, left, below, above. Example: area right 1920,
            // c.Right 1600, szer 408: 1600 + 4 + 408 = 2012 > 1920, so the left side is tried
            // next.
            if (c.Right + Odstep + szer <= obszarRoboczy.Right) poz = new Point(c.Right + Odstep, gora);            // z prawej
            else if (c.Left - Odstep - szer >= obszarRoboczy.Left) poz = new Point(c.Left - Odstep - szer, gora);   // z lewej
            else if (c.Bottom + Odstep + wys <= obszarRoboczy.Bottom) poz = new Point(lewo, c.Bottom + Odstep);     // poniżej
            else if (c.Top - Odstep - wys >= obszarRoboczy.Top) poz = new Point(lewo, c.Top - Odstep - wys);        // powyżej
            else  // nie ma miejsca obok: w samym rogu celu
                poz = new Point(
                    Math.Min(c.Right, obszarRoboczy.Right) - szer - 10,
                    Math.Min(c.Bottom, obszarRoboczy.Bottom) - wys - 10);
        }
        else
        {
            // With no owner, or a minimized owner, the window is centred on the work area. A
            // maximized owner also uses the work area instead of its own Left/Top/size.
            if (Owner is { WindowState: not System.Windows.WindowState.Minimized } wl)
            {
                var obszar = wl.WindowState == System.Windows.WindowState.Maximized ? obszarRoboczy
                           : new Rect(wl.Left, wl.Top, wl.ActualWidth, wl.ActualHeight);
                poz = new Point(obszar.Left + (obszar.Width - szer) / 2, obszar.Top + (obszar.Height - wys) / 2);
            }
            else poz = new Point(obszarRoboczy.Left + (obszarRoboczy.Width - szer) / 2, obszarRoboczy.Top + (obszarRoboczy.Height - wys) / 2);
        }

        // nie wychodzimy poza obszar roboczy monitora
        poz.X = Math.Max(obszarRoboczy.Left, Math.Min(poz.X, obszarRoboczy.Right - szer));
        // Min is applied before Max, so a window taller or wider than the area is pinned to the
        // area's top or left edge.
        poz.Y = Math.Max(obszarRoboczy.Top, Math.Min(poz.Y, obszarRoboczy.Bottom - wys));

        // Position is written only when it moves by more than half a unit, so repeated calls with
        // the same target do not reassign `Left`/`Top`.
        if (Math.Abs(Left - poz.X) > 0.5) Left = poz.X;
        if (Math.Abs(Top - poz.Y) > 0.5) Top = poz.Y;
    }

    private void Kopiuj()
    {
        if (_doSchowka is null) return;
        try
        {
            // `Clipboard.SetText` can throw when another process holds the clipboard. That failure
            // is only logged as a warning, and the button keeps its "Kopiuj" label.
            System.Windows.Clipboard.SetText(_doSchowka);
            _kopiuj.Content = "Skopiowano ✓";
        }
        catch (Exception ex) { RewizorSerwis.Uslugi.Log.Ostrzezenie("Przewodnik: nie udało się skopiować do schowka.", ex); }
    }
}
