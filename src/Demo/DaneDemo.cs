/*
 * Runs the whole demo mode on in-memory data. NowaPraca clears the static Firmy dictionary and
 * rebuilds one company per template. For each company it builds definitions by crossing the four
 * reports, the two years and the Podlaczenia table, and it creates one session per company. Every
 * later call (lists, report, context, field tree, definitions, add, remove, history) finds the
 * company by the session's database name through FirmaSesji, which builds a default company if
 * none exists. Firmy and each company's Definicje and Historia are read and changed only under the
 * Blokada lock. Definition ids come from a per-company counter starting at 5001; field ids are
 * report id * 1000 + position.
 */
namespace RewizorSerwis.Demo;

using System.Data;

using RewizorSerwis.Model;
using RewizorSerwis.Raporty;
using RewizorSerwis.Umiejscowienie;
using RewizorSerwis.Uslugi;

// === Dane demonstracyjne ======================================================
//
// Tryb demo to cała aplikacja uruchomiona na sztucznych danych trzymanych w pamięci.

/// <summary>
/// Sztuczne dane trybu demonstracyjnego: firmy (bazy), lata obrotowe, konta,
/// sprawozdania z pozycjami i definicje umiejscowienia. Dane żyją w pamięci;
/// nowa praca demo buduje je od nowa.
/// </summary>
public static class DaneDemo
{
    /// <summary>
    /// Used as the server name in both DaneSerwera and InformacjaSerwera of every demo session.
    /// </summary>
    public const string SerwerDemo = "DEMO";

    /// <summary>Id sprawozdania RZiS.</summary>
    private const int IdRzis = 4;

    /// <summary>Wzorzec firmy demo: baza, nazwa, wariant bilansu i konta, których nie ma w żadnym sprawozdaniu.</summary>
    private sealed record Wzor(
        string Baza,
        string Nazwa,
        WersjaBilansu Wersja,
        string[] Niepodlaczone);

    /// <summary>
    /// Accounts skipped by ZbudujDefinicje for the single-company template, for the HANDEL template
    /// and for companies built by FirmaSesji, so they show up in Raport as not attached unless an
    /// attached parent covers them.
    /// </summary>
    private static readonly string[] NiepodlaczoneDomyslne =
        ["010-05", "220-04", "240-02", "248", "840", "409", "700-02", "761"];

    /// <summary>Firmy demo wg linii programu.</summary>
    private static Wzor[] Wzory(LiniaProgramu linia, bool biuro)
    {
        // Single-company mode returns one template whose database name depends on the program
        // line; office mode returns three, each with its own exclusion list and balance variant.
        var nexo = linia == LiniaProgramu.Nexo;
        if (!biuro)
        {
            return [new(nexo ? "Nexo_Demo" : "Rewizor_Demo", "Demo Handel sp. z o.o.", WersjaBilansu.Standardowy, NiepodlaczoneDomyslne)];
        }
        // Prefix for the office-mode database names, e.g. "DEMO_NEXO_" + "USLUGI" gives
        // "DEMO_NEXO_USLUGI" and plain "DEMO_" + "USLUGI" gives "DEMO_USLUGI".
        var p = nexo ? "DEMO_NEXO_" : "DEMO_";
        return
        [
            new(p + "HANDEL", "Demo Handel sp. z o.o.", WersjaBilansu.Standardowy, NiepodlaczoneDomyslne),
            new(p + "USLUGI", "Demo Usługi sp. z o.o.", WersjaBilansu.Standardowy, ["220-04", "840", "409"]),
            new(p + "PRODUKCJA", "Demo Produkcja S.A.", WersjaBilansu.Male, ["010-05", "248", "700-02", "761"]),
        ];
    }

    /// <summary>Nowa Praca demo: sztuczne sesje, firmy demo budowane od nowa.</summary>
    public static Praca NowaPraca(LiniaProgramu linia, bool biuro)
    {
        // Program key shared by the session and its Podmiot.
        var program = linia.KluczUstawien();
        var sesje = new List<Sesja>();
        // Clearing and refilling Firmy happens under the lock, so FirmaSesji and the other readers
        // never see a half-built dictionary; the previous companies, with their added definitions
        // and history, are dropped.
        lock (Blokada)
        {
            Firmy.Clear();
            foreach (var wzor in Wzory(linia, biuro))
            {
                var f = new Firma { Wzor = wzor, Nexo = linia == LiniaProgramu.Nexo };
                ZbudujDefinicje(f);
                // Indexer assignment: a template with the same database name (compared
                // case-insensitively) replaces the earlier company instead of throwing.
                Firmy[wzor.Baza] = f;
                sesje.Add(new Sesja(
                    program,
                    new DaneSerwera(SerwerDemo, true, "", ""),
                    new InformacjaSerwera(SerwerDemo, "dane demonstracyjne", ""),
                    new Podmiot
                    {
                        Baza = wzor.Baza,
                        Program = program,
                        Nazwa = wzor.Nazwa,
                        Nip = "0000000000",
                        Ksiegowosc = "księgi rachunkowe",
                        Zgodny = true,
                    },
                    new Operator("0", "Demo", "Operator demonstracyjny"))
                {
                    // The session carries the template's balance variant only in office mode and
                    // when PrzyFirmie returns true for the program; otherwise it is null.
                    WersjaBilansu = biuro && program.PrzyFirmie() ? wzor.Wersja : null,
                });
            }
        }
        // Logged after the lock is released; the count is the number of sessions, which equals the
        // number of templates.
        Log.Info($"DEMO: start ({linia.Nazwa()}{(biuro ? ", biuro" : "")}, firm {sesje.Count}).");
        return new Praca(sesje, biuro);
    }

    /// <summary>Firma demo dla sesji (normalnie istnieje z Nowej Pracy; gdy jej brak - zostaje zbudowana).</summary>
    private static Firma FirmaSesji(Sesja sesja)
    {
        // Looks up by Podmiot.Baza with the case-insensitive comparer of Firmy, so a session can
        // reach its company regardless of letter case.
        lock (Blokada)
        {
            if (Firmy.TryGetValue(sesja.Podmiot.Baza, out var istniejaca))
            {
                return istniejaca;
            }
            // Fallback company: it takes the session's database name and company name, the
            // standard balance variant and the default exclusion list, and it is stored so that
            // later calls see the same definitions.
            var f = new Firma
            {
                Wzor = new Wzor(sesja.Podmiot.Baza, sesja.Podmiot.Nazwa, WersjaBilansu.Standardowy, NiepodlaczoneDomyslne),
                Nexo = sesja.Program.Linia() == LiniaProgramu.Nexo,
            };
            ZbudujDefinicje(f);
            Firmy[f.Wzor.Baza] = f;
            return f;
        }
    }

    /// <summary>Lata demo liczone od bieżącego roku.</summary>
    private static int RokBiezacy => DateTime.Today.Year;

    /// <summary>
    /// Two years with ids 1 and 2: the current year and the next. For year Y, Nexo names them "Rok
    /// Y" and "Rok Y+1", the other line "Y" and "Y+1". Names come from DateTime.Today on each call,
    /// so they shift when the calendar year changes while the ids stay the same.
    /// </summary>
    private static IReadOnlyList<(int Id, string Nazwa)> Lata(bool nexo) =>
        [(1, nexo ? $"Rok {RokBiezacy}" : RokBiezacy.ToString()), (2, nexo ? $"Rok {RokBiezacy + 1}" : (RokBiezacy + 1).ToString())];

    /// <summary>
    /// Matches the trimmed name case-insensitively; the projection to int? makes FirstOrDefault
    /// return null rather than 0 when no year matches, which callers treat as an unknown year.
    /// </summary>
    private static int? IdRoku(bool nexo, string nazwa) =>
        Lata(nexo).Where(r => r.Nazwa.Equals(nazwa.Trim(), StringComparison.OrdinalIgnoreCase)).Select<(int Id, string Nazwa), int?>(r => r.Id).FirstOrDefault();

    /// <summary>Konta planu roku: rok 1 ma pożyczki udzielone (240-02), rok 2 - nie.</summary>
    private static IEnumerable<KontoDemo> PlanRoku(int idRoku) =>
        idRoku == 1 ? PlanKont : PlanKont.Where(k => k.Nr != "240-02");

    /// <summary>
    /// Funkcja podłączenia: w bilansie Saldo..., w RZiS Nexo Saldo...BKZWF,
    /// w RZiS GT ObrotyNarastajaco....
    /// </summary>
    private static string Funkcja(bool nexo, bool bilans, string strona) =>
        bilans ? "Saldo" + strona
             : nexo ? "Saldo" + strona + "BKZWF" : "ObrotyNarastajaco" + strona;

    /// <summary>
    /// Rebuilds all definitions of a company: for each report, year and Podlaczenia entry it skips
    /// accounts excluded by the template, accounts missing from that year's plan and entries whose
    /// section kind does not match the report. Sections starting with "R." go only to RZiS, the
    /// others only to balances. Each remaining account is attached to the nearest definable field
    /// of that report. For example, "010-01" (A.II.1.a) lands on A.II.1.a in the full balance, on
    /// A.II in the small one and on A in the micro one.
    /// </summary>
    private static void ZbudujDefinicje(Firma f)
    {
        f.Definicje.Clear();
        foreach (var spr in Sprawozdania(f.Nexo))
        {
            var pola = PolaSprawozdania(spr.Id);
            foreach (var (idRoku, _) in Lata(f.Nexo))
            {
                // Plan is taken per year; year 2 lacks 240-02, so that account gets definitions
                // only in year 1.
                var plan = PlanRoku(idRoku).Select(k => k.Nr).ToHashSet(StringComparer.Ordinal);
                foreach (var (konto, sekcja, strona, korygujaco) in Podlaczenia)
                {
                    if (f.Wzor.Niepodlaczone.Contains(konto) || !plan.Contains(konto) || sekcja.StartsWith("R.") == spr.Bilans)
                    {
                        continue;    // brak w planie kont roku / zostaje niepodłączone
                    }
                    var pole = Najblizsze(pola, sekcja);
                    if (pole is null)
                    {
                        continue;    // brak definiowalnego pola dla sekcji
                    }
                    // Ids come from the company counter shared with DodajAsync, so the first
                    // generated definition is 5001. The function name follows the report: balance
                    // gives "SaldoWn", Nexo RZiS gives "SaldoWnBKZWF" and the other line's RZiS
                    // gives "ObrotyNarastajacoWn".
                    var id = f.NastepneId++;
                    f.Definicje.Add((id, idRoku, spr.Id, new DefinicjaKonta(id, pole.Value.IdPola,
                        Funkcja(f.Nexo, spr.Bilans, strona), konto, korygujaco)));
                }
            }
        }
    }

    // === Sprawozdania =========================================================

    private static IReadOnlyList<SprawozdanieDemo> Sprawozdania(bool nexo) =>
    [
        // Bilans: ten sam wzorzec, różny poziom szczegółowości.
        new(1, WersjaBilansu.Standardowy.Nazwa(), Bilans: true, WersjaBilansu.Standardowy, Prefiks: " AI1a"),
        new(2, WersjaBilansu.Mikro.Nazwa(), Bilans: true, WersjaBilansu.Mikro, Prefiks: " AI1a"),
        new(3, WersjaBilansu.Male.Nazwa(), Bilans: true, WersjaBilansu.Male, Prefiks: " AI1a"),
        // RZiS: wariant porównawczy, bez wersji bilansu.
        new(IdRzis, "Rachunek zysków i strat (wariant porównawczy)", Bilans: false, Wersja: null, Prefiks: "AI"),
    ];

    /// <summary>
    /// First throws when the id is not one of the four defined reports.
    /// </summary>
    private static SprawozdanieDemo Sprawozdanie(bool nexo, int id) => Sprawozdania(nexo).First(s => s.Id == id);

    /// <summary>Pozycje sprawozdania z numeracją: id pola = id sprawozdania * 1000 + kolejność na liście.</summary>
    private static List<(PozycjaWzoru Pole, int IdPola)> PolaSprawozdania(int idSprawozdania)
    {
        // RZiS uses its own positions. The micro (2) and small (3) balances are cuts of the full
        // one: they keep levels up to 2 or 3, and only the deepest kept level is definable. Any
        // other id, including 1, gets the full balance with its own Definiowalne flags.
        IEnumerable<PozycjaWzoru> pozycje = idSprawozdania switch
        {
            IdRzis => Rzis,
            // Uproszczone schematy to kolejne poziomy pełnego - te same pozycje, mniej poziomów.
            2 => BilansPelny.Where(p => p.Poziom <= 2).Select(p => p with { Definiowalne = p.Poziom == 2 }),
            3 => BilansPelny.Where(p => p.Poziom <= 3).Select(p => p with { Definiowalne = p.Poziom == 3 }),
            _ => BilansPelny,
        };
        // Positions are numbered after filtering, so ids differ between reports for the same
        // position. In the micro cut, AKT is 2001 and A is 2002; the first RZiS position is 4001.
        return pozycje.Select((p, i) => (p, IdPola: idSprawozdania * 1000 + i + 1)).ToList();
    }

    /// <summary>
    /// Podłączenie w pole z tej listy: najbliższy definiowalny przodek sekcji konta.
    /// Koniec sekcji = brak.
    /// </summary>
    private static (PozycjaWzoru Pole, int IdPola)? Najblizsze(List<(PozycjaWzoru Pole, int IdPola)> pola, string klucz)
    {
        // Walks up the key one segment at a time until a definable field is found. For "PB.II.2.a"
        // in the small balance, PB.II.2.a and PB.II.2 are absent, and PB.II (level 3, definable
        // there) is returned.
        var szukany = klucz;
        while (szukany.Length > 0)
        {
            // When nothing matches, FirstOrDefault on the value tuple yields a default tuple whose
            // Pole is null, which the next check treats as a miss.
            var trafienie = pola.FirstOrDefault(x => x.Pole.Klucz == szukany);
            if (trafienie.Pole is not null && trafienie.Pole.Definiowalne)
            {
                return trafienie;
            }
            // A key with no dot becomes empty, which ends the loop and makes the method return
            // null.
            szukany = szukany.Contains('.') ? szukany[..szukany.LastIndexOf('.')] : "";
        }
        return null;
    }

    /// <summary>
    /// A null version selects RZiS; any non-null version selects a balance report.
    /// </summary>
    private static SprawozdanieDemo Wybierz(Firma f, string? wersjaBilansu)
    {
        if (wersjaBilansu is null)
        {
            return Sprawozdanie(f.Nexo, IdRzis);
        }
        // Trimmed text is matched either as "*" (the template's own variant) or against each
        // variant's name or its Nexo parameter value.
        var w = wersjaBilansu.Trim();
        var wersja = w == "*" ? f.Wzor.Wersja
            : WersjaBilansuRozszerzenia.Wszystkie.FirstOrDefault(x => x.Nazwa() == w || x.WartoscParametru(ProgramInsert.RewizorNexo) == w, f.Wzor.Wersja);
        // Text that matches no variant falls back to the template's variant through the
        // FirstOrDefault default. RZiS has a null Wersja, so it is never picked here.
        return Sprawozdania(f.Nexo).First(s => s.Wersja == wersja);
    }

    // === Raporty ==============================================================

    public static IReadOnlyList<PozycjaListy> Lista(ParametrRaportu parametr, Sesja sesja,
        IReadOnlyDictionary<string, object?> wartosci)
    {
        // Used only for the Nexo flag and the template; no definitions are read while building
        // lists.
        var f = FirmaSesji(sesja);
        switch (parametr.Nazwa)
        {
            // Year and period lists use the year name as both value and label, and IdRoku later
            // resolves that name back to an id.
            case "RokObrotowy" or "Okres":
                return Lata(f.Nexo).Select(r => new PozycjaListy(r.Nazwa, r.Nazwa)).ToList();
            // Nexo lists a leading "*" entry for the template's variant, then the variants keyed
            // by their Nexo parameter value; the other line keys each variant by its name.
            case "WersjaBilansu":
                return f.Nexo
                    ? new[] { new PozycjaListy("*", "Według parametrów okresu: " + f.Wzor.Wersja.Nazwa()) }
                        .Concat(WersjaBilansuRozszerzenia.Wszystkie.Select(w => new PozycjaListy(w.WartoscParametru(ProgramInsert.RewizorNexo), w.Nazwa()))).ToList()
                    : WersjaBilansuRozszerzenia.Wszystkie.Select(w => new PozycjaListy(w.Nazwa(), w.Nazwa())).ToList();
            case "Sprawozdanie":
                // Only a list query that refers to @WersjaBilansu makes the current WersjaBilansu
                // value count; a missing value is treated as "*". Without that reference the
                // version is null and RZiS is shown.
                var zWersja = parametr.ZapytanieListy.Contains("@WersjaBilansu", StringComparison.OrdinalIgnoreCase);
                var wersjaBilansu = zWersja ? Tekst("WersjaBilansu") ?? "*" : null;
                var wybrane = Wybierz(f, wersjaBilansu);
                // The label says "by period parameters" for RZiS and for "*", and "by balance
                // version" when an explicit variant was chosen.
                var przedrostek = !zWersja || wersjaBilansu == "*" ? "Według parametrów okresu: " : "Według wersji bilansu: ";
                // A single entry whose value is always "*", labelled with the name of the report
                // that Wybierz resolved.
                return [new PozycjaListy("*", przedrostek + wybrane.Nazwa)];
            default:
                // Any other parameter gets one placeholder entry built from its label.
                return [new PozycjaListy("demo", parametr.Etykieta + " (demo)")];
        }

        // wartosci is checked for null before lookup, and missing names or null values yield null.
        string? Tekst(string nazwa) =>
            wartosci is not null && wartosci.TryGetValue(nazwa, out var wartosc) ? wartosc?.ToString() : null;
    }

    /// <summary>
    /// Wynik raportu: konta planu roku niepodłączone do wybranego sprawozdania,
    /// ze statusem względem kont nadrzędnych i podrzędnych.
    /// </summary>
    public static WynikRaportu Raport(DefinicjaRaportu raport, Sesja sesja,
        IReadOnlyDictionary<string, object?> parametry)
    {
        var f = FirmaSesji(sesja);
        // The report kind comes from the definition: a declared WersjaBilansu parameter means
        // balance accounts and a balance report; otherwise result accounts and RZiS.
        var bilans = raport.Parametry.Any(p => p.Nazwa == "WersjaBilansu");
        // RokObrotowy wins over Okres; with both missing the year text becomes empty, which
        // matches no year and throws below.
        var rok = Convert.ToString(parametry.GetValueOrDefault("RokObrotowy") ?? parametry.GetValueOrDefault("Okres")) ?? "";
        if (IdRoku(f.Nexo, rok) is not { } idRoku)
        {
            throw new InvalidOperationException("Nie znaleziono roku " + rok + " (dane demonstracyjne).");
        }
        // For RZiS no version is passed, so Wybierz returns report 4.
        var spr = Wybierz(f, bilans ? Convert.ToString(parametry.GetValueOrDefault("WersjaBilansu")) : null);

        HashSet<string> podlaczone;
        // Attached account numbers are copied under the lock; the rest of the method works on this
        // snapshot without holding Blokada.
        lock (Blokada)
        {
            podlaczone = f.Definicje
                .Where(d => d.IdRoku == idRoku && d.IdSprawozdania == spr.Id)
                .Select(d => d.Definicja.Konto).ToHashSet(StringComparer.Ordinal);
        }

        // The leading boolean column is not in kolumny; every row starts it as false.
        var dt = new DataTable();
        dt.Columns.Add("__zaznaczony", typeof(bool));
        // The last constructor argument is true only for the account column, and only when the
        // report's Klucz is "Konto" ignoring case.
        var kolumny = new List<KolumnaWyniku>
        {
            new("c0", "Rok obrotowy", typeof(string), false),
            new("c1", "Sprawozdanie", typeof(string), false),
            new("c2", "Konto", typeof(string), raport.Klucz.Equals("Konto", StringComparison.OrdinalIgnoreCase)),
            new("c3", "Nazwa konta", typeof(string), false),
            new("c4", "Syntetyka", typeof(string), false),
            new("c5", "Poziom", typeof(int), false),
            new("c6", "Status", typeof(string), false),
            new("c7", "Podłączone niżej", typeof(string), false),
        };
        // Columns are added in list order, so the values in Rows.Add below line up as: mark, then
        // c0 to c7.
        foreach (var k in kolumny)
        {
            dt.Columns.Add(k.Nazwa, k.Typ);
        }
        // Keeps accounts of the report's kind. For RZiS it also drops 490 with its sub-accounts
        // and any number starting with '5'. Ordinal order puts "010" before "010-01".
        foreach (var k in PlanRoku(idRoku).Where(k => k.Bilansowe == bilans)
            .Where(k => bilans || (k.Nr != "490" && !k.Nr.StartsWith("490-") && !k.Nr.StartsWith('5')))
            .OrderBy(k => k.Nr, StringComparer.Ordinal))
        {
            // Accounts attached to the chosen report in that year are not listed.
            if (podlaczone.Contains(k.Nr))
            {
                continue;
            }
            // Nearest attached ancestor: the longest attached number that prefixes this one
            // followed by '-'. For "130-01" it is "130", so the status says the account is covered
            // by the parent 130.
            var nadrzedne = podlaczone.Where(d => k.Nr.StartsWith(d + "-", StringComparison.Ordinal))
                .OrderByDescending(d => d.Length).FirstOrDefault();
            // Attached descendants of this account. In the full balance for year 1, "010" is not
            // attached but 010-01 to 010-04 are, so it gets "dziedziczy"; "010-05", with no
            // attached relative, stays "niepodłączone".
            var ujeteNizej = podlaczone.Where(d => d.StartsWith(k.Nr + "-", StringComparison.Ordinal))
                .OrderBy(d => d, StringComparer.Ordinal).ToList();
            var status = nadrzedne is not null ? "ujęte przez konto nadrzędne " + nadrzedne
                : ujeteNizej.Count > 0 ? "dziedziczy" : "niepodłączone";
            // At most five descendants are named, e.g. seven give the first five plus " i 2
            // innych".
            var lista = ujeteNizej.Count > 5
                ? string.Join(", ", ujeteNizej.Take(5)) + $" i {ujeteNizej.Count - 5} innych"
                : string.Join(", ", ujeteNizej);
            // Values follow the column order: unmarked, year text as passed, report name, number,
            // name, synthetic part, level, status and list.
            dt.Rows.Add(false, rok, spr.Nazwa, k.Nr, k.Nazwa, k.Syntetyka, k.Poziom, status, lista);
        }
        // Marks every row unchanged, so later edits to the mark column show up as the only row
        // changes.
        dt.AcceptChanges();

        Log.Info($"DEMO: raport „{raport.Nazwa}” ({sesja.Podmiot.Baza}): {dt.Rows.Count} wierszy.");
        // Timing is fixed at 40 ms and the run time is the local clock at return.
        return new WynikRaportu
        {
            Raport = raport,
            Tabela = dt,
            Kolumny = kolumny,
            Wykonano = DateTime.Now,
            Trwanie = TimeSpan.FromMilliseconds(40),
        };
    }

    // === Repozytorium =========================================================

    public static KontekstSprawozdania Kontekst(Sesja sesja, string rokSymbol, string nazwaBilansu)
    {
        // Builds the context used by the repository calls below; an unknown year name throws just
        // as in Raport.
        var f = FirmaSesji(sesja);
        if (IdRoku(f.Nexo, rokSymbol) is not { } idRoku)
        {
            throw new InvalidOperationException("Nie znaleziono roku " + rokSymbol + " (dane demonstracyjne).");
        }
        // Resolved as in Wybierz: "*" or an unknown name gives the template's variant.
        var spr = Wybierz(f, nazwaBilansu);
        // The year name is taken from Lata rather than from the argument, so the context carries
        // the exact stored name even when the caller's text differed in case or spacing.
        return new KontekstSprawozdania(idRoku, Lata(f.Nexo).First(r => r.Id == idRoku).Nazwa,
            spr.Id, spr.Nazwa, spr.Bilans ? TypySprawozdan.Bilans : TypySprawozdan.RachunekZyskowIStrat);
    }

    public static IReadOnlyList<PoleSprawozdania> DrzewoPol(Sesja sesja, KontekstSprawozdania k)
    {
        // The company is needed only for the Nexo flag that selects the report's prefix.
        var f = FirmaSesji(sesja);
        // Kolejnosc is the 1-based list position, while Id keeps the id-times-1000 numbering from
        // PolaSprawozdania.
        return RepozytoriumSprawozdania.ZbudujDrzewo(PolaSprawozdania(k.IdSprawozdania)
            .Select((p, i) => new PoleSprawozdania
            {
                Id = p.IdPola,
                Poziom = p.Pole.Poziom,
                Kolejnosc = i + 1,
                Etykieta = p.Pole.Etykieta,
                Definiowalne = p.Pole.Definiowalne,
            }).ToList(), Sprawozdanie(f.Nexo, k.IdSprawozdania).Prefiks);
    }

    /// <summary>
    /// Definicje kont sprawozdania w roku kontekstu; opcjonalnie tylko dla jednego konta.
    /// </summary>
    public static IReadOnlyList<DefinicjaKonta> Definicje(Sesja sesja, KontekstSprawozdania k, string? konto)
    {
        // Definitions of other years and reports of the same company are left out.
        var f = FirmaSesji(sesja);
        lock (Blokada)
        {
            // A null account means all of them; the result is sorted by account number (ordinal),
            // then by id, and materialised inside the lock.
            return f.Definicje
                .Where(d => d.IdRoku == k.IdRoku && d.IdSprawozdania == k.IdSprawozdania
                    && (konto is null || d.Definicja.Konto == konto))
                .Select(d => d.Definicja)
                .OrderBy(d => d.Konto, StringComparer.Ordinal).ThenBy(d => d.Id)
                .ToList();
        }
    }

    /// <summary>Lata następne względem roku kontekstu.</summary>
    public static IReadOnlyList<RepozytoriumSprawozdania.RokNastepny> LataNastepne(Sesja sesja, KontekstSprawozdania k) =>
        Lata(FirmaSesji(sesja).Nexo).Where(r => r.Id > k.IdRoku)
            .Select(r => new RepozytoriumSprawozdania.RokNastepny(k with { IdRoku = r.Id, Rok = r.Nazwa }, null)).ToList();

    /// <summary>
    /// Dzieli nowe definicje na konta obecne w planie kont roku kontekstu
    /// i odrzucone (z opisem powodu).
    /// </summary>
    public static (List<NowaDefinicja> Dopasowane, List<string> Odrzucone) DopasujDoRoku(
        KontekstSprawozdania k, IReadOnlyList<NowaDefinicja> nowe)
    {
        // Only membership in that year's plan is checked here; functions and fields are checked
        // later, in DodajAsync.
        var plan = PlanRoku(k.IdRoku).Select(x => x.Nr).ToHashSet(StringComparer.Ordinal);
        var dopasowane = new List<NowaDefinicja>();
        var odrzucone = new List<string>();
        foreach (var n in nowe)
        {
            // Accounts are compared ordinally, so "240-02" passes for year 1 and is rejected for
            // year 2.
            if (plan.Contains(n.Konto))
            {
                dopasowane.Add(n);
            }
            else
            {
                odrzucone.Add(n.Konto + ": brak konta w planie kont roku " + k.Rok);
            }
        }
        return (dopasowane, odrzucone);
    }

    /// <summary>Nazwy kont planu kont roku wg numeru konta.</summary>
    public static Dictionary<string, string> NazwyKont(int idRoku) =>
        PlanRoku(idRoku).ToDictionary(k => k.Nr, k => k.Nazwa, StringComparer.Ordinal);

    /// <summary>
    /// All entries are validated before anything is stored, so any failure throws and adds nothing.
    /// Duplicates are then skipped rather than rejected.
    /// </summary>
    public static async Task<WynikDodania> DodajAsync(Sesja sesja, KontekstSprawozdania k,
        IReadOnlyList<NowaDefinicja> nowe)
    {
        // Delay before any work, so validation errors also arrive after 250 ms.
        await Task.Delay(250);  // opóźnienie jak przy prawdziwej bazie
        var f = FirmaSesji(sesja);
        // Field id to definable flag for the context's report; ids of other reports are not
        // present and fail the check below.
        var pola = PolaSprawozdania(k.IdSprawozdania).ToDictionary(p => p.IdPola, p => p.Pole.Definiowalne);
        var plan = PlanRoku(k.IdRoku).ToDictionary(x => x.Nr, StringComparer.Ordinal);
        foreach (var n in nowe)
        {
            // Nexo accepts only keys of RepozytoriumNexo.Funkcje; the other line defers to
            // Funkcje.PoprawnaGT.
            if (f.Nexo ? !RepozytoriumNexo.Funkcje.ContainsKey(n.Funkcja) : !Funkcje.PoprawnaGT(n.Funkcja))
            {
                throw new ArgumentException("Nieznana funkcja „" + n.Funkcja + "”.");
            }
            // BKZWF tylko dla RZiS i kont wynikowych.
            if (f.Nexo && Funkcje.Bkzwf(n.Funkcja) && (k.Bilans || plan.GetValueOrDefault(n.Konto)?.Bilansowe != false))
            {
                // Thrown for a balance report, for a balance account and also for an account not
                // in the plan, because a missing account gives null and null != false is true, so
                // such an entry fails here before the plan check.
                throw new InvalidOperationException($"Funkcja {Funkcje.Nazwa(n.Funkcja)} jest tylko dla RZiS i kont wynikowych (konto {n.Konto}).");
            }
            // A field missing from this report and a field that exists but is not definable
            // produce the same error.
            if (!pola.TryGetValue(n.IdPola, out var definiowalne) || !definiowalne)
            {
                throw new InvalidOperationException($"Pozycja {n.IdPola} nie należy do sprawozdania „{k.NazwaSprawozdania}” albo nie da się jej definiować.");
            }
        }
        // Every missing account is reported in one message, each listed once.
        var brakWPlanie = nowe.Select(n => n.Konto).Distinct().Where(nr => !plan.ContainsKey(nr)).ToList();
        if (brakWPlanie.Count > 0)
        {
            throw new InvalidOperationException($"Konta nie ma w planie kont roku {k.Rok}: {string.Join(", ", brakWPlanie)}.");
        }

        var dodane = new List<(int Id, NowaDefinicja Nowa)>();
        var pominieteDuplikaty = new List<NowaDefinicja>();
        // The duplicate set is built and extended under the same lock as the insertions, so a
        // second identical entry in the same batch is also skipped.
        lock (Blokada)
        {
            // Duplikat = taki sam (id pola, funkcja, konto, korygująco); inna funkcja/strona = osobny wiersz.
            var istniejace = f.Definicje.Where(d => d.IdRoku == k.IdRoku && d.IdSprawozdania == k.IdSprawozdania)
                .Select(d => (d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)).ToHashSet();
            foreach (var n in nowe)
            {
                if (!istniejace.Add((n.IdPola, n.Funkcja, n.Konto, n.Korygujaco)))
                {
                    pominieteDuplikaty.Add(n);
                    continue;
                }
                // Ids continue from the counter used by ZbudujDefinicje, so new definitions never
                // reuse a generated id within the company.
                var id = f.NastepneId++;
                f.Definicje.Add((id, k.IdRoku, k.IdSprawozdania, new DefinicjaKonta(id, n.IdPola, n.Funkcja, n.Konto, n.Korygujaco)));
                dodane.Add((id, n));
            }
        }
        // Only memory changes, as the log text says; the counts match the two lists in the result.
        Log.Info($"DEMO - umiejscowienie: dodano {dodane.Count}, pominięto duplikatów {pominieteDuplikaty.Count} " +
            $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}). W bazie nic się nie zmienia.");
        return new WynikDodania(dodane, pominieteDuplikaty);
    }

    /// <summary>
    /// Each requested definition removes at most one stored entry of the same year and report found
    /// by ==; ids with no match are returned rather than thrown.
    /// </summary>
    public static async Task<WynikUsuniecia> UsunAsync(Sesja sesja, KontekstSprawozdania k,
        IReadOnlyList<DefinicjaKonta> doUsuniecia)
    {
        // Same artificial delay as in DodajAsync.
        await Task.Delay(250);
        var f = FirmaSesji(sesja);
        var usuniete = new List<DefinicjaKonta>();
        var nieznalezione = new List<int>();
        lock (Blokada)
        {
            foreach (var d in doUsuniecia)
            {
                // FindIndex returns the first match only, so a single request removes one entry
                // even if several compare equal.
                var indeks = f.Definicje.FindIndex(x => x.IdRoku == k.IdRoku && x.IdSprawozdania == k.IdSprawozdania && x.Definicja == d);
                if (indeks < 0)
                {
                    nieznalezione.Add(d.Id);
                    continue;
                }
                f.Definicje.RemoveAt(indeks);
                usuniete.Add(d);
            }
        }
        Log.Info($"DEMO - umiejscowienie: usunięto {usuniete.Count}, nieznalezionych {nieznalezione.Count} " +
            $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}). W bazie nic się nie zmienia.");
        return new WynikUsuniecia(usuniete, nieznalezione);
    }

    /// <summary>
    /// Returns a new list built under the lock, so callers can iterate it while other calls change
    /// the history.
    /// </summary>
    public static List<OperacjaUmiejscowienia> Historia(Sesja sesja)
    {
        var f = FirmaSesji(sesja);
        lock (Blokada)
        {
            return [.. f.Historia];
        }
    }

    public static void ZapiszHistorie(Sesja sesja, List<OperacjaUmiejscowienia> operacje)
    {
        var f = FirmaSesji(sesja);
        lock (Blokada)
        {
            // Replaces the history with a copy, so later changes to the caller's list do not reach
            // the stored history.
            f.Historia = [.. operacje];
        }
    }

    // === Diagnostyka ==========================================================

    public static int LiczbaOperacji
    {
        // Total number of history entries across all current companies, read under the lock.
        get { lock (Blokada) { return Firmy.Values.Sum(f => f.Historia.Count); } }
    }

    /// <summary>Czy konto jest podłączone w którejś firmie demo (rok 1).</summary>
    public static bool Podlaczone(string konto)
    {
        // Checks year 1 only, in any report of any company, with an exact account-number match.
        lock (Blokada)
        {
            return Firmy.Values.Any(f => f.Definicje.Any(d => d.IdRoku == 1 && d.Definicja.Konto == konto));
        }
    }

    // === Dane =================================================================

    private static readonly object Blokada = new();
    /// <summary>
    /// Keyed by database name, ignoring case; filled by NowaPraca and by FirmaSesji.
    /// </summary>
    private static readonly Dictionary<string, Firma> Firmy = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Plan kont demo.</summary>
    private static readonly KontoDemo[] PlanKont =
    [
        new("010", "Środki trwałe", true),
        new("010-01", "Grunty", true),
        new("010-02", "Budynki i lokale", true),
        new("010-03", "Maszyny i urządzenia", true),
        new("010-04", "Środki transportu", true),
        new("010-05", "Inne środki trwałe", true),
        new("020", "Wartości niematerialne i prawne", true),
        new("070", "Umorzenie środków trwałych", true),
        new("080", "Środki trwałe w budowie", true),
        new("100", "Kasa", true),
        new("130", "Rachunek bankowy", true),
        new("130-01", "Rachunek bieżący PLN", true),
        new("130-02", "Rachunek walutowy EUR", true),
        new("201", "Rozrachunki z odbiorcami", true),
        new("202", "Rozrachunki z dostawcami", true),
        new("220", "Rozrachunki publicznoprawne", true),
        new("220-01", "VAT należny", true),
        new("220-02", "VAT naliczony", true),
        new("220-03", "Podatek dochodowy od osób prawnych", true),
        new("220-04", "Podatek dochodowy od osób fizycznych (PIT-4)", true),
        new("230", "Rozrachunki z tytułu wynagrodzeń", true),
        new("240", "Pozostałe rozrachunki", true),
        new("240-01", "Rozrachunki z pracownikami", true),
        new("240-02", "Pożyczki udzielone", true),
        new("248", "Rozrachunki ze wspólnikami", true),
        new("300", "Rozliczenie zakupu", true),
        new("310", "Materiały", true),
        new("330", "Towary", true),
        new("640", "Rozliczenia międzyokresowe kosztów", true),
        new("801", "Kapitał zakładowy", true),
        new("820", "Rozliczenie wyniku finansowego", true),
        new("840", "Rezerwy i rozliczenia międzyokresowe przychodów", true),
        new("860", "Wynik finansowy", true),
        new("401", "Amortyzacja", false),
        new("402", "Zużycie materiałów i energii", false),
        new("403", "Usługi obce", false),
        new("404", "Podatki i opłaty", false),
        new("405", "Wynagrodzenia", false),
        new("406", "Ubezpieczenia społeczne i inne świadczenia", false),
        new("409", "Pozostałe koszty rodzajowe", false),
        new("490", "Rozliczenie kosztów", false),
        new("700", "Sprzedaż produktów", false),
        new("700-01", "Sprzedaż produktów - kraj", false),
        new("700-02", "Sprzedaż produktów - eksport", false),
        new("730", "Sprzedaż towarów", false),
        new("731", "Wartość sprzedanych towarów", false),
        new("750", "Przychody finansowe", false),
        new("751", "Koszty finansowe", false),
        new("760", "Pozostałe przychody operacyjne", false),
        new("761", "Pozostałe koszty operacyjne", false),
        new("870", "Podatek dochodowy", false),
    ];

    /// <summary>
    /// Podłączenia wzorca: konto, sekcja pozycji, strona, korygująco.
    /// Konta z listy Niepodlaczone wzorca firmy są pomijane.
    /// </summary>
    private static readonly (string Konto, string Sekcja, string Strona, bool Korygujaco)[] Podlaczenia =
    [
        // Bilans
        ("010-01", "A.II.1.a", "Wn", false), ("010-02", "A.II.1.b", "Wn", false),
        ("010-03", "A.II.1.c", "Wn", false), ("010-04", "A.II.1.d", "Wn", false),
        ("010-05", "A.II.1.e", "Wn", false),
        ("020", "A.I", "Wn", false),
        ("070", "A.II.1.c", "Ma", true),
        ("080", "A.II.2", "Wn", false),
        ("100", "B.III.1", "Wn", false), ("130", "B.III.1", "Wn", false),
        ("201", "B.II.2.a", "Wn", false), ("201", "PB.II.2.a", "Ma", false),
        ("202", "PB.II.2.a", "Ma", false), ("202", "B.II.2.a", "Wn", false),
        ("220-01", "PB.II.2.b", "Ma", false), ("220-02", "B.II.2.b", "Wn", false),
        ("220-03", "PB.II.2.b", "Ma", false), ("220-04", "PB.II.2.b", "Ma", false),
        ("230", "PB.II.2.c", "Ma", false),
        ("240-01", "B.II.2.c", "Wn", false), ("240-02", "B.II.2.c", "Wn", false),
        ("248", "B.II.2.c", "Wn", false),
        ("300", "B.I.1", "Wn", false), ("310", "B.I.1", "Wn", false), ("330", "B.I.2", "Wn", false),
        ("640", "B.IV", "Wn", false),
        ("801", "PA.I", "Ma", false), ("820", "PA.II", "Ma", false),
        ("840", "PB.III", "Ma", false), ("860", "PA.III", "Ma", false),
        // RZiS
        ("401", "R.B.I", "Wn", false), ("402", "R.B.II", "Wn", false), ("403", "R.B.III", "Wn", false),
        ("404", "R.B.IV", "Wn", false), ("405", "R.B.V", "Wn", false), ("406", "R.B.VI", "Wn", false),
        ("409", "R.B.VII", "Wn", false),
        ("700-01", "R.A.I", "Ma", false), ("700-02", "R.A.I", "Ma", false),
        ("730", "R.A.II", "Ma", false), ("731", "R.B.VIII", "Wn", false),
        ("750", "R.G", "Ma", false), ("751", "R.H", "Wn", false),
        ("760", "R.D", "Ma", false), ("761", "R.E", "Wn", false),
        ("870", "R.J", "Wn", false),
    ];

    // === Struktury ============================================================

    private sealed class Firma
    {
        /// <summary>
        /// Template the company was built from; its Niepodlaczone list and its balance variant
        /// drive generation and "*" resolution.
        /// </summary>
        public required Wzor Wzor { get; init; }
        public required bool Nexo { get; init; }
        /// <summary>
        /// Each entry keeps its id next to the DefinicjaKonta, together with the year and report it
        /// belongs to.
        /// </summary>
        public List<(int Id, int IdRoku, int IdSprawozdania, DefinicjaKonta Definicja)> Definicje { get; } = [];
        /// <summary>
        /// Replaced as a whole by ZapiszHistorie and read as a copy by Historia.
        /// </summary>
        public List<OperacjaUmiejscowienia> Historia { get; set; } = [];
        /// <summary>
        /// Next definition id, incremented for every generated or added definition and never reset
        /// within a company.
        /// </summary>
        public int NastepneId { get; set; } = 5001;
    }

    /// <summary>
    /// Bilansowe is true for balance accounts and false for result accounts; Raport and the BKZWF
    /// check rely on it.
    /// </summary>
    private sealed record KontoDemo(string Nr, string Nazwa, bool Bilansowe)
    {
        /// <summary>
        /// Part before the first '-', e.g. "700-02" gives "700".
        /// </summary>
        public string Syntetyka => Nr.Split('-')[0];
        /// <summary>
        /// One plus the number of dashes: "700" is level 1, "700-02" is level 2.
        /// </summary>
        public int Poziom => Nr.Count(c => c == '-') + 1;
    }

    /// <summary>
    /// Prefiks is handed to ZbudujDrzewo when the field tree is built; Wersja is null only for
    /// RZiS.
    /// </summary>
    private sealed record SprawozdanieDemo(int Id, string Nazwa, bool Bilans,
        WersjaBilansu? Wersja, string Prefiks);

    /// <summary>Klucz = oznaczenie pełne pozycji, np. "A.II.1".</summary>
    private sealed record PozycjaWzoru(string Klucz, int Poziom, string Etykieta, bool Definiowalne);

    /// <summary>Pozycje wariantu pełnego (poziomy 1-5).</summary>
    private static readonly PozycjaWzoru[] BilansPelny =
    [
        new("AKT", 1, "AKTYWA", false),
        new("A", 2, "Aktywa trwałe", false),
        new("A.I", 3, "Wartości niematerialne i prawne", true),
        new("A.II", 3, "Rzeczowe aktywa trwałe", false),
        new("A.II.1", 4, "Środki trwałe", false),
        new("A.II.1.a", 5, "grunty (w tym prawo użytkowania wieczystego gruntu)", true),
        new("A.II.1.b", 5, "budynki, lokale, prawa do lokali i obiekty inżynierii lądowej i wodnej", true),
        new("A.II.1.c", 5, "urządzenia techniczne i maszyny", true),
        new("A.II.1.d", 5, "środki transportu", true),
        new("A.II.1.e", 5, "inne środki trwałe", true),
        new("A.II.2", 4, "Środki trwałe w budowie", true),
        new("B", 2, "Aktywa obrotowe", false),
        new("B.I", 3, "Zapasy", false),
        new("B.I.1", 4, "Materiały", true),
        new("B.I.2", 4, "Towary", true),
        new("B.II", 3, "Należności krótkoterminowe", false),
        new("B.II.1", 4, "Należności od jednostek powiązanych", true),
        new("B.II.2", 4, "Należności od pozostałych jednostek", false),
        new("B.II.2.a", 5, "z tytułu dostaw i usług", true),
        new("B.II.2.b", 5, "z tytułu podatków, dotacji, ceł, ubezpieczeń społecznych i zdrowotnych oraz innych tytułów publicznoprawnych", true),
        new("B.II.2.c", 5, "inne", true),
        new("B.III", 3, "Inwestycje krótkoterminowe", false),
        new("B.III.1", 4, "Środki pieniężne w kasie i na rachunkach", true),
        new("B.IV", 3, "Krótkoterminowe rozliczenia międzyokresowe", true),
        new("PAS", 1, "PASYWA", false),
        new("PA", 2, "Kapitał (fundusz) własny", false),
        new("PA.I", 3, "Kapitał (fundusz) podstawowy", true),
        new("PA.II", 3, "Zysk (strata) z lat ubiegłych", true),
        new("PA.III", 3, "Zysk (strata) netto", true),
        new("PB", 2, "Zobowiązania i rezerwy na zobowiązania", false),
        new("PB.I", 3, "Rezerwy na zobowiązania", true),
        new("PB.II", 3, "Zobowiązania krótkoterminowe", false),
        new("PB.II.1", 4, "Zobowiązania wobec jednostek powiązanych", true),
        new("PB.II.2", 4, "Zobowiązania wobec pozostałych jednostek", false),
        new("PB.II.2.a", 5, "z tytułu dostaw i usług", true),
        new("PB.II.2.b", 5, "z tytułu podatków, ceł, ubezpieczeń społecznych i zdrowotnych oraz innych tytułów publicznoprawnych", true),
        new("PB.II.2.c", 5, "z tytułu wynagrodzeń", true),
        new("PB.II.2.d", 5, "inne", true),
        new("PB.III", 3, "Rozliczenia międzyokresowe", true),
    ];

    /// <summary>Pozycje RZiS (wariant porównawczy).</summary>
    private static readonly PozycjaWzoru[] Rzis =
    [
        new("R.A", 1, "Przychody netto ze sprzedaży i zrównane z nimi", false),
        new("R.A.I", 2, "Przychody netto ze sprzedaży produktów", true),
        new("R.A.II", 2, "Przychody netto ze sprzedaży towarów i materiałów", true),
        new("R.B", 1, "Koszty działalności operacyjnej", false),
        new("R.B.I", 2, "Amortyzacja", true),
        new("R.B.II", 2, "Zużycie materiałów i energii", true),
        new("R.B.III", 2, "Usługi obce", true),
        new("R.B.IV", 2, "Podatki i opłaty", true),
        new("R.B.V", 2, "Wynagrodzenia", true),
        new("R.B.VI", 2, "Ubezpieczenia społeczne i inne świadczenia", true),
        new("R.B.VII", 2, "Pozostałe koszty rodzajowe", true),
        new("R.B.VIII", 2, "Wartość sprzedanych towarów i materiałów", true),
        new("R.C", 1, "Zysk (strata) ze sprzedaży (A-B)", false),
        new("R.D", 1, "Pozostałe przychody operacyjne", true),
        new("R.E", 1, "Pozostałe koszty operacyjne", true),
        new("R.F", 1, "Zysk (strata) z działalności operacyjnej (C+D-E)", false),
        new("R.G", 1, "Przychody finansowe", true),
        new("R.H", 1, "Koszty finansowe", true),
        new("R.I", 1, "Zysk (strata) brutto (F+G-H)", false),
        new("R.J", 1, "Podatek dochodowy", true),
        new("R.K", 1, "Zysk (strata) netto (I-J)", false),
    ];
}
