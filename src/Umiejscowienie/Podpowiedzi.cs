using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Podpowiedzi pozycji sprawozdania dla konta. Dwie ścieżki: definicje (zapisane w klientach —
/// pokrywają konto i jego analityki), a gdy definicji brak, dopasowanie nazwy konta do etykiet
/// pól schematu. Wyłącznie informacyjne — wiążąca decyzja należy zawsze do biegłego.
/// </summary>
public static class Podpowiedzi
{
    /// <summary>Słowa przeciwstawne — gdy jedno występuje w nazwie konta a drugie w polu, to nie zbieżność, lecz przeciwieństwo.</summary>
    private static readonly (string Konto, string Pole)[] Przeciwne =
    [
        ("przychod", "koszt"), ("zysk", "strat"), ("naleznos", "zobowiaz"),
        ("udziel", "zaciag"), ("udziel", "otrzym"), ("przekaz", "otrzym"), ("dlugoterm", "krotkoterm"),
    ];

    /// <summary>
    /// Podpowiedź z definicji klienta: najpierw konkretnego konta, potem jego analityk,
    /// potem najbliższego rodzeństwa pod wspólnym prefiksem numeru.
    /// </summary>
    public static Podpowiedz? Dla(
        string konto, string syntetyka, IReadOnlyList<DefinicjaKonta> definicje,
        IReadOnlyDictionary<int, PoleSprawozdania> pola)
    {
        if (konto != syntetyka)
        {
            // Matching on syntetyka plus "-" keeps "201" from taking in "2011" or "2011-01".
            var analityki = definicje.Where(d => d.Konto == syntetyka || d.Konto.StartsWith(syntetyka + "-", StringComparison.Ordinal)).ToList();
            var trafienie = Najczestsza(analityki, pola, "jak inne analityki konta " + syntetyka);
            if (trafienie is not null) return trafienie;
        }
        var cyfry = new string(konto.Where(char.IsDigit).ToArray());
        // The longer prefix (up to three digits, shorter than the number) is tried before the
        // two-digit one. For example, "201-05" gives digits "20105" and prefixes "201", then "20".
        for (var n = Math.Min(cyfry.Length - 1, 3); n >= 2; n--)
        {
            var poczatek = cyfry[..n];
            var kandydaci = definicje.Where(d => new string(d.Konto.Where(char.IsDigit).ToArray()).StartsWith(poczatek, StringComparison.Ordinal)).ToList();
            var trafienie = Najczestsza(kandydaci, pola, "jak konta " + poczatek + "*");
            if (trafienie is not null) return trafienie;
        }
        return null;
    }

    /// <summary>Słowa „najsłabsze" — nie niosą informacji o tym, czego dotyczy pole.</summary>
    private static bool Slabe(string slowo) =>
        slowo.StartsWith("pozostal") || slowo.StartsWith("jednost") || slowo.StartsWith("inn") || slowo.StartsWith("powiazan");

    /// <summary>
    /// Waga słowa w porównaniu: „pozostałe” czy „jednostki” nie decydują tak samo jak
    /// „należności” czy „amortyzacji”.
    /// </summary>
    private static double Waga(string slowo) => Slabe(slowo) ? 0.5 : 1.0;

    /// <summary>
    /// Czy nazwa konta i nazwa pola to te same pojęcia w przeciwnych wersjach — wtedy
    /// wspólne słowo nie świadczy o zbieżności.
    /// </summary>
    private static bool Sprzeczne(IEnumerable<string> slowaKonta, IEnumerable<string> slowaPola)
    {
        var k = slowaKonta.ToList();
        var p = slowaPola.ToList();
        // The check runs in both directions. A "przychody" account against a "koszty" field is
        // contradictory, unless the account name also contains a cost word itself.
        return Przeciwne.Any(x => (k.Any(w => w.StartsWith(x.Konto)) && p.Any(w => w.StartsWith(x.Pole)) && !k.Any(w => w.StartsWith(x.Pole)))
                               || (k.Any(w => w.StartsWith(x.Pole)) && p.Any(w => w.StartsWith(x.Konto)) && !k.Any(w => w.StartsWith(x.Konto))));
    }

    /// <summary>Słowa rozdziału, do którego należy konto, wynikające z jego numeru (zespół klasy).</summary>
    private static IReadOnlyList<string> KontekstZespolu(string? konto) =>
        konto?.FirstOrDefault(char.IsDigit) switch
        {
            '0' => ["trwale", "dlugoterminowe"],
            '1' => ["obrotowe", "krotkoterminowe"],
            '2' => ["krotkoterminowe"],
            '3' or '6' => ["obrotowe", "zapasy"],
            '8' => ["kapital", "fundusz"],
            _ => [],
        };

    /// <summary>Podpowiedź wg nazwy konta i etykiet pól schematu; pusta, gdy dopasowanie zbyt słabe.</summary>
    /// <param name="nazwaNadrzednego">Nazwa konta nadrzędnego — źródło szerszego kontekstu.</param>
    public static Podpowiedz? PoNazwie(string nazwaKonta, IReadOnlyDictionary<int, PoleSprawozdania> pola,
        string? konto = null, IReadOnlyList<DefinicjaKonta>? definicje = null, string? nazwaNadrzednego = null)
    {
        var najblizsi = Sasiedztwo(konto, definicje);
        var slowaSasiada = Slowa(nazwaNadrzednego ?? "").Distinct().ToList();
        var kontekst = KontekstZespolu(konto);
        var slowa = Slowa(nazwaKonta).Distinct().ToList();
        if (slowa.Count == 0) return null;
        if (slowa.Contains("sprzedaz"))
            // sprzedaż bez „kosztu” ani „wartości” to przychody ze sprzedaży
            if (!slowa.Any(w => w.StartsWith("koszt") || w.StartsWith("wartos"))) slowa.Add("przychody");

        Podpowiedz? najlepszy = null;
        // Every field passing the 0.5 coverage threshold scores above zero, so the first such
        // field always replaces this starting value.
        var najlepszyWynik = (Wynik: 0d, Wspolne: 0, Pokrycie: 0d, Lisc: false, Glebokosc: 0);
        foreach (var pole in pola.Values.Where(p => p.Definiowalne))
        {
            var wlasne = Slowa(pole.Etykieta).ToList();
            var nadrzedne = new List<string>();
            for (var r = pole.Nadrzedne; r is not null; r = r.Nadrzedne) nadrzedne.AddRange(Slowa(r.Etykieta));

            var wspolneWl = slowa.Where(s => wlasne.Any(w => Pasuje(s, w))).ToList();
            if (!wspolneWl.Any(s => !Slabe(s))) continue;                 // brak dopasowania „mocnego”
            if (Sprzeczne(slowa, wlasne.Concat(nadrzedne))) continue;     // przeciwne pojęcia (np. przychody ↔ koszty)
            // pozycja wypunktowana („- krótkoterminowe”) nie może być podpowiedziana samym
            // wspólnym słowem nadrzędnego, gdy konto niczego nie objaśnia konkretniej
            if (pole.Etykieta.TrimStart().StartsWith('-') || pole.Etykieta.TrimStart().StartsWith('–'))
            {
                var nadrzednaNazwa = pole.Nadrzedne is null ? [] : Slowa(pole.Nadrzedne.Etykieta).ToList();
                if (wspolneWl.All(s => nadrzednaNazwa.Any(w => Pasuje(s, w)))) continue;
            }
            var wspolneNad = slowa.Except(wspolneWl).Where(s => nadrzedne.Any(w => Pasuje(s, w))).ToList();

            var waga = slowa.Sum(Waga);
            // Words shared only with ancestor labels count half. Account words "naleznosci",
            // "krotkoterminowe" and "pozostale" weigh 1 + 1 + 0.5 = 2.5. With "naleznosci" in the
            // label and "krotkoterminowe" in a parent, coverage is (1 + 0.5) / 2.5 = 0.6.
            var pokrycie = (wspolneWl.Sum(Waga) + 0.5 * wspolneNad.Sum(Waga)) / waga;
            if (pokrycie < 0.5) continue;

            // kontekst konta nadrzędnego: jego słowa w etykiecie pozycji liczą się w pełni, w pozycjach nadrzędnych w połowie
            var dookola = slowaSasiada.Count == 0 ? 0d
                : slowaSasiada.Sum(s => wlasne.Any(w => Pasuje(s, w)) ? 1.0 : nadrzedne.Any(w => Pasuje(s, w)) ? 0.5 : 0d) / slowaSasiada.Count;

            // The parent account adds up to 0.3, the class context up to 0.06, and the
            // related-units penalty takes 0.02. Coverage therefore dominates, and the smaller
            // terms mostly settle close calls.
            var wynik = pokrycie + 0.3 * dookola;
            // zespół klasy konta (numer konta ↔ rozdział „Bilans”) i pasujące słowa rozdziału nadrzędnego
            if (kontekst.Count > 0) wynik += 0.06 * kontekst.Count(z => wlasne.Concat(nadrzedne).Any(w => Pasuje(z, w))) / kontekst.Count;
            // pozycje „jednostek powiązanych” tylko dla kont, które o powiązanych mówią
            if (!slowa.Any(w => w.StartsWith("powiazan")) && wlasne.Concat(nadrzedne).Any(w => w.StartsWith("powiazan"))) wynik -= 0.02;
            // sąsiedztwo numeru: pozycja kont o wspólnym początku numeru wygrywa o włos
            var blisko = najblizsi.GetValueOrDefault(pole.Id);
            // The final tie-breaker prefers deeper fields. Number proximity is already folded into
            // Wynik and adds at most 0.012.
            var kandydat = (
                Wynik: wynik + 0.004 * Math.Min(blisko, 3),
                Wspolne: wspolneWl.Count,
                // etykieta w większej części pokryta nazwą konta wygrywa
                Pokrycie: (double)wspolneWl.Count / Math.Max(1, wlasne.Count),
                Lisc: pole.Podrzedne.All(p => !p.Definiowalne),
                Glebokosc: Glebokosc(pole));
            // Lepszy is strict, so on a full tie the field met first in the dictionary's order is
            // kept.
            if (Lepszy(kandydat, najlepszyWynik))
            {
                najlepszyWynik = kandydat;
                // blisko > 0 only when Sasiedztwo got a non-empty account number, so konto is not
                // null here.
                najlepszy = new Podpowiedz(
                    pole,
                    "",
                    false,
                    $"nazwa: wspólne słowa „{string.Join(", ", wspolneWl.Concat(wspolneNad))}” ({pokrycie:P0} nazwy konta)"
                    + (blisko > 0 ? "; w tej pozycji konta " + konto![..Math.Min(blisko, konto!.Length)] + "…" : ""));
            }
        }
        return najlepszy is null ? null : DoSzczegolowej(najlepszy, slowa.Concat(slowaSasiada).Distinct().ToList());
    }

    /// <summary>
    /// Schodzi z pozycji na poziom niżej: do pozycji podrzędnej, która objaśnia dalsze słowa
    /// konta, a w braku takiej do pozycji „inne/pozostałe”.
    /// </summary>
    private static Podpowiedz DoSzczegolowej(Podpowiedz p, List<string> slowaKonta)
    {
        var pole = p.Pole;
        while (true)
        {
            var podrzedne = pole.Podrzedne.Where(d => d.Definiowalne).ToList();
            if (podrzedne.Count == 0) break;
            var biezace = Slowa(pole.Etykieta).ToList();
            // Only non-weak account words that the current label does not already explain can
            // steer the descent.
            var nowe = slowaKonta.Where(s => !biezace.Any(w => Pasuje(s, w)) && !Slabe(s)).ToList();
            // First() cannot fail because podrzedne is non-empty. On equal counts the stable sort
            // keeps the earliest child.
            var najlepszeDziecko = podrzedne
                .Select(d => (Pole: d, Wspolne: nowe.Count(s => Slowa(d.Etykieta).Any(w => Pasuje(s, w)))))
                .OrderByDescending(x => x.Wspolne).First();
            // When no child explains a further word, the descent goes only into a child whose
            // label begins with "inn…" or "pozostal…". Otherwise it stops at the current field.
            var nastepne = najlepszeDziecko.Wspolne > 0 ? najlepszeDziecko.Pole
                : podrzedne
                   .FirstOrDefault(d => Slowa(d.Etykieta).FirstOrDefault() is { } sl && (sl.StartsWith("inn") || sl.StartsWith("pozostal")));
            if (nastepne is null) break;
            pole = nastepne;
        }
        // The comparison is by reference, and the original suggestion is returned unchanged when
        // no step down was taken.
        return pole == p.Pole ? p : p with { Pole = pole, Uzasadnienie = p.Uzasadnienie + "; pozycja szczegółowa „" + pole.EtykietaPelna + "”" };
    }

    /// <summary>Numer konta nadrzędnego (bez ostatniego członu po – ) albo null.</summary>
    public static string? NumerNadrzednego(string konto)
    {
        var ostatni = konto.LastIndexOf('-');
        // The result is null both when there is no dash and when the dash is the first character.
        // "201-05-1" gives "201-05".
        return ostatni <= 0 ? null : konto[..ostatni];
    }

    /// <summary>
    /// Pozycje sprawozdania, do których przypisano konta o wspólnym początku numeru
    /// (co najmniej dwie cyfry). Zwraca pozycję → długość najdłuższego wspólnego początku.
    /// </summary>
    private static Dictionary<int, int> Sasiedztwo(string? konto, IReadOnlyList<DefinicjaKonta>? definicje)
    {
        var wynik = new Dictionary<int, int>();
        if (string.IsNullOrEmpty(konto) || definicje is null) return wynik;
        var cyfry = new string(konto.Where(char.IsDigit).ToArray());
        foreach (var d in definicje)
        {
            // The account's own definition is excluded so it cannot count as its own neighbour.
            if (d.Konto == konto) continue;
            var cyfryD = new string(d.Konto.Where(char.IsDigit).ToArray());
            var wspolne = 0;
            while (wspolne < cyfry.Length && wspolne < cyfryD.Length && cyfry[wspolne] == cyfryD[wspolne]) wspolne++;
            // Prefixes of fewer than two digits are ignored, and for each field only the longest
            // shared prefix is kept.
            if (wspolne >= 2 && wspolne > wynik.GetValueOrDefault(d.IdPola)) wynik[d.IdPola] = wspolne;
        }
        return wynik;
    }

    /// <summary>Porównanie kandydatów: trafność (wynik) → więcej wspólnych słów → mniej nadmiaru → liść → głębsza pozycja.</summary>
    private static bool Lepszy((double Wynik, int Wspolne, double Pokrycie, bool Lisc, int Glebokosc) a,
                               (double Wynik, int Wspolne, double Pokrycie, bool Lisc, int Glebokosc) b)
    {
        if (Math.Abs(a.Wynik - b.Wynik) > 1e-9) return a.Wynik > b.Wynik;
        if (a.Wspolne != b.Wspolne) return a.Wspolne > b.Wspolne;
        if (Math.Abs(a.Pokrycie - b.Pokrycie) > 1e-9) return a.Pokrycie > b.Pokrycie;
        if (a.Lisc != b.Lisc) return a.Lisc;
        return a.Glebokosc > b.Glebokosc;
    }

    /// <summary>Liczba poziomów nad polem (pozycja bez nadrzędnych ma głębokość 0).</summary>
    private static int Glebokosc(PoleSprawozdania p)
    {
        var g = 0;
        for (var n = p.Nadrzedne; n is not null; n = n.Nadrzedne) g++;
        return g;
    }

    /// <summary>Czy słowa pasują do siebie: mają wspólny początek i różnią się najwyżej końcówką.</summary>
    private static bool Pasuje(string a, string b)
    {
        var wspolny = 0;
        while (wspolny < a.Length && wspolny < b.Length && a[wspolny] == b[wspolny]) wspolny++;
        // The shared prefix must be the shorter length minus one, clamped to 3..5. "koszt" and
        // "kosztow" need 4 and share 5, so they match. A three-letter word matches any word that
        // begins with it.
        var minimum = Math.Max(3, Math.Min(5, Math.Min(a.Length, b.Length) - 1));
        return wspolny >= minimum;
    }

    /// <summary>Słowa niosące znaczenie: małymi literami, bez polskich znaków diakrytycznych, długości ≥ 3, bez słów pomijanych.</summary>
    internal static IEnumerable<string> Slowa(string tekst)
    {
        var sb = new StringBuilder();
        // ł has no Unicode decomposition, so it is swapped for l before FormD. The other Polish
        // letters lose their marks when the non-spacing marks are dropped below.
        var rozlozone = tekst.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        foreach (var c in rozlozone)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return Regex.Split(sb.ToString(), @"[^\p{L}\p{Nd}]+")
            .Where(s => s.Length >= 3 && !SlowaPomijane.Contains(s));
    }

    private static readonly HashSet<string> SlowaPomijane = new(StringComparer.Ordinal)
    {
        "i", "w", "z", "ze", "na", "do", "od", "o", "po", "oraz", "dla", "tym", "tytulu", "przez", "nie", "lub", "a", "razem",
        "konto", "konta", "kont", "rozliczenie", "rozliczenia",
    };

    /// <summary>Funkcja i korygujące najczęściej przypisywane polu w naszych definicjach; bez danych — założenie: SaldoWn/ObrotyNarastajacoWn.</summary>
    public static (string Funkcja, bool Korygujaco) FunkcjaDlaPola(
        int idPola, IReadOnlyList<DefinicjaKonta> definicje, bool bilans)
    {
        var zliczone = definicje.Where(d => d.IdPola == idPola)
            .GroupBy(d => (d.Funkcja, d.Korygujaco)).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        // With no definitions for the field, the default tuple has a null Funkcja, which triggers
        // the fallback.
        return zliczone.Funkcja is null ? (bilans ? "SaldoWn" : "ObrotyNarastajacoWn", false) : zliczone;
    }

    private static Podpowiedz? Najczestsza(List<DefinicjaKonta> kandydaci, IReadOnlyDictionary<int, PoleSprawozdania> pola, string uzasadnienie)
    {
        // podpowiadamy wyłącznie pozycje, do których faktycznie można przypisać konto
        var najczestsza = kandydaci.Where(d => pola.TryGetValue(d.IdPola, out var p) && p.Definiowalne)
            .GroupBy(d => (d.IdPola, d.Funkcja, d.Korygujaco)).OrderByDescending(g => g.Count()).FirstOrDefault();
        // The TryGetValue filter guarantees the key is in pola. Ties between groups go to the one
        // whose first definition came earliest.
        return najczestsza is null ? null : new Podpowiedz(pola[najczestsza.Key.IdPola], najczestsza.Key.Funkcja,
            najczestsza.Key.Korygujaco, $"{uzasadnienie} ({najczestsza.Count()} {(najczestsza.Count() == 1 ? "definicja" : "definicji")})");
    }
}
