namespace RewizorSerwis.Uslugi;

/// <summary>Liczebnik z rzeczownikiem odmienionym po polsku: 1 firma, 2 firmy, 5 firm.</summary>
public static class Odmiana
{
    /// <summary>„n słowo”: jeden dla 1, kilka dla końcówek 2-4 (poza 12-14), wiele dla pozostałych.</summary>
    public static string Licz(int n, string jeden, string kilka, string wiele)
    {
        var slowo = n == 1 ? jeden
            : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? kilka
            : wiele;
        return $"{n} {slowo}";
    }

    public static string Firmy(int n) => Licz(n, "firma", "firmy", "firm");

    public static string Konta(int n) => Licz(n, "konto", "konta", "kont");
}
