/*
 * Drives the running WPF application as an automated end-to-end test and appends one line per
 * check to a text report. One entry point walks a guide path through Silnik; the other exercises
 * demo office mode through the real main window. Both wait for the login window and set its radio
 * buttons first. At the end each writes the report as UTF-8 under Log.Katalog, hides every
 * application window, and throws if any check failed, otherwise returning the report path.
 * CzekajAsync polls a probe until it yields non-null, and Bezpiecznie turns probe exceptions into
 * default values.
 */
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RewizorSerwis.Demo;
using RewizorSerwis.Logowanie;
using RewizorSerwis.Raporty;
using RewizorSerwis.Umiejscowienie;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Jazdy testowe przewodnika: test loguje się do aplikacji, przechodzi kolejne kroki ścieżki
/// i zapisuje raport (oraz opcjonalnie zrzuty ekranu) w katalogu logów.
/// </summary>
public static class TestPrzewodnika
{
    public static async Task<string> UruchomAsync(string[] argumenty)
    {
        // Only key=value arguments are kept and leading dashes are stripped, so "--sciezka=abc"
        // gives key "sciezka" and value "abc". Splitting into at most two parts keeps any later
        // '=' inside the value. A repeated key makes ToDictionary throw.
        var argi = argumenty
            .Select(a => a.Split('=', 2))
            .Where(x => x.Length == 2)
            .ToDictionary(x => x[0].TrimStart('-').ToLowerInvariant(), x => x[1], StringComparer.OrdinalIgnoreCase);
        string id = argi.GetValueOrDefault("sciezka") ?? "ksiegowa";
        bool nexo = string.Equals(argi.GetValueOrDefault("wersja"), "nexo", StringComparison.OrdinalIgnoreCase);
        // First throws when no path has the requested Id, so an unknown id ends the test before
        // the login window is touched.
        Sciezka sciezka = Sciezki.Wszystkie.First(s => s.Id == id);
        bool zrzuty = argi.GetValueOrDefault("zrzuty") == "1";
        int pauza = zrzuty ? 900 : 250; // tyle widać każdy ekran przed przejściem
        Silnik.OpoznieniePrzejscia = zrzuty ? 700 : 100;
        string nazwa = $"test-przewodnika-{id}-{(nexo ? "nexo" : "gt")}";
        string katalog = Path.Combine(Log.Katalog, nazwa);
        Directory.CreateDirectory(katalog);
        // Stale PNGs are removed so the folder holds only this run's screenshots; the .txt report
        // is written next to the folder, not inside it.
        foreach (string stary in Directory.GetFiles(katalog, "*.png")) File.Delete(stary);

        // The login window gets up to 20 seconds to appear; a null from the poll becomes an
        // exception.
        LogowanieWindow logowanie = await CzekajAsync(Elementy.Okno<LogowanieWindow>, 20)
            ?? throw new InvalidOperationException("Nie pojawiło się okno logowania.");
        await Task.Delay(800);
        (nexo ? logowanie.RewizorNexoRadio : logowanie.RewizorGtRadio).IsChecked = true;
        await Task.Delay(300);

        var raport = new StringBuilder($"Test przewodnika „{sciezka.Nazwa}”, {(nexo ? "Rewizor nexo" : "Rewizor GT / Navireo")}, {DateTime.Now:yyyy-MM-dd HH:mm}\n\n");
        int bledy = 0;
        Silnik.Start(sciezka);
        IReadOnlyList<Krok> kroki = Silnik.Kroki;
        int odwiedzone = 0;
        DateTime poczatek = DateTime.Now;
        // The walk ends when the engine deactivates or after six minutes. If the engine is still
        // active afterwards, the summary marks the run as interrupted.
        while (Silnik.Aktywny && DateTime.Now - poczatek < TimeSpan.FromMinutes(6))
        {
            int i = Silnik.Indeks;
            Krok k = kroki[i];
            odwiedzone++;
            await Task.Delay(pauza);
            // If the step moved on by itself during the pause, nothing is reported for it and the
            // loop restarts at the new index. It still counts in odwiedzone, so odwiedzone can
            // exceed the number of report lines.
            if (Silnik.Indeks != i) continue;

            // The target lookup is wrapped in Bezpiecznie, so a lookup that throws is treated the
            // same as a missing element.
            FrameworkElement? element = k.Cel == null ? null : Bezpiecznie(k.Cel);
            // A step with no target counts as visible. A missing or hidden target adds an error
            // but does not stop the walk.
            bool widoczny = k.Cel == null || (element != null && element.IsVisible);
            // Screenshot names use a one-based, two-digit number, e.g. index 4 with Id "start"
            // gives "05-start.png".
            if (zrzuty) Zrzut(Path.Combine(katalog, $"{i + 1:00}-{k.Id}.png"));
            string linia = $"{i + 1,2}. {k.Id,-22} {(k.Cel == null ? "bez elementu" : widoczny ? "element: OK" : "element: BRAK")}";
            if (!widoczny) bledy++;

            if (k.Gotowe != null && !Bezpiecznie(k.Gotowe))
            {
                // Krok czeka na ruch użytkownika — test wykonuje go sam i czeka na przejście.
                Silnik.ZrobZaMnie();
                // The probe returns true once the index changes or the engine stops. A null after
                // 5 seconds means the engine made no transition after ZrobZaMnie.
                if (await CzekajAsync<object>(() => Silnik.Indeks == i && Silnik.Aktywny ? null : true, 5) == null)
                {
                    linia += Bezpiecznie(k.Gotowe) ? " · ruch: OK (bez przejścia)" : " · ruch: NIE DAŁ STANU";
                    // The ready condition is checked again. If the move was made but the engine
                    // did not advance, the test calls Dalej itself. If the state is still not
                    // reached, the error line is written here because the break skips the shared
                    // AppendLine below.
                    if (!Bezpiecznie(k.Gotowe))
                    {
                        bledy++;
                        raport.AppendLine(linia);
                        break;
                    }
                    Silnik.Dalej();
                }
                else
                {
                    linia += " · ruch: OK";
                }
            }
            else
            {
                // Steps that do not wait for the user, or whose condition already holds, are
                // advanced directly.
                Silnik.Dalej();
            }
            raport.AppendLine(linia);
        }

        // Aktywny is read before Zakoncz, so it reflects whether the loop ended on its own or by
        // timeout or break.
        raport.AppendLine().AppendLine($"Kroków: {kroki.Count}, przejście: {odwiedzone}, błędów: {bledy}" + (Silnik.Aktywny ? " - PRZERWANY (limit czasu albo błąd)" : ""));
        Silnik.Zakoncz();
        string plik = Path.Combine(Log.Katalog, nazwa + ".txt");
        await File.WriteAllTextAsync(plik, raport.ToString(), Encoding.UTF8);
        // Windows are hidden rather than closed.
        foreach (Window w in Application.Current.Windows) w.Hide();
        if (bledy > 0) throw new InvalidOperationException($"{bledy} błędów - szczegóły w {plik}");
        return plik;
    }

    /// <summary>Test trybu biurowego na danych demo: jeden raport za trzy firmy, przypisanie
    /// kont w obu sprawozdaniach i zapis w dwóch firmach potwierdzony liczbą firm.</summary>
    public static async Task<string> BiuroAsync(string[] argumenty)
    {
        // Only the exact argument "wersja=nexo" selects nexo here; unlike UruchomAsync, dashes and
        // other spellings are not accepted.
        bool nexo = argumenty.Any(a => a.Equals("wersja=nexo", StringComparison.OrdinalIgnoreCase));
        string nazwa = "test-demo-biuro-" + (nexo ? "nexo" : "gt");
        string katalog = Path.Combine(Log.Katalog, nazwa);
        Directory.CreateDirectory(katalog);
        var raport = new StringBuilder($"Test biura na danych demo, {(nexo ? "Rewizor nexo" : "Rewizor GT / Navireo")}, {DateTime.Now:yyyy-MM-dd HH:mm}\n\n");
        int bledy = 0;

        LogowanieWindow logowanie = await CzekajAsync(Elementy.Okno<LogowanieWindow>, 20)
            ?? throw new InvalidOperationException("Brak okna logowania.");
        await Task.Delay(1500);
        (nexo ? logowanie.RewizorNexoRadio : logowanie.RewizorGtRadio).IsChecked = true;
        logowanie.BiuroRadio.IsChecked = true;
        await Task.Delay(300);
        Elementy.Kliknij(logowanie.DemoButton);

        MainWindow m = await CzekajAsync(Elementy.Okno<MainWindow>, 10)
            ?? throw new InvalidOperationException("Brak okna głównego.");
        await Task.Delay(1000);
        // Picks the first report whose parameters include WersjaBilansu; First throws if none is
        // listed.
        m.RaportCombo.SelectedItem = m.RaportCombo.Items.OfType<DefinicjaRaportu>()
            .First(d => d.Parametry.Any(x => x.Nazwa == "WersjaBilansu"));
        await Task.Delay(800);
        Elementy.Kliknij(m.UruchomButton);
        // The poll's result is ignored. If no rows arrive within 10 seconds, the firm and row
        // checks below record the failure.
        await CzekajAsync<object>(() => m.WynikGrid.Items.Count > 0 ? true : null, 10);
        await Task.Delay(800);

        // Krok 1 przewodnika (demo): jeden podgląd za trzy firmy, podsumowanie
        // biura, zaznaczenie 010-05 tam, gdzie niepodłączone — prawdziwe okno główne.
        var wszystkie = m.WynikGrid.Items.OfType<DataRowView>().ToList();
        // Firms are counted as distinct values of the database column, e.g. three source databases
        // give firmy.Count == 3.
        var firmy = wszystkie.Select(r => Convert.ToString(r[WykonawcaBiura.KolumnaBazy])).Distinct().ToList();
        raport.AppendLine($"{(firmy.Count == 3 ? "OK  " : "BŁĄD")} raport z trzech firm: {string.Join(", ", firmy)} ({wszystkie.Count} wierszy)");
        if (firmy.Count != 3) bledy++;
        raport.AppendLine($"{(m.StatusText.Text.Contains("policzonych 3") ? "OK  " : "BŁĄD")} podsumowanie biura: {m.StatusText.Text}");
        if (!m.StatusText.Text.Contains("policzonych 3")) bledy++;
        Zrzut(Path.Combine(katalog, "1-raport.png"));
        // A row matches when any column equals "010-05". Each match is ticked in the selection
        // column, and two matching firms are expected.
        var niepodlaczone = wszystkie.Where(r => r.Row.ItemArray.Contains("010-05")).ToList();
        foreach (var r in niepodlaczone) r[WynikRaportu.KolumnaZaznaczenia] = true;
        raport.AppendLine($"{(niepodlaczone.Count == 2 ? "OK  " : "BŁĄD")} 010-05 niepodłączone w {niepodlaczone.Count} firmach");
        if (niepodlaczone.Count != 2) bledy++;
        await Task.Delay(300);
        Elementy.Kliknij(m.DalejButton);

        UmiejscowienieWidok k2 = m.ZakladkaOperacje;
        await CzekajAsync<object>(() => k2.KontaGrid.Items.Count > 0 ? true : null, 10);
        await Task.Delay(800);
        raport.AppendLine($"{(k2.GrupaPanel.IsVisible && k2.GrupaCombo.Items.Count == 2 ? "OK  " : "BŁĄD")} krok 2: sprawozdań do wyboru {k2.GrupaCombo.Items.Count}");
        if (!(k2.GrupaPanel.IsVisible && k2.GrupaCombo.Items.Count == 2)) bledy++;
        Zrzut(Path.Combine(katalog, "2-krok2.png"));
        // Dla każdego sprawozdania: zaznaczenie wszystkich kont i przypisanie pola funkcją SaldoWn.
        string[] pozycje = new[] { "inne środki trwałe", "Rzeczowe aktywa trwałe" };
        // One iteration per report listed in GrupaCombo; the check above expects two.
        for (int nr = 0; nr < k2.GrupaCombo.Items.Count; nr++)
        {
            k2.GrupaCombo.SelectedIndex = nr;
            await Task.Delay(500);
            foreach (KontoDoNadania konto in k2.KontaGrid.Items.OfType<KontoDoNadania>())
                konto.Zaznaczone = true;
            // Labels are tried in order, and the first definable field found in the tree wins. If
            // neither exists, cel stays null and that report is counted as an error.
            TreeViewItem? cel = pozycje.Select(e => Elementy.Potomek<TreeViewItem>(k2.PolaDrzewo,
                    t => t.DataContext is PoleSprawozdania p && p.Etykieta == e && p.Definiowalne))
                .FirstOrDefault(t => t != null);
            if (cel != null) cel.IsSelected = true;
            k2.FunkcjaCombo.SelectedValue = "SaldoWn";
            await Task.Delay(300);
            Elementy.Kliknij(k2.PrzypiszButton);
            await Task.Delay(300);
            // Success requires a selected field and every listed account reporting Gotowe after
            // the assignment.
            bool gotowe = cel != null && k2.KontaGrid.Items.OfType<KontoDoNadania>()
                .All(k => k.Gotowe);
            raport.AppendLine($"{(gotowe ? "OK  " : "BŁĄD")} sprawozdanie „{((k2.GrupaCombo.SelectedItem as ComboBoxItem)?.Tag)}”: przypisano");
            if (!gotowe) bledy++;
        }
        int przed = DaneDemo.LiczbaOperacji;
        // The Save click is queued on the dispatcher rather than called inline, so this method
        // goes straight on to polling for the confirmation window.
        k2.Dispatcher.BeginInvoke(new Action(() => Elementy.Kliknij(k2.ZapiszButton)));
        PotwierdzenieOkno? okno = await CzekajAsync(Elementy.Okno<PotwierdzenieOkno>, 5);
        raport.AppendLine($"{(okno != null ? "OK  " : "BŁĄD")} okno potwierdzenia");
        if (okno == null) bledy++;
        if (okno != null)
        {
            await Task.Delay(500);
            Zrzut(Path.Combine(katalog, "3-potwierdzenie.png"));
            // Assumes the confirmation window contains a TextBox and a default button; the
            // null-forgiving operators throw otherwise.
            TextBox potwierdzenie = Elementy.Potomek<TextBox>(okno)!;
            potwierdzenie.Text = PotwierdzenieOkno.Slowo; // biuro: „POTWIERDZAM” nie wystarcza
            var zatwierdz = Elementy.Potomek<Button>(okno, b => b.IsDefault)!;
            // In office mode, typing the confirmation word must leave the default button disabled.
            bool biuroOk = !zatwierdz.IsEnabled;
            raport.AppendLine($"{(biuroOk ? "OK  " : "BŁĄD")} biuro: słowo POTWIERDZAM nie wystarcza (potwierdza się liczbą firm)");
            if (!biuroOk) bledy++;
            // Entering the number of firms being saved is expected to enable the button.
            potwierdzenie.Text = "2";
            biuroOk = zatwierdz.IsEnabled;
            raport.AppendLine($"{(biuroOk ? "OK  " : "BŁĄD")} biuro: liczba firm odblokowuje zapis");
            if (!biuroOk) bledy++;
            Elementy.Kliknij(zatwierdz);
        }
        // Waits until at least two new operations appear, then requires exactly two, e.g. przed =
        // 5 passes only at 7.
        await CzekajAsync<object>(() => DaneDemo.LiczbaOperacji >= przed + 2 ? true : null, 10);
        bool zapis = DaneDemo.LiczbaOperacji == przed + 2;
        raport.AppendLine($"{(zapis ? "OK  " : "BŁĄD")} zapis w dwóch firmach: operacji w historii {DaneDemo.LiczbaOperacji - przed}");
        if (!zapis) bledy++;
        await Task.Delay(1500);
        // After the pause, no row in the refreshed result grid may still contain "010-05".
        int zostalo = m.WynikGrid.Items.OfType<DataRowView>().Count(r => r.Row.ItemArray.Contains("010-05"));
        raport.AppendLine($"{(zostalo == 0 ? "OK  " : "BŁĄD")} po zapisie 010-05 zniknęło z raportu (zostało {zostalo})");
        if (zostalo != 0) bledy++;
        Zrzut(Path.Combine(katalog, "4-po-zapisie.png"));

        raport.AppendLine().AppendLine($"Błędów: {bledy}");
        string plik = Path.Combine(Log.Katalog, nazwa + ".txt");
        await File.WriteAllTextAsync(plik, raport.ToString(), Encoding.UTF8);
        foreach (Window w in Application.Current.Windows) w.Hide();
        if (bledy > 0) throw new InvalidOperationException($"{bledy} błędów - szczegóły w {plik}");
        return plik;
    }

    /// <summary>
    /// Polls every 200 ms until the probe returns non-null or the deadline passes; the last probe
    /// can run just before the deadline.
    /// </summary>
    private static async Task<T?> CzekajAsync<T>(Func<T?> co, int sekund) where T : class
    {
        DateTime koniec = DateTime.Now.AddSeconds(sekund);
        while (DateTime.Now < koniec)
        {
            T? okno = Bezpiecznie(co);
            if (okno != null) return okno;
            await Task.Delay(200);
        }
        return null;
    }

    /// <summary>
    /// Any exception yields default: null for references and false for bool, so a throwing
    /// readiness check reads as not ready.
    /// </summary>
    private static T? Bezpiecznie<T>(Func<T?> f)
    {
        try { return f(); }
        catch { return default; }
    }

    /// <summary>Zrzut całej wizyty przewodnika — wszystkie widoczne okna razem (samo okno
    /// przewodnika bez okna głównego nie pokazuje nic o ekranie, który prowadzi).</summary>
    private static void Zrzut(string plik)
    {
        try
        {
            // Only visible, non-minimized windows with a laid-out width take part; with none, no
            // file is written.
            var okna = Application.Current.Windows.OfType<Window>()
                .Where(w => w.IsVisible && w.WindowState != WindowState.Minimized && w.ActualWidth > 0).ToList();
            if (okna.Count == 0) return;
            var razem = okna.Select(w => new { Okno = w, R = NaEkranie(w) }).ToList();
            // The union of all window rectangles gives the bounding frame of the combined image.
            Rect ramka = razem.Select(p => p.R).Aggregate(Rect.Union);
            var rysunek = new DrawingVisual();
            using (DrawingContext kontekst = rysunek.RenderOpen())
            {
                // A dark background fills the gaps between windows inside the frame.
                kontekst.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40)), null, new Rect(ramka.Size));
                foreach (var p in razem)
                {
                    var bmp = new RenderTargetBitmap((int)Math.Ceiling(p.Okno.ActualWidth), (int)Math.Ceiling(p.Okno.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(p.Okno);
                    // Each window is drawn at its offset from the frame origin, e.g. a window at
                    // x=300 in a frame starting at x=100 lands at x=200.
                    kontekst.DrawImage(bmp, new Rect(p.R.X - ramka.X, p.R.Y - ramka.Y, bmp.Width, bmp.Height));
                }
            }
            var wyjscie = new RenderTargetBitmap((int)Math.Ceiling(ramka.Width), (int)Math.Ceiling(ramka.Height), 96, 96, PixelFormats.Pbgra32);
            wyjscie.Render(rysunek);
            var enkoder = new PngBitmapEncoder();
            enkoder.Frames.Add(BitmapFrame.Create(wyjscie));
            using var plik2 = File.Create(plik);
            enkoder.Save(plik2);
        }
        catch (Exception ex) { Log.Ostrzezenie("Test przewodnika: zrzut nie powiódł się.", ex); }
    }

    private static Rect NaEkranie(Window w)
    {
        // PointToScreen returns device pixels. TransformFromDevice converts them back to
        // device-independent units so they match ActualWidth and ActualHeight; without a
        // presentation source, the identity matrix is used.
        Matrix m = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Point p = m.Transform(w.PointToScreen(new Point(0, 0)));
        return new Rect(p, new Size(w.ActualWidth, w.ActualHeight));
    }
}
