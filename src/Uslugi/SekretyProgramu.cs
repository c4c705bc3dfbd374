namespace RewizorSerwis.Uslugi;

/// <summary>Stałe licencjonowania i przełączniki tej kompilacji programu.</summary>
internal static class SekretyProgramu
{
    /// <summary>Klucz programu w serwisie licencjonowania i panelu producenta.</summary>
    public const string NazwaProgramu = "ATIKONTABILANSIRZS";

    public const AtisoftLicensing.SDK.Client.Core.Core.SrodowiskoLicencji Srodowisko =
        AtisoftLicensing.SDK.Client.Core.Core.SrodowiskoLicencji.Produkcja;

    /// <summary>Klucz API środowiska testowego.</summary>
    private const string Staging = "";

    /// <summary>Klucz API środowiska produkcyjnego.</summary>
    private const string Produkcja = "<API_KEY>";

    /// <summary>Czy w tej kompilacji włączona jest oferta.</summary>
    public const bool OfertaWlaczona = true;

    /// <summary>Czy w tej kompilacji włączone są płatności.</summary>
    public const bool PlatnosciWlaczone = false;

    /// <summary>
    /// This always returns the production key, whatever Srodowisko says. A blank value makes
    /// Skonfigurowany false.
    /// </summary>
    public static string Biezacy => Produkcja;

    /// <summary>Czy w tej kompilacji jest klucz API.</summary>
    public static bool Skonfigurowany => !string.IsNullOrWhiteSpace(Biezacy);
}
