// Stand-in for the licensing SDK's client (the real SDK is the maker's own and is not served by
// any registry). With no licence server it always refuses: no cached licence, no feature allowed.
using AtisoftLicensing.SDK.Client.Core.Models;

namespace AtisoftLicensing.SDK.Client.Core;

public sealed class KlientLicencji
{
    public Task<InformacjaLicencji?> GetCachedLicenseAsync(CancellationToken ct = default) =>
        Task.FromResult<InformacjaLicencji?>(null);

    public Task<DostepDoFunkcji> SprawdzDostepDoFunkcjiAsync(string kod, CancellationToken ct = default) =>
        Task.FromResult(new DostepDoFunkcji(false, "brak licencji", $"Funkcja {kod} nie jest objęta licencją (brak serwera licencji)."));
}
