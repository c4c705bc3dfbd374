// Stand-in for the licensing SDK's WPF panel (the real SDK is the maker's own and is not served
// by any registry). The panel only shows the refusal in a plain message.
using System.Data.Common;
using System.Windows;
using AtisoftLicensing.SDK.Client.Core;
using AtisoftLicensing.SDK.Client.Core.Core;

namespace AtisoftLicensing.Ui.Wpf;

public sealed class KonfiguracjaPanelu
{
    public SrodowiskoLicencji Srodowisko { get; init; }
    public string NazwaProgramu { get; init; } = "";
    public string SekretProgramu { get; init; } = "";
    public DbConnection? Baza { get; init; }
    public string NazwaBazy { get; init; } = "";
    public string? Nip { get; init; }
    public string ProgramInsert { get; init; } = "";
    public string? WersjaProgramu { get; init; }
    public bool OfertaWlaczona { get; init; }
    public bool PlatnosciWlaczone { get; init; }
    public KlientLicencji? Klient { get; init; }
    public object? Sesja { get; init; }
    public object? Funkcje { get; init; }
    public LicencjonowanieAtisoft? Fasada { get; init; }
}

public sealed class Licencjonowanie : IDisposable
{
    private Licencjonowanie()
    {
    }

    public static Licencjonowanie Utworz(KonfiguracjaPanelu konfiguracja) => new();

    public void Pokaz(Window wlasciciel) =>
        MessageBox.Show(wlasciciel, LicencjonowanieAtisoft.Odmowa, "Konto i licencja", MessageBoxButton.OK, MessageBoxImage.Warning);

    public void Dispose()
    {
    }
}
