// Stand-in result types of the licensing SDK (the real SDK is the maker's own and is not served
// by any registry).
namespace AtisoftLicensing.SDK.Client.Core.Models;

public sealed record WymogLicencji(bool WolnoPracowac, string Komunikat)
{
    public override string ToString() => WolnoPracowac ? "wolno pracować" : "odmowa - " + Komunikat;
}

public sealed record InformacjaLicencji(IReadOnlyList<string> Features, string? Tier);

public sealed record DostepDoFunkcji(bool Wolno, string Stan, string PelnyOpis);
