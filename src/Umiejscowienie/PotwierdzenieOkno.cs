/*
 * Builds a modal confirmation window entirely in code: a title, a description, an optional red
 * warning, a list of the operation's items, a fixed note and a text box. Typing the required word
 * into the box enables the execute button, and clicking it sets DialogResult to true. The back
 * button cancels instead. Every brush, style and size is looked up with FindResource, so those
 * resource keys must be reachable from this window or the constructor throws. Keyboard focus goes
 * to the text box once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>Potwierdzenie operacji piszącej do definicji sprawozdania — lista pozycji operacji,
/// opcjonalne ostrzeżenie, a u dołu pole, w które trzeba wpisać wymagane słowo, żeby odblokować
/// przycisk wykonania.</summary>
public sealed class PotwierdzenieOkno : Window
{
    /// <summary>
    /// Default required word when the caller passes none; the default prompt text also quotes it.
    /// </summary>
    public const string Slowo = "POTWIERDZAM";

    private readonly TextBox _potwierdzenie;
    private readonly Button _wykonaj;
    private readonly string _wymagane; // porównanie bez względu na wielkość liter

    public PotwierdzenieOkno(
        Window wlasciciel,
        string tytul,
        string opis,
        IEnumerable<string> pozycje,
        string przycisk,
        string? ostrzezenie = null,
        string? wymagane = null,
        string? polecenie = null
    )
    {
        // A null argument falls back to Slowo; any other value replaces it for the whole lifetime
        // of the window.
        _wymagane = wymagane ?? Slowo;
        Owner = wlasciciel;
        Title = tytul;
        Width = 720;
        SizeToContent = SizeToContent.Height;
        // With SizeToContent.Height the window grows with its content, and this cap keeps it 60
        // units shorter than the work area.
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("Brush.Canvas");
        Icon = wlasciciel.Icon;

        // ToList enumerates the caller's sequence once, at construction; MaxHeight 320 makes a
        // long list scroll inside the box instead of stretching the window.
        var pozycjeLista = new ListBox
        {
            ItemsSource = pozycje.ToList(),
            MaxHeight = 320,
            Margin = new Thickness(0, 12, 0, 0),
            BorderBrush = (Brush)FindResource("Brush.Line"),
            FontFamily = (FontFamily)FindResource("Font.Ui"),
            FontSize = 12.5,
        };

        _potwierdzenie = new TextBox
        {
            Style = (Style)FindResource("TextBox.Minimal"),
            Height = (double)FindResource("Wysokosc.Pola"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The lambda reads _wykonaj, which is assigned a few lines below; this works because the
        // handler only runs on later edits. The text is trimmed and compared case-insensitively,
        // so " potwierdzam " enables the button, while "POTWIERDZAM." does not.
        _potwierdzenie.TextChanged += (_, _) =>
            _wykonaj.IsEnabled = _potwierdzenie.Text.Trim().Equals(_wymagane, StringComparison.OrdinalIgnoreCase);

        // The button starts disabled, so neither a click nor Enter through IsDefault can confirm
        // before the word matches.
        _wykonaj = new Button
        {
            Content = przycisk,
            Style = (Style)FindResource("Button.Primary"),
            IsEnabled = false,
            IsDefault = true,
            Margin = new Thickness(10, 0, 0, 0),
        };
        // Setting DialogResult closes a window opened with ShowDialog, and that call then returns
        // true.
        _wykonaj.Click += (_, _) => DialogResult = true;

        // IsCancel makes Escape or this button close the dialog with a false result.
        var wroc = new Button { Content = "Wróć", Style = (Style)FindResource("Button.Ghost"), IsCancel = true };

        // A Collapsed border takes no layout space, so without a warning the list follows the
        // description directly.
        var ostrzez = new Border
        {
            Visibility = ostrzezenie is null ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(12, 9, 12, 9),
            CornerRadius = new CornerRadius(5),
            Background = (Brush)FindResource("Brush.DangerTlo"),
            BorderBrush = (Brush)FindResource("Brush.Danger"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = ostrzezenie ?? "",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("Text.Body"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Brush.Danger"),
            },
        };

        var glowa = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        glowa.Children.Add(new TextBlock
            {
                Text = tytul,
                Style = (Style)FindResource("Text.Display"),
                FontSize = 19,
                TextWrapping = TextWrapping.Wrap,
            }
        );
        glowa.Children.Add(new TextBlock
            {
                Text = opis,
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("Text.Muted"),
                Margin = new Thickness(0, 6, 0, 0),
            }
        );
        glowa.Children.Add(ostrzez);
        glowa.Children.Add(pozycjeLista);
        // The note text is the same for every operation shown in this window.
        glowa.Children.Add(new Border
            {
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(5),
                Background = (Brush)FindResource("Brush.WarningTlo"),
                BorderBrush = (Brush)FindResource("Brush.Warning"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Style = (Style)FindResource("Text.Body"),
                    FontSize = 12.5,
                    Text =
                        "Zmiana trafi do definicji sprawozdania w Rewizorze tak, jak zapis z okna „Definiuj”."
                        + " Każdą operację można później cofnąć w oknie „Podłączenia konta i historia”.",
                },
            }
        );
        // A caller that passes its own required word should also pass polecenie, because the
        // fallback prompt always names Slowo.
        glowa.Children.Add(new TextBlock
            {
                Text = polecenie ?? $"Wpisz {Slowo}, żeby potwierdzić",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("Text.Label"),
                Margin = new Thickness(0, 14, 0, 0),
            }
        );
        glowa.Children.Add(_potwierdzenie);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        przyciski.Children.Add(wroc);
        przyciski.Children.Add(_wykonaj);
        glowa.Children.Add(przyciski);

        Content = glowa;
        // Focus is requested on Loaded because the text box is not yet in a displayed window while
        // the constructor runs.
        Loaded += (_, _) => _potwierdzenie.Focus();
    }
}
