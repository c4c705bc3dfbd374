/*
 * Groups string constants as const fields, so callers compile their values in directly.
 */
namespace RewizorSerwis.Uslugi {
    internal static class KodyFunkcji {
        public const string Raporty = "RAPORTY";
        public const string PodlaczanieKont = "PODLACZANIE_KONT";
        public const string TrybBiura = "TRYB_BIURA";
    }
}
