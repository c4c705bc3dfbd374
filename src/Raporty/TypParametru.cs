/*
 * A single enumeration whose five members take values zero through four.
 */
namespace RewizorSerwis.Raporty {
    public enum TypParametru {
        Data,
        Tekst,
        Liczba,
        TakNie,
        Lista,
    }
}
