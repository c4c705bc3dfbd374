/*
 * Places windows relative to the screen and opens Explorer. The monitor's work area comes from the
 * user32 calls MonitorFromWindow and GetMonitorInfo in device pixels and is turned into WPF units
 * through the window's composition target, so it needs a window that already has a handle.
 * TrzymajNaMonitorze builds on that area, while WysrodkujW and DopasujDoEkranu work from the set
 * Width and Height before the window is shown. Explorer launches and folder creation log their
 * failures instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RewizorSerwis.Uslugi;

/// <summary>Położenie okien na monitorach i otwieranie plików w Eksploratorze.</summary>
public static class Okna
{
    /// <summary>Ustawia okno na środku obszaru (przed pokazaniem).</summary>
    public static void WysrodkujW(Window okno, Rect obszar)
    {
        okno.WindowStartupLocation = WindowStartupLocation.Manual;
        // Width is used because ActualWidth is still 0 before showing. Max(0, …) puts a window
        // wider than the area at its left edge. Example: area left 0 and width 1920 with an
        // 800-wide window gives left 560.
        okno.Left = obszar.Left + Math.Max(0, (obszar.Width - okno.Width) / 2);
        okno.Top = obszar.Top + Math.Max(0, (obszar.Height - okno.Height) / 2);
    }

    /// <summary>Obszar roboczy monitora, na którym jest okno; null, gdy okno nie ma jeszcze uchwytu.</summary>
    public static Rect? ObszarMonitora(Window okno)
    {
        var uchwyt = new WindowInteropHelper(okno).Handle;
        // Before the window is shown there is no handle or composition target, and null is
        // returned.
        if (uchwyt == IntPtr.Zero || PresentationSource.FromVisual(okno)?.CompositionTarget is not { } cel)
            return null;
        // Win32 requires the size field to be set before GetMonitorInfo fills the structure.
        var info = new MonitorInfo { Rozmiar = Marshal.SizeOf<MonitorInfo>() };
        // Nearest picks a monitor even when the window lies entirely off screen.
        if (!GetMonitorInfo(MonitorFromWindow(uchwyt, MonitorDefaultToNearest), ref info))
            return null;
        // Device pixels to WPF units.
        var m = cel.TransformFromDevice;
        // Praca is the monitor's work area, without the taskbar.
        return new Rect(m.Transform(new Point(info.Praca.Lewo, info.Praca.Gora)),
            m.Transform(new Point(info.Praca.Prawo, info.Praca.Dol)));
    }

    /// <summary>Przesuwa okno tak, żeby całe mieściło się na swoim monitorze.</summary>
    public static void TrzymajNaMonitorze(Window okno)
    {
        if (ObszarMonitora(okno) is not { } obszar) return;
        // Min pulls the right edge inside and Max then keeps the left edge visible, so an
        // oversized window aligns left. Example: area 0–1920, width 800, left 1500 gives Min(1500,
        // 1120) = 1120.
        okno.Left = Math.Max(obszar.Left, Math.Min(okno.Left, obszar.Right - okno.ActualWidth));
        okno.Top = Math.Max(obszar.Top, Math.Min(okno.Top, obszar.Bottom - okno.ActualHeight));
    }

    /// <summary>Wyciąga okno na wierzch, nie zostawiając go „zawsze na wierzchu”.</summary>
    public static void NaWierzch(Window okno)
    {
        okno.Activate();
        // Turning Topmost on and straight off raises the window above others without leaving it
        // always on top.
        okno.Topmost = true;
        okno.Topmost = false;
        okno.Focus();
    }

    /// <summary>Zmniejsza okno (przed pokazaniem) do obszaru roboczego ekranu.</summary>
    public static void DopasujDoEkranu(Window okno)
    {
        var obszar = SystemParameters.WorkArea;
        // Minimums are lowered first, so a larger MinWidth or MinHeight cannot override the size
        // limits below.
        okno.MinWidth = Math.Min(okno.MinWidth, obszar.Width);
        okno.MinHeight = Math.Min(okno.MinHeight, obszar.Height);
        okno.Width = Math.Min(okno.Width, obszar.Width);
        okno.Height = Math.Min(okno.Height, obszar.Height);
    }

    /// <summary>Eksplorator z zaznaczonym plikiem.</summary>
    public static void PokazPlik(string plik) => Uruchom("explorer.exe", $"/select,\"{plik}\"");

    /// <summary>
    /// The folder is created first so Explorer has something to open; if creation fails it is
    /// logged and Explorer still starts.
    /// </summary>
    public static void OtworzKatalog(string katalog)
    {
        try { Directory.CreateDirectory(katalog); }
        catch (Exception ex) { Log.Ostrzezenie("Nie udało się utworzyć katalogu " + katalog + ".", ex); }
        Uruchom("explorer.exe", $"\"{katalog}\"");
    }

    private static void Uruchom(string program, string argumenty)
    {
        // Only the process handle is released; Explorer keeps running. Process.Start can return
        // null, hence the null check.
        try { Process.Start(program, argumenty)?.Dispose(); }
        catch (Exception ex) { Log.Ostrzezenie($"Nie udało się uruchomić {program} {argumenty}.", ex); }
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST from the Win32 API.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Prostokat
    {
        public int Lewo, Gora, Prawo, Dol;
    }

    /// <summary>
    /// Field order matches the Win32 MONITORINFO layout: size, monitor rectangle, work rectangle,
    /// flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Rozmiar;
        public Prostokat Monitor;
        public Prostokat Praca;
        public uint Flagi;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr uchwyt, uint flagi);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
