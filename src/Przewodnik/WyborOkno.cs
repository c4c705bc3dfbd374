/*
 * Builds in code a modal dialog with one button per guide path, in the order of Sciezki.Wszystkie,
 * each showing the path's icon, name and description. Clicking a path button stores that path and
 * sets DialogResult to true, which closes the window. Wybierz shows the dialog and returns the
 * stored path only when ShowDialog returned true, so Anuluj, Escape or the title-bar close all
 * give null. Styles and brushes come from FindResource, which throws when a key is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RewizorSerwis.Model;

namespace RewizorSerwis.Przewodnik;

/// <summary>Wybór ścieżki przewodnika - przyciski w kolejności <see cref="Sciezki.Wszystkie"/>.</summary>
internal sealed class WyborOkno : Window
{
    /// <summary>
    /// Set only by a path button's click; it stays null when the dialog is cancelled.
    /// </summary>
    private Sciezka? _wybrana;

    private WyborOkno(Window wlasciciel, LiniaProgramu linia)
    {
        Owner = wlasciciel;
        Title = "Przewodnik";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("Brush.Canvas");

        var glowa = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        glowa.Children.Add(new TextBlock { Text = "Przewodnik", Style = (Style)FindResource("Text.Display"), FontSize = 19 });
        glowa.Children.Add(new TextBlock
        {
            Text = $"Wybierz ścieżkę przewodnika po programie {linia.Nazwa()}.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)FindResource("Text.Muted"),
            Margin = new Thickness(0, 6, 0, 0),
        });
        foreach (var sciezka in Sciezki.Wszystkie)
        {
            // The icon text is drawn in Segoe MDL2 Assets, so Ikona is read as a glyph of that
            // font.
            var ikona = new TextBlock
            {
                Text = sciezka.Ikona,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            };
            var opis = new StackPanel();
            opis.Children.Add(new TextBlock { Text = sciezka.Nazwa, Style = (Style)FindResource("Text.Body"), FontWeight = FontWeights.SemiBold });
            opis.Children.Add(new TextBlock { Text = sciezka.Opis, Style = (Style)FindResource("Text.Caption"), TextWrapping = TextWrapping.Wrap });
            var tresc = new DockPanel();
            // The icon is docked left, and the description, added last, fills the rest because a
            // DockPanel's last child fills by default.
            DockPanel.SetDock(ikona, Dock.Left);
            tresc.Children.Add(ikona);
            tresc.Children.Add(opis);

            // Stretching the content lets the DockPanel span the whole button width, so a long
            // description wraps instead of widening the window.
            var przycisk = new Button
            {
                Content = tresc,
                Style = (Style)FindResource("Button.Secondary"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0),
            };
            // Each foreach iteration has its own variable in C#, so every button's lambda keeps
            // its own path.
            przycisk.Click += (_, _) =>
            {
                _wybrana = sciezka;
                // On a window shown with ShowDialog, setting DialogResult closes it and makes
                // ShowDialog return this value.
                DialogResult = true;
            };
            glowa.Children.Add(przycisk);
        }
        // IsCancel makes both this button and Escape close the dialog with DialogResult false, so
        // Wybierz returns null.
        glowa.Children.Add(new Button
        {
            Content = "Anuluj",
            Style = (Style)FindResource("Button.Ghost"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        });
        Content = glowa;
    }

    /// <summary>Wybrana ścieżka albo null, gdy użytkownik zrezygnował.</summary>
    public static Sciezka? Wybierz(Window wlasciciel, LiniaProgramu linia)
    {
        var okno = new WyborOkno(wlasciciel, linia);
        return okno.ShowDialog() == true ? okno._wybrana : null;
    }
}
