/*
 * Help window attached to the given owner, showing the assembly's three-part version, for example
 * 1.4.2, and closing when its button is clicked.
 */
using System.Windows;

namespace RewizorSerwis;

public partial class PomocOkno : Window
{
    public PomocOkno(Window wlasciciel)
    {
        InitializeComponent();
        Owner = wlasciciel;
        WersjaText.Text = $"Rewizor Serwis {typeof(PomocOkno).Assembly.GetName().Version?.ToString(3)} · Przykładowa Firma Sp. z o.o.";
    }

    private void Zamknij_Click(object sender, RoutedEventArgs e) => Close();
}
