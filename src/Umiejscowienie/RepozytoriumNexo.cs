/*
 * Picks a financial report instance for an accounting period, reads the field tree of that
 * report's definition and numbers its positions, lists the report's account components, and checks
 * accounts in other periods. WybierzAsync collects the period's candidate reports and the ones
 * that match the request. KontekstAsync turns a single match into a KontekstSprawozdania, or
 * throws with the text from WyborSprawozdania.Powod. DrzewoPolAsync, DefinicjeAsync and
 * LataNastepneAsync all work from that context. Function codes move between strings and the GUIDs
 * in the Funkcja column through Kanoniczny, DlaSprawozdania and KodFunkcji. DopasujDoRokuAsync
 * uses KontaOkresuAsync to split new components into ones to keep and reasons for dropping the
 * rest.
 */
using Microsoft.Data.SqlClient;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>Skróty nexo — słowniki i SELECT-y używane przy wyborze sprawozdania,
/// podglądzie drzewa pól i tworzeniu definicji naprawczych.</summary>
internal static class RepozytoriumNexo
{
    /// <summary>Definicja składników wybierana według parametrów okresu.</summary>
    public const string WedlugParametrow = "*";

    /// <summary>Kody funkcji składników nexo → GUID zapisany w kolumnie Funkcja.</summary>
    public static readonly IReadOnlyDictionary<string, Guid> Funkcje = new Dictionary<string, Guid>
    {
        ["SaldoWn"] = new("9AA7D3E5-700C-49C7-BC4B-64E3084A5B77"),
        ["SaldoMa"] = new("E3CE231A-60E9-4C6D-B1F9-B967CE7F6AC1"),
        ["SaldoWnBKZWF"] = new("0BAD447C-121D-482F-9EA1-B24752D009A2"),
        ["SaldoMaBKZWF"] = new("7F110F5A-F942-4190-A9B8-8E97DEB08C40"),
    };

    /// <summary>Kod funkcji z pliku na kod obowiązujący w nexo, kod nexo zostaje bez zmian.</summary>
    private static readonly IReadOnlyDictionary<string, string> DawneKody = new Dictionary<string, string>
    {
        ["ObrotyNarastajacoWn"] = "SaldoWnBKZWF", ["ObrotyNarastajacoMa"] = "SaldoMaBKZWF",
    };

    /// <summary>
    /// Codes not in DawneKody come back unchanged: "ObrotyNarastajacoWn" becomes "SaldoWnBKZWF",
    /// while "SaldoWn" stays "SaldoWn".
    /// </summary>
    public static string Kanoniczny(string kod) => DawneKody.GetValueOrDefault(kod, kod);

    /// <summary>Kody funkcji składników tworzonych dla sprawozdania — bilans: SaldoWn, SaldoMa;
    /// RZiS: także SaldoWnBKZWF, SaldoMaBKZWF.</summary>
    public static IReadOnlyList<string> DlaSprawozdania(bool bilans) =>
        bilans ? ["SaldoWn", "SaldoMa"] : ["SaldoWn", "SaldoMa", "SaldoWnBKZWF", "SaldoMaBKZWF"];

    /// <summary>GUID funkcji na kod nexo; nieznany GUID daje „Inna:” z początkiem GUID-a.</summary>
    public static string KodFunkcji(Guid g) =>
        Funkcje.FirstOrDefault(f => f.Value == g).Key ?? "Inna:" + g.ToString().ToUpperInvariant()[..8];

    /// <summary>Okres + sprawozdanie → id; przy „*” definicja wskazana w parametrach okresu.</summary>
    public static async Task<WyborSprawozdania> WybierzAsync(SqlConnection polaczenie, string okres, string? definicjaBilansu, string sprawozdanie, CancellationToken ct)
    {
        // A null or empty name is turned into "*", so the report is chosen from the period
        // parameters instead of by name.
        sprawozdanie = string.IsNullOrEmpty(sprawozdanie) ? WedlugParametrow : sprawozdanie;
        // The period is the lowest Id with this name and FormaKsiegowosci 4. With @def NULL the
        // definition is the RZS variant from the newest parameters row, with "*" it is the balance
        // variant, and otherwise it is @def cast to int (TRY_CAST gives NULL for text that is not
        // a number). The one-row table with OUTER APPLY always returns at least one row. Period
        // and definition ids are therefore read even when no report exists, and the x columns are
        // then NULL.
        const string sql = """
            DECLARE @IdOkresu int = (SELECT TOP (1) Id FROM ModelDanychContainer.OkresyObrachunkowe
                                     WHERE Nazwa = @okres AND FormaKsiegowosci = 4 ORDER BY Id);
            DECLARE @IdDef int = CASE WHEN @def IS NULL OR @def = N'*'
                THEN (SELECT TOP (1) CASE WHEN @def IS NULL THEN DefinicjaWariantuRZSId ELSE DefinicjaWariantuBilansuId END
                      FROM ModelDanychContainer.ParametryOkresuObrachunkowegoKR WHERE OkresObrachunkowy_Id = @IdOkresu ORDER BY Id DESC)
                ELSE TRY_CAST(@def AS int) END;
            SELECT @IdOkresu, @IdDef, (SELECT Nazwa FROM ModelDanychContainer.DefinicjeSprawozdanFinansowych2 WHERE Id = @IdDef),
                   x.Id, x.Nazwa, x.Kont
            FROM   (SELECT 1 AS j) jeden
                   OUTER APPLY (SELECT s.Id, s.Nazwa,
                                       (SELECT COUNT(DISTINCT k.DefinicjaKontaKsiegowegoId) FROM ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2 k
                                         WHERE k.SprawozdanieId = s.Id) AS Kont
                                FROM   ModelDanychContainer.SprawozdaniaFinansowe2 s
                                WHERE  s.OkresObrachunkowyId = @IdOkresu AND s.DefinicjaId = @IdDef) x
            ORDER BY x.Id
            """;
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@okres", okres);
        // A null argument must go to SQL as DBNull so that the IS NULL branch picks the RZS
        // variant.
        cmd.Parameters.AddWithValue("@def", (object?)definicjaBilansu ?? DBNull.Value);
        int? idOkresu = null, idDefinicji = null;
        string nazwaDefinicji = "";
        var kandydaci = new List<SprawozdanieOkresu>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // Every row carries the same period id, definition id and name, so overwriting them on
            // each row is harmless.
            while (await r.ReadAsync(ct))
            {
                if (!r.IsDBNull(0)) idOkresu = r.GetInt32(0);
                if (!r.IsDBNull(1)) idDefinicji = r.GetInt32(1);
                if (!r.IsDBNull(2)) nazwaDefinicji = r.GetString(2);
                // Column 3 is NULL only in the single placeholder row that appears when OUTER
                // APPLY found no reports.
                if (!r.IsDBNull(3))
                    kandydaci.Add(new(r.GetInt32(3), r.GetString(4), r.GetInt32(5)));
            }
        }
        var bezPustych = kandydaci.Where(s => s.Kont > 0).ToList();
        // With a name, candidates must match it case-insensitively in the current culture, which
        // can give zero, one or several. With "*", several candidates of which exactly one has
        // linked accounts narrow to that one; otherwise all candidates pass. Example: A (Kont 12)
        // and B (Kont 0) give [A]; A (3) and B (5) give both, and Powod then reports the
        // ambiguity.
        var pasujace = sprawozdanie != WedlugParametrow
            ? [.. kandydaci.Where(s => string.Equals(s.Nazwa, sprawozdanie, StringComparison.CurrentCultureIgnoreCase))]
            : kandydaci.Count > 1 && bezPustych.Count == 1 ? bezPustych : kandydaci;
        // Bilans is true whenever any definition argument was given, including a numeric id.
        // ZParametrow is true only for null or "*".
        return new(idOkresu, okres, sprawozdanie, definicjaBilansu is not null, definicjaBilansu is null or "*",
            idDefinicji, nazwaDefinicji, kandydaci, pasujace);
    }

    /// <summary>Rozwiązuje wybór sprawozdania w kontekst gwarantujący istnienie.</summary>
    public static async Task<KontekstSprawozdania> KontekstAsync(SqlConnection polaczenie, string okres, string? definicjaBilansu, string sprawozdanie, CancellationToken ct)
    {
        var i = await WybierzAsync(polaczenie, okres, definicjaBilansu, sprawozdanie, ct);
        // Powod is null only when the period and definition exist and exactly one report matches.
        // The ! and [0] below depend on this check. The message gets a capital first letter and a
        // closing full stop.
        if (i.Powod is { } powod) throw new InvalidOperationException(char.ToUpper(powod[0]) + powod[1..] + ".");
        var s = i.Pasujace[0];
        // A null definition argument means an RZiS report; any other value means a balance sheet.
        return new(i.IdOkresu!.Value, okres, s.Id, s.Nazwa, definicjaBilansu is null ? TypySprawozdan.RachunekZyskowIStrat : TypySprawozdan.Bilans);
    }

    /// <summary>Drzewo pól definicji sprawozdania; numer pozycji wynika ze sposobu numerowania pola nadrzędnego.</summary>
    public static async Task<IReadOnlyList<PoleSprawozdania>> DrzewoPolAsync(SqlConnection polaczenie, KontekstSprawozdania k, CancellationToken ct)
    {
        // Keeps the raw parent id and numbering flags next to each field, so the tree can be
        // linked and numbered after all rows are read.
        var wszystkie = new List<(PoleSprawozdania Pole, int? Rodzic, int SposobNumerowaniaDzieci, bool NieNumeruj, bool UszczegolowienieTytul)>();
        await using (var cmd = polaczenie.CreateCommand())
        {
            // Reads the fields of the definition that the report instance uses, ordered by
            // Kolejnosc then Id. Siblings appended to Podrzedne keep this order, and Numeruj
            // counts in it.
            cmd.CommandText = """
                SELECT p.Id, p.DefinicjaPolaNadrzednego_Id, p.Kolejnosc, p.Nazwa, p.MozliweDefiniowanieSkladnikow,
                       p.SposobNumerowaniaDzieci, p.NieNumeruj, p.CzyUszczegolowienie
                FROM   ModelDanychContainer.DefinicjePolSprawozdanFinansowych2 p
                WHERE  p.DefinicjaSprawozdania_Id = (SELECT DefinicjaId FROM ModelDanychContainer.SprawozdaniaFinansowe2 WHERE Id = @spr)
                ORDER BY p.Kolejnosc, p.Id
                """;
            cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Kolejnosc and SposobNumerowaniaDzieci are read with GetValue and Convert.ToInt32
                // rather than GetInt32, so integer column types other than int also work. Labels
                // are trimmed because Numeruj checks their first character.
                wszystkie.Add((
                    new PoleSprawozdania
                    {
                        Id = r.GetInt32(0),
                        Poziom = 0,
                        Kolejnosc = Convert.ToInt32(r.GetValue(2)),
                        Etykieta = r.GetString(3).Trim(),
                        Definiowalne = r.GetBoolean(4),
                    },
                    r.IsDBNull(1) ? null : r.GetInt32(1), Convert.ToInt32(r.GetValue(5)), r.GetBoolean(6), r.GetBoolean(7)));
            }
        }
        // Lookup by field id, used both for linking parents and for the numbering flags in
        // Numeruj.
        var poId = wszystkie.ToDictionary(w => w.Pole.Id);
        var korzenie = new List<PoleSprawozdania>();
        foreach (var w in wszystkie)
        {
            // A field whose parent id is null, or names a field outside this definition, becomes a
            // root.
            if (w.Rodzic is { } rid && poId.TryGetValue(rid, out var r))
            {
                w.Pole.Nadrzedne = r.Pole;
                r.Pole.Podrzedne.Add(w.Pole);
            }
            else korzenie.Add(w.Pole);
        }
        // Roots are numbered with method 1, which hits the default branch in Numeruj and leaves
        // their number empty. Their children follow each root's own method.
        Numeruj(korzenie, sposob: 1, poId);
        return korzenie;
    }

    /// <summary>Składniki sprawozdania z numerem konta i kodem funkcji; przy podanym koncie tylko jego składniki.</summary>
    public static async Task<List<DefinicjaKonta>> DefinicjeAsync(SqlConnection polaczenie, SqlTransaction? tx, KontekstSprawozdania k, string? konto, CancellationToken ct)
    {
        await using var cmd = polaczenie.CreateCommand();
        // SqlClient requires a command on a connection with a pending local transaction to carry
        // that transaction; null is used when there is none.
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT sk.Id, sk.DefinicjaId, sk.Funkcja, d.PelnyNumer, sk.Plus
            FROM   ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2 sk
                   JOIN ModelDanychContainer.DefinicjeKontKsiegowych d ON d.Id = sk.DefinicjaKontaKsiegowegoId
            WHERE  sk.SprawozdanieId = @spr AND (@konto IS NULL OR d.PelnyNumer = @konto)
            ORDER BY d.PelnyNumer, sk.Id
            """;
        cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
        // A null account makes the IS NULL test pass, so every component of the report is
        // returned.
        cmd.Parameters.AddWithValue("@konto", (object?)konto ?? DBNull.Value);
        var wynik = new List<DefinicjaKonta>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Unknown function GUIDs become "Inna:" plus the first eight upper-case characters of the
        // GUID. The last argument is the negation of the Plus column.
        while (await r.ReadAsync(ct))
            wynik.Add(new(r.GetInt32(0), r.GetInt32(1), KodFunkcji(r.GetGuid(2)), r.GetString(3), !r.GetBoolean(4)));
        return wynik;
    }

    /// <summary>
    /// For each later period with FormaKsiegowosci 4, ordered by start date, finds the report with
    /// the same definition and, if none fits, a reason.
    /// </summary>
    public static async Task<IReadOnlyList<RepozytoriumSprawozdania.RokNastepny>> LataNastepneAsync(SqlConnection polaczenie, KontekstSprawozdania k, CancellationToken ct)
    {
        // Columns 2–5 describe reports of the current definition in each later period. Column 2 is
        // their count, 3 the lowest id, 4 the lowest id with the current report's name, and 5 the
        // id of the only one with linked accounts (NULL if none or several). Columns 6 and 7 give
        // the RZS variant from the newest parameters row and its name. Column 8 gives the
        // definition name, and column 9 the definition id.
        const string sql = """
            DECLARE @def int = (SELECT DefinicjaId FROM ModelDanychContainer.SprawozdaniaFinansowe2 WHERE Id = @spr);
            SELECT o.Id, o.Nazwa,
                   (SELECT COUNT(*) FROM ModelDanychContainer.SprawozdaniaFinansowe2 s WHERE s.OkresObrachunkowyId = o.Id AND s.DefinicjaId = @def),
                   (SELECT MIN(s.Id) FROM ModelDanychContainer.SprawozdaniaFinansowe2 s WHERE s.OkresObrachunkowyId = o.Id AND s.DefinicjaId = @def),
                   (SELECT MIN(s.Id) FROM ModelDanychContainer.SprawozdaniaFinansowe2 s
                     WHERE s.OkresObrachunkowyId = o.Id AND s.DefinicjaId = @def AND s.Nazwa = @nazwa),
                   (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(s.Id) END FROM ModelDanychContainer.SprawozdaniaFinansowe2 s
                     WHERE s.OkresObrachunkowyId = o.Id AND s.DefinicjaId = @def
                       AND EXISTS (SELECT 1 FROM ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2 k
                                    WHERE k.SprawozdanieId = s.Id AND k.DefinicjaKontaKsiegowegoId IS NOT NULL)),
                   p.DefinicjaWariantuRZSId, ISNULL(dw.Nazwa, N''),
                   ISNULL((SELECT Nazwa FROM ModelDanychContainer.DefinicjeSprawozdanFinansowych2 WHERE Id = @def), N''), @def
            FROM   ModelDanychContainer.OkresyObrachunkowe o
                   OUTER APPLY (SELECT TOP (1) DefinicjaWariantuRZSId FROM ModelDanychContainer.ParametryOkresuObrachunkowegoKR
                                WHERE OkresObrachunkowy_Id = o.Id ORDER BY Id DESC) p
                   LEFT JOIN ModelDanychContainer.DefinicjeSprawozdanFinansowych2 dw ON dw.Id = p.DefinicjaWariantuRZSId
            WHERE  o.FormaKsiegowosci = 4
              AND  o.Okres_DataPoczatkowa > (SELECT Okres_DataPoczatkowa FROM ModelDanychContainer.OkresyObrachunkowe WHERE Id = @okres)
            ORDER BY o.Okres_DataPoczatkowa
            """;
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
        cmd.Parameters.AddWithValue("@nazwa", k.NazwaSprawozdania);
        cmd.Parameters.AddWithValue("@okres", k.IdRoku);
        var wynik = new List<RepozytoriumSprawozdania.RokNastepny>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var rok = r.GetString(1);
            var liczba = r.GetInt32(2);
            var nazwaDefinicji = r.GetString(8);
            // jedyne ze struktury, inaczej o tej samej nazwie, inaczej jedyne z podłączeniami
            int? idSprawozdania = liczba == 1 ? r.GetInt32(3)
                : !r.IsDBNull(4) ? r.GetInt32(4)
                : r.IsDBNull(5) ? null : r.GetInt32(5);
            // Reasons are checked in order: no report, then no single choice, then, for RZiS only,
            // a variant differing from column 9. A missing variant (column 6 NULL) also counts as
            // differing. Example: count 3, none with the same name, column 5 NULL gives the "kilka
            // definicji" reason.
            string? powod = null;
            if (liczba == 0) powod = $"w okresie {rok} nie ma definicji składników ze struktury „{nazwaDefinicji}”";
            else if (idSprawozdania is null)
                powod = $"w okresie {rok} jest kilka definicji składników ze struktury „{nazwaDefinicji}”, żadna nie nazywa się " +
                        $"„{k.NazwaSprawozdania}” i nie jest jedyną z podłączeniami";
            else if (!k.Bilans && (r.IsDBNull(6) || r.GetInt32(6) != r.GetInt32(9)))
                powod = $"w okresie {rok} parametry okresu wskazują inny wariant RZiS ({r.GetString(7)})";
            // The context is copied with the period and report replaced. IdSprawozdania is 0 only
            // when no report was found, and powod is then always set.
            wynik.Add(new(k with { IdRoku = r.GetInt32(0), Rok = rok, IdSprawozdania = idSprawozdania ?? 0 }, powod));
        }
        return wynik;
    }

    /// <summary>Konta okresu według pełnego numeru: id, czy kartotekowe i typ konta syntetycznego.</summary>
    public static async Task<Dictionary<string, KontoNexo>> KontaOkresuAsync(SqlConnection polaczenie, SqlTransaction? tx, int idOkresu, IEnumerable<string> konta, CancellationToken ct)
    {
        // Ordinal keys, so account numbers must match exactly as stored.
        var wynik = new Dictionary<string, KontoNexo>(StringComparer.Ordinal);
        // dla analityki wskazywany rekord konta to analityka, a jego typ syntetyczny
        // to typ konta syntetycznego -> wiersz brany od analityki niekartotekowej.
        foreach (var partia in konta.Distinct().Chunk(500))
        {
            // Each batch of at most 500 distinct account numbers gets its own command, which keeps
            // the parameter count per query bounded.
            await using var cmd = polaczenie.CreateCommand();
            cmd.Transaction = tx;
            // Only the parameter names @k0, @k1, … are put into the SQL text; the numbers
            // themselves are passed as parameter values.
            var nazwyParametrow = partia.Select((_, i) => "@k" + i).ToList();
            // The self-join takes Typ from the synthetic account of an analytic account, or from
            // the account itself when it has no synthetic one. Rows with a kartoteka come first,
            // then by descending Id. Later rows overwrite earlier ones in the dictionary, so a
            // number keeps its non-kartoteka row with the smallest Id, or the kartoteka row with
            // the smallest Id if no other exists.
            cmd.CommandText = $@"
SELECT d.PelnyNumer, d.Id, CAST(CASE WHEN d.Kartoteka_Id IS NULL THEN 0 ELSE 1 END AS bit), ISNULL(s.Typ, 0)
FROM   ModelDanychContainer.DefinicjeKontKsiegowych d
       JOIN ModelDanychContainer.DefinicjeKontKsiegowych s ON s.Id = COALESCE(d.KontoSyntetyczne_Id, d.Id)
WHERE  d.OkresObrachunkowy_Id = @okres AND d.PelnyNumer IN ({string.Join(",", nazwyParametrow)})
ORDER BY CASE WHEN d.Kartoteka_Id IS NULL THEN 0 ELSE 1 END DESC, d.Id DESC";
            cmd.Parameters.AddWithValue("@okres", idOkresu);
            for (int i = 0; i < partia.Length; i++) cmd.Parameters.AddWithValue(nazwyParametrow[i], partia[i]);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                wynik[r.GetString(0)] = new(r.GetInt32(1), r.GetBoolean(2), Convert.ToInt32(r.GetValue(3)));
        }
        return wynik;
    }

    /// <summary>Nowe składniki z konta nieistniejącego albo kartotekowego w okresie docelowym
    /// odpadają z opisem powodu, reszta przechodzi.</summary>
    public static async Task<(List<NowaDefinicja> Do, List<string> Pozostale)> DopasujDoRokuAsync(SqlConnection polaczenie, KontekstSprawozdania k, IReadOnlyList<NowaDefinicja> nowe, CancellationToken ct)
    {
        // No transaction is passed, so the lookup runs outside any transaction.
        var kontaCelowe = await KontaOkresuAsync(polaczenie, null, k.IdRoku, nowe.Select(n => n.Konto), ct);
        var dopasowane = new List<NowaDefinicja>();
        var pozostale = new List<string>();
        foreach (var n in nowe)
        {
            // Input order is kept in both lists. Example: a missing account "201" adds "201: brak
            // konta w planie kont okresu …" to the dropped list, and a kartoteka account is
            // dropped with its own message.
            if (!kontaCelowe.TryGetValue(n.Konto, out var celowe)) pozostale.Add(n.Konto + ": brak konta w planie kont okresu " + k.Rok);
            else if (celowe.Kartotekowe) pozostale.Add(n.Konto + ": w okresie " + k.Rok + " to konto z kartoteki");
            else dopasowane.Add(n);
        }
        return (dopasowane, pozostale);
    }

    /// <summary>
    /// Numbers siblings recursively. sposob is the parent's SposobNumerowaniaDzieci, and n counts
    /// only the siblings that actually get a number.
    /// </summary>
    private static void Numeruj(IReadOnlyList<PoleSprawozdania> dzieci, int sposob,
        Dictionary<int, (PoleSprawozdania Pole, int? Rodzic, int SposobNumerowaniaDzieci, bool NieNumeruj, bool UszczegolowienieTytul)> poId)
    {
        int n = 0;
        foreach (var pole in dzieci)
        {
            var w = poId[pole.Id];
            // Detail titles and NieNumeruj fields do not advance n. A detail title gets "–" unless
            // its label already starts with '-', and the others get an empty number. Their
            // children are still numbered with the field's own method.
            if (w.UszczegolowienieTytul || w.NieNumeruj)
            {
                pole.Numer = w.UszczegolowienieTytul && !pole.Etykieta.StartsWith('-') ? "–" : "";
                Numeruj(pole.Podrzedne, w.SposobNumerowaniaDzieci, poId);
                continue;
            }
            // Example for the third numbered sibling: method 2 gives "C.", 5 gives "III.", 4 gives
            // "3." and 3 gives "c)". Method 7 always gives "–", and any other value gives an empty
            // number.
            n++;
            // Pole nadrzędne wyznacza sposób numerowania swoich dzieci
            pole.Numer = sposob switch
            {
                2 => $"{(char)('A' + n - 1)}.",
                5 => Rzymska(n) + ".",
                4 => $"{n}.",
                3 => $"{(char)('a' + n - 1)})",
                7 => "–",
                _ => "",
            };
            Numeruj(pole.Podrzedne, w.SposobNumerowaniaDzieci, poId);
        }
    }

    /// <summary>
    /// Builds the numeral by greedy subtraction. Example: 14 takes X, leaving 4, which matches IV,
    /// giving "XIV".
    /// </summary>
    private static string Rzymska(int n)
    {
        // Values and symbols are paired by index, largest first; this order is what makes the
        // greedy loop work.
        ReadOnlySpan<int> wartosci = [10, 9, 5, 4, 1];
        ReadOnlySpan<string> cyfry = ["X", "IX", "V", "IV", "I"];
        var wynik = "";
        for (int i = 0; i < wartosci.Length; i++)
            while (n >= wartosci[i]) { wynik += cyfry[i]; n -= wartosci[i]; }
        return wynik;
    }

    /// <summary>Sprawozdanie okresu z liczbą podłączonych kont.</summary>
    public sealed record SprawozdanieOkresu(int Id, string Nazwa, int Kont);

    /// <summary>Wynik wyboru sprawozdania: kandydaci okresu i te, które pasują do wyboru.</summary>
    public sealed record WyborSprawozdania(int? IdOkresu, string Okres, string Sprawozdanie, bool Bilans, bool ZParametrow,
        int? IdDefinicji, string NazwaDefinicji, IReadOnlyList<SprawozdanieOkresu> Kandydaci, IReadOnlyList<SprawozdanieOkresu> Pasujace)
    {
        /// <summary>Powód nieudanego wyboru albo null, gdy pasuje dokładnie jedno sprawozdanie.</summary>
        public string? Powod => IdOkresu is null ? "brak okresu obrachunkowego „" + Okres + "”"
            : IdDefinicji is null ? "parametry okresu „" + Okres + "” nie wskazują wariantu " + (Bilans ? "bilansu" : "RZiS")
            : Pasujace.Count == 1 ? null
            : Sprawozdanie != WedlugParametrow ? $"w okresie „{Okres}” nie ma definicji składników „{Sprawozdanie}” ze struktury „{NazwaDefinicji}”"
            : Kandydaci.Count > 0 ? $"w okresie „{Okres}” ze struktury „{NazwaDefinicji}” są {Kandydaci.Count} definicje składników " +
                $"({string.Join("; ", Kandydaci.Select(s => $"{s.Nazwa} - podłączonych kont: {s.Kont}"))}) " +
                $"i {(Kandydaci.Any(s => s.Kont > 0) ? "więcej niż jedna ma podłączenia" : "żadna nie ma podłączeń")} - " +
                "wybierz ją w parametrze „Definicja składników”"
            : !ZParametrow ? $"w okresie „{Okres}” nie ma definicji składników ze struktury „{NazwaDefinicji}”"
            : $"parametry okresu „{Okres}” wskazują strukturę „{NazwaDefinicji}”, ale w tym okresie nie ma definicji składników " +
                "z tej struktury - utwórz ją w nexo albo zmień wariant w parametrach okresu";
    }

    /// <summary>Konto okresu: id, czy jest kartotekowe i typ konta syntetycznego.</summary>
    public sealed record KontoNexo(int Id, bool Kartotekowe, int Typ);
}
