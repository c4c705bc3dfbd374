using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Wyszukiwanie elementów w otwartych oknach na potrzeby przewodnika.
/// </summary>
internal static class Elementy
{
    /// <summary>
    /// Ostatnie <i>widoczne</i> otwarte okno typu <typeparamref name="T"/> - nie musi to być
    /// <c>Application.MainWindow</c>.
    /// </summary>
    public static T? Okno<T>() where T : Window
        => System.Windows.Application.Current.Windows.OfType<T>().LastOrDefault(static w => w.IsVisible);

    /// <summary>Przycisk okna z takim napisem (po <c>StartsWith</c> - <c>"PDF"</c> łapie "PDF →" oraz "PDF (.pdf)").</summary>
    public static Button? Przycisk(DependencyObject okno, string poczatekTresci)
        => Potomek<Button>(okno, b => b.Content is string s && s.StartsWith(poczatekTresci, StringComparison.Ordinal));

    /// <summary>
    /// „Kliknięcie” programowe - podnosi zdarzenie <c>ClickEvent</c> przycisku.
    /// Tylko gdy przycisk jest i włączony i widoczny - nie wciskamy w ciemno.
    /// </summary>
    public static void Kliknij(System.Windows.Controls.Primitives.ButtonBase? przycisk)
    {
        // Raising ClickEvent runs the Click handlers only. A Command bound to the button is not
        // executed this way. Disabled or hidden buttons are skipped silently.
        if (przycisk is { IsEnabled: true, IsVisible: true })
            przycisk.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>Wiersz drzewa = jego nagłówek (<c>PART_Header</c> z szablonu), a bez niego cały element.</summary>
    public static FrameworkElement? Naglowek(TreeViewItem element)
        => element.Template?.FindName("PART_Header", element) as FrameworkElement ?? element;

    /// <summary>Pierwszy w drzewie wizualnym potomek typu <typeparamref name="T"/> spełniający warunek; <c>null</c>, gdy brak.</summary>
    public static T? Potomek<T>(DependencyObject? korzen, Func<T, bool>? warunek = null) where T : DependencyObject
    {
        if (korzen is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(korzen); i++)
        {
            var dziecko = VisualTreeHelper.GetChild(korzen, i);
            if (dziecko is T t && (warunek is null || warunek(t))) return t;
            if (Potomek(dziecko, warunek) is { } glebiej) return glebiej;
        }
        return null;
    }
}
