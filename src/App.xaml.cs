/*
 * Starts the WPF application and chooses between a command-line test mode and the normal login
 * flow. OnStartup applies global tooltip timing, hooks the UI-thread and non-UI
 * unhandled-exception handlers, logs the version and clears old logs before it reads any argument.
 * A recognised test flag hands control to an async runner that logs the result and ends the
 * process with exit code 0 or 1. Otherwise PokazLogowanie shows the login dialog and opens the
 * main window, and it runs again whenever that window closes with PowrotDoLogowania set. The
 * monitor area remembered on closing carries the window's position from one login round to the
 * next.
 */
using System.Windows;
using System.Windows.Controls;
using RewizorSerwis.Logowanie;
using RewizorSerwis.Uslugi;
using RewizorSerwis.Umiejscowienie;
using RewizorSerwis.Przewodnik;

namespace RewizorSerwis;

public partial class App : Application
{
    // Obszar monitora, na którym zamknięto okno główne — pamiętany między ponownymi pokazami okien.
    private Rect? _monitorGlownego;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base call comes first so the rest of startup works on a fully initialised
        // Application.
        base.OnStartup(e);

        // Podpowiedzi ekranowe — szybciej i dłużej widoczne niż domyślne, także na wyłączonych
        // kontrolkach. Nadpisanie dla FrameworkElement obejmuje wszystkie okna aplikacji.
        ToolTipService.InitialShowDelayProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(350));
        // The value is in milliseconds, so tooltips stay up for 60 seconds.
        ToolTipService.ShowDurationProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(60000));
        ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(true));

        DispatcherUnhandledException += Nieobsluzony;
        // The ExceptionObject is not always an Exception, and in that case the cast passes null as
        // the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
            Log.Blad("Nieobsłużony wyjątek (poza wątkiem UI).", a.ExceptionObject as Exception);
        Log.Info($"Start Rewizor Serwis {typeof(App).Assembly.GetName().Version}.");

        // Old logs are cleared in every mode, test runs included, because this comes before any
        // argument is checked.
        Log.UsunStare();

        // Flags are compared without regard to case and checked in this order, so the first match
        // wins: with both --diagnostyka and --test-licencja given, only diagnostics runs.
        if (e.Args.Any(a => a.Equals("--diagnostyka", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomDiagnostyke(e.Args);
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-licencja", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTest(() => TestLicencji.UruchomAsync(e.Args), "licencji");
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-umiejscowienie", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTestUmiejscowienia(e.Args);
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-podpowiedzi", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTest(() => TestPodpowiedzi.UruchomAsync(e.Args), "podpowiedzi");
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-nexo", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTest(() => TestNexo.UruchomAsync(e.Args), "nexo");
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-sprawozdanie", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTest(() => TestSprawozdania.UruchomAsync(e.Args), "wyboru sprawozdania");
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-biuro", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTestBiura(e.Args);
            return;
        }

        if (e.Args.Any(a => a.Equals("--test-przewodnik", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTestPrzewodnika(() => TestPrzewodnika.UruchomAsync(e.Args));
        }

        // Test danych demo biura — uruchamiany tak samo jak test przewodnika.
        if (e.Args.Any(a => a.Equals("--test-demo-biuro", StringComparison.OrdinalIgnoreCase)))
        {
            UruchomTestPrzewodnika(() => TestPrzewodnika.BiuroAsync(e.Args));
        }

        PokazLogowanie();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Zamknięcie licencji — zawsze przed dalszym sprzątaniem wyjścia.
        Licencja.Zamknij();
        base.OnExit(e);
    }

    /// <summary>
    /// As an async void method it must catch everything itself, since an exception escaping here
    /// would not reach the caller; any failure is logged and turned into exit code 1.
    /// </summary>
    private async void UruchomTestPrzewodnika(Func<Task<string>> test)
    {
        int kod = 0;
        try
        {
            Log.Info("Test przewodnika zapisany: " + await test());
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Test przewodnika nie powiódł się.", wyjatek);
            kod = 1;
        }
        Shutdown(kod);
    }

    /// <summary>
    /// The shared runner for tests that differ only in name: nazwa is put into both log messages,
    /// and the exit code is 0 on success or 1 on any exception.
    /// </summary>
    private async void UruchomTest(Func<Task<string>> test, string nazwa)
    {
        int kod = 0;
        try
        {
            Log.Info($"Test {nazwa} zapisany: {await test()}");
        }
        catch (Exception wyjatek)
        {
            Log.Blad($"Test {nazwa} nie powiódł się.", wyjatek);
            kod = 1;
        }
        Shutdown(kod);
    }

    private async void UruchomTestBiura(string[] argumenty)
    {
        int kod = 0;
        try
        {
            Log.Info("Test biura zapisany: " + await TestBiura.UruchomAsync(argumenty));
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Test biura nie powiódł się.", wyjatek);
            kod = 1;
        }
        Shutdown(kod);
    }

    private async void UruchomTestUmiejscowienia(string[] argumenty)
    {
        int kod = 0;
        try
        {
            Log.Info("Test umiejscowienia zapisany: " +
                     await TestUmiejscowienia.UruchomAsync(argumenty));
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Test umiejscowienia nie powiódł się.", wyjatek);
            kod = 1;
        }
        Shutdown(kod);
    }

    private async void UruchomDiagnostyke(string[] argumenty)
    {
        int kod = 0;
        try
        {
            Log.Info("Diagnostyka zapisana: " + await Diagnostyka.UruchomAsync(argumenty));
        }
        catch (Exception wyjatek)
        {
            Log.Blad("Diagnostyka nie powiodła się.", wyjatek);
            kod = 1;
        }
        Shutdown(kod);
    }

    public void PokazLogowanie()
    {
        var logowanie = new LogowanieWindow();
        // When a main window has already closed, the next login window is centred on that window's
        // monitor rather than on the default screen.
        if (_monitorGlownego is { } monitor)
        {
            Okna.WysrodkujW(logowanie, monitor);
        }
        // Both a cancelled dialog and a missing Praca result end the application.
        if (logowanie.ShowDialog() != true || logowanie.Praca is not { } praca)
        {
            Shutdown();
            return;
        }

        // The manual position, 20 pixels from the login window, puts the window on that window's
        // monitor before it is maximised.
        var glowne = new MainWindow(praca)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = logowanie.Left + 20,
            Top = logowanie.Top + 20
        };
        // Okno główne startuje zmaksymalizowane na monitorze, na którym było okno logowania.
        glowne.WindowState = WindowState.Maximized;
        // Setting Application.MainWindow makes the new window the current main window each time
        // this method runs.
        MainWindow = glowne;
        // The monitor is taken on Closing, while the window still has a screen position, and is
        // used later when the login window is centred.
        glowne.Closing += (_, _) => _monitorGlownego = Okna.ObszarMonitora(glowne);
        glowne.Closed += (_, _) =>
        {
            if (glowne.PowrotDoLogowania)
            {
                // This call starts another login round, and each closed main window leads either
                // to the next round or to shutdown.
                PokazLogowanie();
            }
            else
            {
                Shutdown();
            }
        };
        glowne.Show();
    }

    private void Nieobsluzony(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Blad("Nieobsłużony wyjątek.", e.Exception);
        MessageBox.Show(
            "Wystąpił nieoczekiwany błąd:\n\n" + Komunikaty.Opisz(e.Exception) +
            "\n\nSzczegóły zapisano w dzienniku:\n" + Log.Katalog,
            "Rewizor Serwis", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the user has seen the
        // message.
        e.Handled = true;
    }
}
