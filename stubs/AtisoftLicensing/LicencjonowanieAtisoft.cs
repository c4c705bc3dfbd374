// Stand-in for the licensing SDK's facade (the real SDK is the maker's own and is not served by
// any registry). It never reaches a licence server, so it always refuses: work is not allowed
// and the state blocks writing.
using AtisoftLicensing.SDK.Client.Core.Models;
using Microsoft.Extensions.Logging;

namespace AtisoftLicensing.SDK.Client.Core.Core;

public enum SrodowiskoLicencji
{
    Produkcja,
}

public sealed class KonfiguracjaLicencjonowania
{
    public string NazwaProgramu { get; init; } = "";
    public string SekretProgramu { get; init; } = "";
    public SrodowiskoLicencji Srodowisko { get; init; }
    public string PolaczenieBazy { get; init; } = "";
    public string NazwaBazy { get; init; } = "";
    public string? Nip { get; init; }
    public string ProgramInsert { get; init; } = "";
    public string? WersjaProgramu { get; init; }
    public ILogger? Dziennik { get; init; }
}

public sealed record StanLicencji(bool BlokujeZapis, string Opis);

public sealed class LicencjonowanieAtisoft : IDisposable
{
    public const string Odmowa = "Brak licencji: serwer licencji jest niedostępny w tej kompilacji (zastępnik SDK licencjonowania).";

    private LicencjonowanieAtisoft()
    {
    }

    public static LicencjonowanieAtisoft Uruchom(KonfiguracjaLicencjonowania konfiguracja)
    {
        konfiguracja.Dziennik?.LogWarning("{Odmowa} Baza {Baza}.", Odmowa, konfiguracja.NazwaBazy);
        return new LicencjonowanieAtisoft();
    }

    // Never raised: the stand-in's state does not change.
    public event EventHandler? StanZmieniony { add { } remove { } }

    public KlientLicencji Klient { get; } = new();
    public object Sesja { get; } = new();
    public object Funkcje { get; } = new();
    public StanLicencji? Stan { get; } = new(true, Odmowa);

    public Task<WymogLicencji> WymagajZalogowaniaAsync(CancellationToken ct = default) =>
        Task.FromResult(new WymogLicencji(false, Odmowa));

    public void Dispose()
    {
    }
}
