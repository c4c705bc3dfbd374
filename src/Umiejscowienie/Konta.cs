namespace RewizorSerwis.Umiejscowienie;

/// <summary>Typy sprawozdania (<see cref="KontekstSprawozdania.TypSprawozdania"/>).</summary>
internal static class Konta
{
    public const int Bilans = 1;
    public const int BilansZysków = 2;
}
