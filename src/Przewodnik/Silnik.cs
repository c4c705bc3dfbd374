using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using RewizorSerwis.Logowanie;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Prowadzi ścieżkę przewodnika krok po kroku: dymek obok wskazanego elementu, podświetlenie
/// i przejście dalej, gdy użytkownik wykona ruch. Kroki szukają swoich okien i elementów za
/// każdym razem, więc silnik odświeża je zegarem i przenosi się do okna, które akurat je ma.
/// </summary>
public static class Silnik
{
    /// <summary>
    /// A missing target sends the step back to <see cref="Krok.GdyBrakCelu"/> only after this
    /// long, so a dialog that closes on a save still in progress is not taken for "Wróć".
    /// </summary>
    private static readonly TimeSpan CzasBrakuCelu = TimeSpan.FromSeconds(1.5);

    private static Sciezka? _sciezka;
    private static DispatcherTimer? _zegar;
    private static DymekOkno? _dymek;
    private static Podswietlenie? _podswietlenie;
    private static DateTime? _gotoweOd, _brakCeluOd;
    // Whether the step was seen waiting: only a move made in the step takes the guide on by itself.
    private static bool _czekal;
    // What the bubble shows now; it is filled again only when this changes.
    private static (DymekOkno?, int, bool, bool) _pokazane;

    public static bool Aktywny => _sciezka is not null;

    public static int Indeks { get; private set; }

    public static IReadOnlyList<Krok> Kroki { get; private set; } = [];

    /// <summary>Ile milisekund krok pokazuje „Zrobione” przed przejściem dalej.</summary>
    public static int OpoznieniePrzejscia { get; set; } = 900;

    public static void Start(Sciezka sciezka)
    {
        Zakoncz();
        _sciezka = sciezka;
        Kroki = sciezka.Kroki();
        _zegar = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _zegar.Tick += (_, _) => Odswiez();
        _zegar.Start();
        Log.Info($"Przewodnik: start ścieżki „{sciezka.Nazwa}”.");
        Wejdz(Nastepny(-1, 1));
    }

    public static void Dalej()
    {
        if (Aktywny) Wejdz(Nastepny(Indeks, 1));
    }

    public static void Wstecz()
    {
        if (Aktywny && Nastepny(Indeks, -1) is >= 0 and var poprzedni) Wejdz(poprzedni);
    }

    /// <summary>
    /// Runs the step's move as a separate dispatcher operation: the move may open a modal dialog,
    /// and the caller must not wait inside it.
    /// </summary>
    public static void ZrobZaMnie()
    {
        if (Aktywny && Kroki[Indeks].Wykonaj is { } wykonaj)
            Application.Current.Dispatcher.InvokeAsync(() => Bezpiecznie(wykonaj));
    }

    public static void Zakoncz()
    {
        _zegar?.Stop();
        _zegar = null;
        _sciezka = null;
        ZamknijDymek();
        UsunPodswietlenie();
    }

    /// <summary>Indeks następnego (kierunek 1) albo poprzedniego (-1) kroku, którego nie pomija się.</summary>
    private static int Nastepny(int od, int kierunek)
    {
        var i = od + kierunek;
        while (i >= 0 && i < Kroki.Count && Kroki[i].Pomin is { } pomin && Bezpiecznie(pomin)) i += kierunek;
        return i;
    }

    private static void Wejdz(int indeks)
    {
        // Past the last step (or before the first) the path ends.
        if (indeks < 0 || indeks >= Kroki.Count)
        {
            Zakoncz();
            return;
        }
        Indeks = indeks;
        _gotoweOd = _brakCeluOd = null;
        _czekal = false;
        if (Kroki[indeks].NaWejscie is { } naWejscie) Bezpiecznie(naWejscie);
        Odswiez();
    }

    private static void Odswiez()
    {
        if (_sciezka is not { } sciezka) return;
        try
        {
            var krok = Kroki[Indeks];
            var teraz = DateTime.Now;

            var zrobione = krok.Gotowe is { } gotowe && Bezpiecznie(gotowe);
            _czekal |= !zrobione;
            _gotoweOd = zrobione && _czekal ? _gotoweOd ?? teraz : null;
            if (teraz - _gotoweOd >= TimeSpan.FromMilliseconds(OpoznieniePrzejscia))
            {
                Dalej();
                return;
            }

            var cel = Widoczny(krok.Cel);
            var brakCelu = krok.Cel is not null && cel is null;
            _brakCeluOd = brakCelu ? _brakCeluOd ?? teraz : null;
            // A step that is done is not sent back, even while it waits to go on.
            if (!zrobione && teraz - _brakCeluOd >= CzasBrakuCelu && krok.GdyBrakCelu is { } powrot
                && Kroki.ToList().FindIndex(k => k.Id == powrot) is >= 0 and var wstecz)
            {
                Wejdz(wstecz);
                return;
            }

            var okno = (cel is null ? null : Window.GetWindow(cel))
                       ?? (Window?)Elementy.Okno<LogowanieWindow>() ?? Elementy.Okno<MainWindow>();
            // Between windows (login closing, main window not shown yet) there is nothing to show on.
            if (okno is null) return;

            if (_dymek?.Owner != okno)
            {
                ZamknijDymek();
                _dymek = new DymekOkno(okno);
                // The owner closes the bubble with it; the next tick makes a new one.
                _dymek.Closed += (zamkniety, _) => { if (_dymek == zamkniety) _dymek = null; };
                _dymek.Show();
            }
            if (_pokazane != (_dymek, Indeks, zrobione, brakCelu))
            {
                _pokazane = (_dymek, Indeks, zrobione, brakCelu);
                _dymek.Pokaz(krok, sciezka.Nazwa, Indeks + 1, Kroki.Count, zrobione, brakCelu, Nastepny(Indeks, -1) >= 0);
            }
            _dymek.UstawPolozenie(NaEkranie(Widoczny(krok.DymekNad) ?? cel));

            if (okno.Content is UIElement zawartosc && _podswietlenie?.AdornedElement != zawartosc)
            {
                UsunPodswietlenie();
                if (AdornerLayer.GetAdornerLayer(zawartosc) is { } warstwa)
                {
                    _podswietlenie = new Podswietlenie(zawartosc);
                    warstwa.Add(_podswietlenie);
                }
            }
            _podswietlenie?.Ustaw(cel is not null && cel.IsDescendantOf(_podswietlenie.AdornedElement)
                ? cel.TransformToVisual(_podswietlenie.AdornedElement).TransformBounds(new Rect(cel.RenderSize))
                : null, krok.Przyciemnij);
        }
        catch (Exception ex)
        {
            // The guide must never break the program: a fault in the engine ends the path.
            Log.Blad("Przewodnik: błąd - ścieżka zakończona.", ex);
            Zakoncz();
        }
    }

    /// <summary>Element kroku, o ile jest widoczny; wyjątek przy szukaniu znaczy „brak”.</summary>
    private static FrameworkElement? Widoczny(Func<FrameworkElement?>? element) =>
        element is not null && Bezpiecznie(element) is { IsVisible: true } e ? e : null;

    /// <summary>Prostokąt elementu na ekranie, w jednostkach WPF.</summary>
    private static Rect? NaEkranie(FrameworkElement? element)
    {
        if (element is null || PresentationSource.FromVisual(element)?.CompositionTarget is not { } cel) return null;
        var m = cel.TransformFromDevice;
        return new Rect(m.Transform(element.PointToScreen(new Point(0, 0))),
            m.Transform(element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight))));
    }

    private static void ZamknijDymek()
    {
        var dymek = _dymek;
        _dymek = null;
        dymek?.Close();
    }

    private static void UsunPodswietlenie()
    {
        if (_podswietlenie is { } p) AdornerLayer.GetAdornerLayer(p.AdornedElement)?.Remove(p);
        _podswietlenie = null;
    }

    /// <summary>Looks run on every tick, so a throwing one counts as false / null without a log entry.</summary>
    private static T? Bezpiecznie<T>(Func<T> f)
    {
        try { return f(); }
        catch { return default; }
    }

    private static void Bezpiecznie(Action a)
    {
        try { a(); }
        catch (Exception ex) { Log.Ostrzezenie("Przewodnik: ruch kroku nie powiódł się.", ex); }
    }
}
