/*
 * Parses a report definition text: a header of `--` lines carrying @ fields, followed by the SQL
 * query. Wczytaj reads header lines until the first non-empty line that does not start with `--`,
 * collects the name, description, key, time limit, program list and parameters, and treats
 * everything after the header as the SQL. Each @param line is turned into a ParametrRaportu by
 * CzytajParametr. ParametrRaportu then gives an input field its starting value, converts the typed
 * text into a query value, and for list parameters finds the other parameters its list query
 * refers to.
 */
using System.Text.RegularExpressions;
using RewizorSerwis.Model;

namespace RewizorSerwis.Raporty;

/// <summary>
/// ToString returns only the label, so anything showing the item as a string displays Etykieta
/// while Wartosc holds the value.
/// </summary>
public sealed record PozycjaListy(string Wartosc, string Etykieta)
{
    public override string ToString() => Etykieta;
}

/// <summary>
/// For a list parameter, Domyslna holds the query that fills the list, not a default value.
/// </summary>
public sealed record ParametrRaportu(string Nazwa, TypParametru Typ, string Etykieta, string Domyslna)
{
    // Domyślna dla listy: zapytanie zwracające (wartość, etykieta)
    public string ZapytanieListy => Typ == TypParametru.Lista ? Domyslna : "";

    // Zapytanie listy może zależeć od innych parametrów, wskazanych w nim jako @nazwa
    public IReadOnlyList<string> Zaleznosci(IEnumerable<ParametrRaportu> wszystkie)
        => Typ == TypParametru.Lista
            ? wszystkie.Where(p => p.Nazwa != Nazwa && Regex.IsMatch(ZapytanieListy, "@" + p.Nazwa + @"(?![\p{L}\p{Nd}_])", RegexOptions.IgnoreCase)).Select(p => p.Nazwa).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Polish culture for Przetworz, so decimals use a comma: "1250,50" parses as 1250.50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl = new("pl-PL");

    /// <summary>Startowa wartość pola: domyślna, a dla słów kluczowych data wyliczona od dzisiejszej.</summary>
    public string WartoscPoczatkowa()
    {
        // A list field starts empty because Domyslna is a query here, not a value.
        if (Typ == TypParametru.Lista) return "";
        var dzis = DateTime.Today;
        // The first day of the current month is the base for every month-relative keyword below.
        var miesiac = new DateTime(dzis.Year, dzis.Month, 1);
        // Keywords are matched after trimming and lowercasing. koniec_miesiaca takes the first day
        // of next month minus one day, which handles 28 to 31 day months and leap years; any other
        // text is returned as typed.
        return Domyslna.Trim().ToLowerInvariant() switch
        {
            "dzis" => dzis.ToString("dd.MM.yyyy"),
            "poczatek_miesiaca" => miesiac.ToString("dd.MM.yyyy"),
            "koniec_miesiaca" => miesiac.AddMonths(1).AddDays(-1).ToString("dd.MM.yyyy"),
            "poczatek_poprzedniego_miesiaca" => miesiac.AddMonths(-1).ToString("dd.MM.yyyy"),
            "koniec_poprzedniego_miesiaca" => miesiac.AddDays(-1).ToString("dd.MM.yyyy"),
            "poczatek_roku" => new DateTime(dzis.Year, 1, 1).ToString("dd.MM.yyyy"),
            "koniec_roku" => new DateTime(dzis.Year, 12, 31).ToString("dd.MM.yyyy"),
            _ => Domyslna.Trim()
        };
    }

    /// <summary>
    /// Converts the entered text into the typed value used by the query. A FormatException message
    /// starts with the field label, so the user can see which field failed.
    /// </summary>
    public object Przetworz(string tekst)
    {
        tekst = tekst.Trim();
        switch (Typ)
        {
            case TypParametru.Data:
                // Accepts zero-padded, single-digit and ISO forms. An empty date fails parsing and
                // throws, so a date is always required.
                if (DateTime.TryParseExact(tekst, ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"], Pl, System.Globalization.DateTimeStyles.None, out var d)) return d;
                throw new FormatException($"„{Etykieta}”: wpisz datę w formacie dd.mm.rrrr, np. 01.09.2026.");
            case TypParametru.Liczba:
                // An empty number becomes DBNull.Value, that is SQL NULL, rather than an error.
                if (tekst.Length == 0) return DBNull.Value;
                // Plain spaces are removed first, so "1 250,50" still parses as 1250.50.
                if (decimal.TryParse(tekst.Replace(" ", ""), System.Globalization.NumberStyles.Number, Pl, out var liczba)) return liczba;
                throw new FormatException($"„{Etykieta}”: wpisz liczbę, np. 1250,50.");
            case TypParametru.TakNie:
                // Only these four exact strings are true; anything else, including "TAK", is
                // false.
                return tekst is "1" or "tak" or "True" or "true";
            case TypParametru.Lista:
                // A list parameter must have a selection.
                if (tekst.Length == 0) throw new FormatException($"„{Etykieta}”: wybierz pozycję z listy.");
                return tekst;
            // Text and any other type pass through trimmed, and empty text is allowed.
            default:
                return tekst;
        }
    }
}

public sealed class DefinicjaRaportu
{
    public required string Id { get; init; }
    public required string Nazwa { get; init; }
    public string Opis { get; init; } = "";
    public required IReadOnlyList<ProgramInsert> Programy { get; init; }
    public string Klucz { get; init; } = "";
    /// <summary>
    /// Wczytaj only accepts values from 5 to 3600.
    /// </summary>
    public int LimitCzasuSekund { get; init; } = 60;
    public required IReadOnlyList<ParametrRaportu> Parametry { get; init; }
    public required string Sql { get; init; }

    public override string ToString() => Nazwa;

    /// <summary>
    /// Builds a definition from the file text; id only labels error messages. Errors cite 1-based
    /// line numbers.
    /// </summary>
    public static DefinicjaRaportu Wczytaj(string id, string tekst)
    {
        var nazwa = "";
        var opis = "";
        var klucz = "";
        var limit = 60;
        var programy = new List<ProgramInsert>();
        var parametry = new List<ParametrRaportu>();
        var linie = tekst.Replace("\r\n", "\n").Split('\n');
        // i is declared outside the loop so that after the break it points at the first SQL line.
        var i = 0;
        for (; i < linie.Length; i++)
        {
            var linia = linie[i].Trim();
            if (linia.Length == 0) continue;
            // Blank lines are skipped, `--` lines without @ are ignored as comments, and the first
            // other line ends the header.
            if (!linia.StartsWith("--")) break;
            var wpis = linia[2..].Trim();
            if (!wpis.StartsWith('@')) continue;
            var spacja = wpis.IndexOf(' ');
            // The field name is lowercased so @Nazwa matches; the value is everything after the
            // first space.
            var pole = (spacja < 0 ? wpis : wpis[..spacja]).ToLowerInvariant();
            var wartosc = spacja < 0 ? "" : wpis[(spacja + 1)..].Trim();
            switch (pole)
            {
                case "@nazwa": nazwa = wartosc; break;
                // Repeated @opis lines are joined with a single space.
                case "@opis": opis = opis.Length == 0 ? wartosc : opis + " " + wartosc; break;
                case "@klucz": klucz = wartosc; break;
                case "@limit":
                    // A failed TryParse sets limit to 0, which also throws.
                    if (!int.TryParse(wartosc, out limit) || limit < 5 || limit > 3600) throw new FormatException($"{id}, linia {i + 1}: @limit to liczba sekund 5-3600.");
                    break;
                case "@programy":
                    // Program names are comma separated and matched to the enum ignoring case; an
                    // unknown name throws.
                    foreach (var p in wartosc.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        programy.Add(Enum.TryParse<ProgramInsert>(p, true, out var prog) ? prog : throw new FormatException($"{id}, linia {i + 1}: nieznany program „{p}” (RewizorGT, Navireo, RewizorNexo)."));
                    break;
                case "@param":
                    parametry.Add(CzytajParametr(id, i + 1, wartosc));
                    break;
                default:
                    throw new FormatException($"{id}, linia {i + 1}: nieznane pole nagłówka {pole}.");
            }
        }
        // Only the name and at least one program are required; the description, key and parameters
        // are optional.
        if (nazwa.Length == 0) throw new FormatException(id + ": brak @nazwa.");
        if (programy.Count == 0) throw new FormatException(id + ": brak @programy.");
        // If the header used up every line, i equals the length, the slice is empty and the next
        // check throws.
        var sql = string.Join("\n", linie[i..]).Trim();
        if (sql.Length == 0) throw new FormatException(id + ": brak zapytania pod nagłówkiem.");
        return new DefinicjaRaportu { Id = id, Nazwa = nazwa, Opis = opis, Programy = programy, Klucz = klucz, LimitCzasuSekund = limit, Parametry = parametry, Sql = sql };
    }

    /// <summary>
    /// Expects "Name | type | Label | default", with at least three fields.
    /// </summary>
    private static ParametrRaportu CzytajParametr(string id, int nrLinii, string wartosc)
    {
        // StringSplitOptions.None keeps empty fields, so an empty label or default keeps its
        // position.
        var pola = wartosc.Split('|', StringSplitOptions.None).Select(c => c.Trim()).ToArray();
        if (pola.Length < 3) throw new FormatException($"{id}, linia {nrLinii}: @param Nazwa | typ | Etykieta | domyślna.");
        // A leading @ on the name is optional.
        var nazwa = pola[0].TrimStart('@');
        // Letters, digits and underscore are the same characters Zaleznosci treats as continuing a
        // name, so @a is not matched inside @ab.
        if (nazwa.Length == 0 || !nazwa.All(c => char.IsLetterOrDigit(c) || c == '_')) throw new FormatException($"{id}, linia {nrLinii}: nazwa parametru może mieć tylko litery, cyfry i _.");
        // Type names are case-insensitive, and "bool" is an alias for taknie.
        var typ = pola[1].ToLowerInvariant() switch
        {
            "data" => TypParametru.Data,
            "tekst" => TypParametru.Tekst,
            "liczba" => TypParametru.Liczba,
            "taknie" or "bool" => TypParametru.TakNie,
            "lista" => TypParametru.Lista,
            _ => throw new FormatException($"{id}, linia {nrLinii}: typ parametru to data, tekst, liczba, taknie albo lista.")
        };
        // A list parameter needs a non-empty fourth field, because that field becomes its list
        // query.
        if (typ == TypParametru.Lista && (pola.Length < 4 || pola[3].Length == 0)) throw new FormatException($"{id}, linia {nrLinii}: parametr typu lista wymaga zapytania (wartość, etykieta) w czwartym polu.");
        return new ParametrRaportu(nazwa, typ, pola[2], pola.Length > 3 ? pola[3] : "");
    }
}
