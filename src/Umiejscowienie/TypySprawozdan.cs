/*
 * Numeric report-type codes compared with KontekstSprawozdania.TypSprawozdania: balance sheet 1,
 * profit and loss 2.
 */
namespace RewizorSerwis.Umiejscowienie;

/// <summary>Typy sprawozdania (<see cref="KontekstSprawozdania.TypSprawozdania"/>).</summary>
internal static class TypySprawozdan
{
    public const int Bilans = 1;
    public const int RachunekZyskowIStrat = 2;
}
