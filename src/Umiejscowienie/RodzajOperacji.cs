/*
 * Two-member enumeration in which Dodanie equals zero, so it is the default value.
 */
namespace RewizorSerwis.Umiejscowienie {
    public enum RodzajOperacji { Dodanie, Usuniecie }
}
