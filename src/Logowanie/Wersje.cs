/*
 * Wraps a subject as a bindable list row holding a selection flag and a chosen balance version,
 * raising PropertyChanged on every set; the version picker is visible only when the subject's
 * program satisfies PrzyFirmie.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using RewizorSerwis.Model;

namespace RewizorSerwis.Logowanie;

public sealed record WersjaNaLiscie(WersjaBilansu Wartosc, string Nazwa)
{
    /// <summary>
    /// Returns only the name, so list controls display it without a template.
    /// </summary>
    public override string ToString() => Nazwa;
}

public sealed class PodmiotNaLiscie: INotifyPropertyChanged
{
    public static IReadOnlyList<WersjaNaLiscie> WszystkieWersje { get; } =
        WersjaBilansuRozszerzenia.Wszystkie
            .Select(w => new WersjaNaLiscie(w, w.Nazwa()))
            .ToList();

    private bool _zaznaczony;
    /// <summary>
    /// Starts at the first shared entry, the same value the setter falls back to on null.
    /// </summary>
    private WersjaNaLiscie _wersja = WszystkieWersje[0];

    public required Podmiot Podmiot { get; init; }
    public IReadOnlyList<WersjaNaLiscie> Wersje => WszystkieWersje;
    /// <summary>
    /// Recomputed on each read and never announced through PropertyChanged.
    /// </summary>
    public Visibility WersjaWidocznosc =>
        Podmiot.Program.PrzyFirmie() ? Visibility.Visible : Visibility.Collapsed;

    public bool Zaznaczony
    {
        get => _zaznaczony;
        set
        {
            _zaznaczony = value;
            Zmiana();
        }
    }

    public WersjaNaLiscie Wersja
    {
        get => _wersja;
        set
        {
            _wersja = value ?? WszystkieWersje[0];
            Zmiana();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "Wersja" when called from that
    /// setter.
    /// </summary>
    private void Zmiana([CallerMemberName] string? nazwa = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nazwa));
}
