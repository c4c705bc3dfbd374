/*
 * Reads a report's context, its field tree, account definitions, following years and account names
 * from a SQL Server database. Each public method first returns demo data when the session is in
 * demo mode, then opens a connection. Five of the six public methods hand that connection to
 * RepozytoriumNexo for the Nexo program line and run their own dbo queries otherwise;
 * NazwyKontAsync instead switches its query text. KontekstAsync produces the KontekstSprawozdania
 * that the other methods take as input, so it is called first. KontaRokuAsync and the internal
 * DefinicjeAsync take an existing connection and an optional transaction.
 */
using Microsoft.Data.SqlClient;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Struktura sprawozdania i definicje jego pól — odczyt do przeglądu poglądowego.
///
/// Drzewo pól budowane wg poziomów pozycji, numer wydrukowany wyliczany ze schematu
/// numeracji sprawozdania (sf_Prefix). Definicje kont pól: sf_Definicja.
/// </summary>
public static class RepozytoriumSprawozdania
{
    /// <summary>
    /// Resolves a year symbol into a KontekstSprawozdania. With no nazwaBilansu, the report is the
    /// year's RZiS variant (robr_WariantRZS); otherwise it is the type-1 report with that exact
    /// name. The sprawozdanie argument reaches only the Nexo branch. If no row is found, the method
    /// throws InvalidOperationException.
    /// </summary>
    public static async Task<KontekstSprawozdania> KontekstAsync(Sesja sesja, string rokSymbol,
        string? nazwaBilansu, string? sprawozdanie = null, CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.Kontekst(sesja, rokSymbol, nazwaBilansu);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        if (Nexo(sesja))
        {
            return await RepozytoriumNexo.KontekstAsync(polaczenie, rokSymbol, nazwaBilansu, sprawozdanie, ct);
        }

        await using var cmd = polaczenie.CreateCommand();
        // The CROSS JOIN pairs the year row with a report matched only by type 1 and name, so the
        // report is independent of the year's variant column.
        cmd.CommandText = nazwaBilansu is null
            ? """
                SELECT r.robr_Id, r.robr_Symbol, s.sf_Id, s.sf_Nazwa, s.sf_Typ
                FROM dbo.pd_RokObrotowy r JOIN dbo.sf_Sprawozdanie s ON s.sf_Id = r.robr_WariantRZS
                WHERE r.robr_Symbol = @rok
                """
            : """
                SELECT r.robr_Id, r.robr_Symbol, s.sf_Id, s.sf_Nazwa, s.sf_Typ
                FROM dbo.pd_RokObrotowy r CROSS JOIN dbo.sf_Sprawozdanie s
                WHERE r.robr_Symbol = @rok AND s.sf_Typ = 1 AND s.sf_Nazwa = @nazwa
                """;
        cmd.Parameters.AddWithValue("@rok", rokSymbol);
        // @nazwa is added only for the second query text, which is the only one that references
        // it.
        if (nazwaBilansu is not null)
        {
            cmd.Parameters.AddWithValue("@nazwa", nazwaBilansu);
        }

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            throw new InvalidOperationException(
                $"Nie znaleziono roku {rokSymbol} albo sprawozdania {nazwaBilansu ?? "(wariant RZiS roku)"}.");
        }
        // Columns are read by position in SELECT order. Convert.ToInt32 on sf_Typ accepts whatever
        // integral type the reader returns, whereas GetInt32 needs an int column.
        return new KontekstSprawozdania(r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetString(3),
            Convert.ToInt32(r.GetValue(4)));
    }

    /// <summary>Drzewo widocznych w roku kursora pól. Numer wydrukowany wyliczany kodem
    /// ze schematu numeracji sprawozdania (sf_Prefix).</summary>
    public static async Task<IReadOnlyList<PoleSprawozdania>> DrzewoPolAsync(Sesja sesja, KontekstSprawozdania k,
        CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.DrzewoPol(sesja, k);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        if (Nexo(sesja))
        {
            return await RepozytoriumNexo.DrzewoPolAsync(polaczenie, k, ct);
        }

        // The prefix is read in its own block, so this command is disposed before the field query
        // runs. ISNULL turns a null prefix into "", and f ?? "" covers a report id with no row;
        // both leave every Numer empty.
        string prefiks;
        {
            await using var cmd = polaczenie.CreateCommand();
            cmd.CommandText = "SELECT ISNULL(sf_Prefix, '') FROM dbo.sf_Sprawozdanie WHERE sf_Id = @spr";
            cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
            var f = await cmd.ExecuteScalarAsync(ct);
            prefiks = (string)(f ?? "");
        }

        var pola = new List<PoleSprawozdania>();
        await using (var cmd = polaczenie.CreateCommand())
        {
            // Fields hidden for the year in sf_PoleNiewidoczne are excluded. ORDER BY
            // sfp_Kolejnosc matters because ZbudujDrzewo infers parents from sequence alone.
            cmd.CommandText = """
                SELECT p.sfp_Id, p.sfp_Poziom, p.sfp_Kolejnosc, ISNULL(p.sfp_Etykieta1, N''), p.sfp_Definiowalne
                FROM   dbo.sf_Pole p
                WHERE  p.sfp_IdSprawozdania = @spr
                  AND  NOT EXISTS (SELECT 1 FROM dbo.sf_PoleNiewidoczne n WHERE n.sfpn_IdPole = p.sfp_Id AND n.sfpn_IdRok = @rok)
                ORDER BY p.sfp_Kolejnosc
                """;
            cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
            cmd.Parameters.AddWithValue("@rok", k.IdRoku);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Poziom and Kolejnosc go through Convert.ToInt32 for the same column-type reason.
                // Labels are trimmed, and a null label arrives as an empty string.
                pola.Add(new PoleSprawozdania
                {
                    Id = r.GetInt32(0), Poziom = Convert.ToInt32(r.GetValue(1)),
                    Kolejnosc = Convert.ToInt32(r.GetValue(2)), Etykieta = r.GetString(3).Trim(),
                    Definiowalne = r.GetBoolean(4),
                });
            }
        }

        return ZbudujDrzewo(pola, prefiks);
    }

    /// <summary>
    /// Runs without a transaction, through RepozytoriumNexo for Nexo or through the internal
    /// overload otherwise. A null konto returns every definition of the report for the year.
    /// </summary>
    public static async Task<IReadOnlyList<DefinicjaKonta>> DefinicjeAsync(Sesja sesja, KontekstSprawozdania k,
        string? konto = null, CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.Definicje(sesja, k, konto);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        if (Nexo(sesja))
        {
            return await RepozytoriumNexo.DefinicjeAsync(polaczenie, null, k, konto, ct);
        }

        return await DefinicjeAsync(polaczenie, null, k, konto, ct);
    }

    /// <summary>Definicje kont pól sprawozdania w roku kursora, opcjonalnie zawężone do jednego konta.</summary>
    internal static async Task<List<DefinicjaKonta>> DefinicjeAsync(SqlConnection polaczenie,
        SqlTransaction? tx, KontekstSprawozdania k, string? konto, CancellationToken ct)
    {
        await using var cmd = polaczenie.CreateCommand();
        // tx may be null. When a caller passes its open transaction, the command must be enlisted
        // in it, or SqlClient refuses to execute on that connection.
        cmd.Transaction = tx;
        // Rows whose function is 'Pole' or whose account is null or empty are dropped. The account
        // is trimmed on both sides, so the @konto match and the returned Konto ignore padding.
        cmd.CommandText = """
            SELECT d.sfd_Id, d.sfd_IdPola, d.sfd_Funkcja, LTRIM(RTRIM(d.sfd_Konto)), d.sfd_Korygujaco
            FROM   dbo.sf_Definicja d JOIN dbo.sf_Pole p ON p.sfp_Id = d.sfd_IdPola
            WHERE  p.sfp_IdSprawozdania = @spr AND d.sfd_IdRokuObrotowego = @rok
              AND  d.sfd_Funkcja <> 'Pole' AND ISNULL(d.sfd_Konto, '') <> ''
              AND  (@konto IS NULL OR LTRIM(RTRIM(d.sfd_Konto)) = @konto)
            ORDER BY d.sfd_Konto, d.sfd_Id
            """;
        cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
        cmd.Parameters.AddWithValue("@rok", k.IdRoku);
        // A null konto becomes DBNull so the parameter is still sent and @konto IS NULL switches
        // the account filter off. A parameter whose Value is plain null is not supplied to the
        // query at all.
        cmd.Parameters.AddWithValue("@konto", (object?)konto ?? DBNull.Value);

        var wynik = new List<DefinicjaKonta>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                wynik.Add(new DefinicjaKonta(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3),
                    r.GetBoolean(4)));
            }
        }

        return wynik;
    }

    /// <summary>Lata następne względem roku kursora (robr_DataOd późniejsza niż w roku kursora).
    /// Dla RZiS rok z innym wariantem sprawozdania dostaje powód pominięcia.</summary>
    public static async Task<IReadOnlyList<RokNastepny>> LataNastepneAsync(Sesja sesja, KontekstSprawozdania k,
        CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.LataNastepne(sesja, k);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        if (Nexo(sesja))
        {
            return await RepozytoriumNexo.LataNastepneAsync(polaczenie, k, ct);
        }

        await using var cmd = polaczenie.CreateCommand();
        // The LEFT JOIN keeps years with no RZiS variant, whose report name then comes back as an
        // empty string. Results are ordered by start date.
        cmd.CommandText = """
            SELECT r.robr_Id, r.robr_Symbol, r.robr_WariantRZS, ISNULL(s.sf_Nazwa, N'')
            FROM   dbo.pd_RokObrotowy r
                   LEFT JOIN dbo.sf_Sprawozdanie s ON s.sf_Id = r.robr_WariantRZS
            WHERE  r.robr_DataOd > (SELECT robr_DataOd FROM dbo.pd_RokObrotowy WHERE robr_Id = @rok)
            ORDER BY r.robr_DataOd
            """;
        cmd.Parameters.AddWithValue("@rok", k.IdRoku);
        var wynik = new List<RokNastepny>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A null variant becomes 0. For an RZiS context with IdSprawozdania 7, a year with
            // variant 9 or no variant gets a reason, and a year with variant 7 gets null.
            // Balance-sheet contexts are never flagged here.
            var roczny = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
            bool zlyWariant = !k.Bilans && roczny != k.IdSprawozdania;
            // The copy keeps the report id, name and type of k and replaces only the year id and
            // symbol, so each result works as a target context for the other methods.
            var rok = k with { IdRoku = r.GetInt32(0), Rok = r.GetString(1) };
            wynik.Add(new RokNastepny(rok, zlyWariant ? $"w roku {r.GetString(1)} jest inny wariant RZiS ({r.GetString(3)})" : null));
        }
        return wynik;
    }

    /// <summary>Przypisania definicji listy źródłowej do roku wg kont przypisanych w tym roku i widoczności
    /// pozycji w roku (dbo.sf_PoleNiewidoczne).
    /// </summary>
    public static async Task<(List<NowaDefinicja> Zgodne, List<string> Pominiete)> DopasujDoRokuAsync(Sesja sesja,
        KontekstSprawozdania k, IReadOnlyList<NowaDefinicja> nowe, CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.DopasujDoRoku(k, nowe);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        if (Nexo(sesja))
        {
            return await RepozytoriumNexo.DopasujDoRokuAsync(polaczenie, k, nowe, ct);
        }

        // The transaction only encloses the two reads below. Nothing is written, and it is rolled
        // back once both reads finish.
        await using var tx = (SqlTransaction)await polaczenie.BeginTransactionAsync(ct);
        // Only accounts from nowe that exist in the year's chart of accounts come back, compared
        // ordinally.
        var konta = await KontaRokuAsync(polaczenie, tx, k.IdRoku, nowe.Select(n => n.Konto), ct);
        var ukryte = new HashSet<int>();
        await using (var cmd = polaczenie.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT sfpn_IdPole FROM dbo.sf_PoleNiewidoczne WHERE sfpn_IdRok = @rok";
            cmd.Parameters.AddWithValue("@rok", k.IdRoku);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                ukryte.Add(r.GetInt32(0));
            }
        }

        await tx.RollbackAsync(ct);

        var zgodne = new List<NowaDefinicja>();
        var pominiete = new List<string>();
        // Each definition lands in exactly one list. A missing account is checked before a hidden
        // field, so a definition failing both checks gets only the account message.
        foreach (var definicja in nowe)
        {
            if (!konta.Contains(definicja.Konto))
            {
                pominiete.Add(definicja.Konto + ": brak konta w planie kont roku " + k.Rok);
            }
            else if (ukryte.Contains(definicja.IdPola))
            {
                pominiete.Add(definicja.Konto + ": pozycja ukryta w roku " + k.Rok);
            }
            else
            {
                zgodne.Add(definicja);
            }
        }

        return (zgodne, pominiete);
    }

    /// <summary>
    /// Returns the subset of the given account numbers that exist in pk_PlanKont for the year,
    /// trimmed. Duplicates are removed first, and the rest are queried in chunks of 500, which
    /// keeps each command well below SQL Server's 2100-parameter limit. For example, 1,200 accounts
    /// run as 500, 500 and 200. Empty input runs no query and returns an empty set.
    /// </summary>
    internal static async Task<HashSet<string>> KontaRokuAsync(SqlConnection polaczenie, SqlTransaction? tx,
        int idRoku, IEnumerable<string> konta, CancellationToken ct)
    {
        var unikalne = konta.Distinct().ToList();
        var wynik = new HashSet<string>(StringComparer.Ordinal);
        foreach (var partia in unikalne.Chunk(500))
        {
            await using var cmd = polaczenie.CreateCommand();
            cmd.Transaction = tx;
            // Placeholder names restart at @k0 in every chunk because each chunk uses its own
            // command.
            var parametry = partia.Select((_, i) => "@k" + i).ToList();
            cmd.CommandText = "SELECT ko_Nr FROM dbo.pk_PlanKont WHERE ko_IdRokuObrotowego = @rok AND ko_Nr IN (" +
                              string.Join(",", parametry) + ")";
            cmd.Parameters.AddWithValue("@rok", idRoku);
            for (var i = 0; i < partia.Length; i++)
            {
                cmd.Parameters.AddWithValue(parametry[i], partia[i]);
            }

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                wynik.Add(r.GetString(0).Trim());
            }
        }

        return wynik;
    }

    /// <summary>Słownik numer konta → nazwa z planu kont wskazanego roku; konta bez nazwy pomijane.</summary>
    public static async Task<Dictionary<string, string>> NazwyKontAsync(Sesja sesja, int idRoku,
        CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return Demo.DaneDemo.NazwyKont(idRoku);
        }

        await using var polaczenie = await Otworz(sesja, ct);
        await using var cmd = polaczenie.CreateCommand();
        // The Nexo branch reads ModelDanychContainer.DefinicjeKontKsiegowych on the same
        // connection rather than delegating. The other branch trims ko_Nr so keys match the
        // trimmed numbers KontaRokuAsync returns.
        cmd.CommandText = Nexo(sesja)
            ? "SELECT PelnyNumer, Nazwa FROM ModelDanychContainer.DefinicjeKontKsiegowych WHERE OkresObrachunkowy_Id = @rok AND Nazwa <> N''"
            : "SELECT LTRIM(RTRIM(ko_Nr)), ko_Nazwa FROM dbo.pk_PlanKont WHERE ko_IdRokuObrotowego = @rok AND ISNULL(ko_Nazwa, '') <> ''";
        cmd.Parameters.AddWithValue("@rok", idRoku);
        var wynik = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Using the indexer rather than Add means a repeated account number keeps the name
            // from the last row instead of throwing.
            wynik[r.GetString(0)] = r.GetString(1);
        }

        return wynik;
    }

    /// <summary>
    /// Every public method checks this after its demo check and after opening the connection.
    /// </summary>
    internal static bool Nexo(Sesja sesja) => sesja.Program.Linia() == LiniaProgramu.Nexo;

    /// <summary>
    /// Opens a connection to the session's server and its Podmiot database, passing on the
    /// certificate verification flag. Callers dispose it with await using.
    /// </summary>
    internal static Task<SqlConnection> Otworz(Sesja sesja, CancellationToken ct)
        => SqlSerwery.OtworzAsync(sesja.Serwer, sesja.Podmiot.Baza, sesja.WeryfikujCertyfikat, ct);

    /// <summary>Buduje drzewo wg poziomów: pozycja o wyższym poziomie trafia do podrzędnych poprzedniej.
    /// Numer wydrukowany wg znaku prefiksu dla poziomu: A — litery wielkie, I — rzymskie, 1 — liczby,
    /// a — litery małe, - — myślnik, inny — brak.</summary>
    internal static List<PoleSprawozdania> ZbudujDrzewo(List<PoleSprawozdania> pola, string prefiks)
    {
        var korzenie = new List<PoleSprawozdania>();
        // stos holds the chain of ancestors of the current field.
        var stos = new List<PoleSprawozdania>();
        var licznik = new Dictionary<PoleSprawozdania, int>();
        var licznikKorzeni = 0;
        foreach (var p in pola)
        {
            // Popping every entry at the same or a deeper level leaves the nearest earlier field
            // with a lower level on top. For levels 1,2,3,2,1, the fourth field pops the level-3
            // and level-2 fields and becomes a child of the first. The fifth field pops everything
            // and becomes a root.
            while (stos.Count > 0 && stos[^1].Poziom >= p.Poziom)
            {
                stos.RemoveAt(stos.Count - 1);
            }

            var rodzic = stos.Count > 0 ? stos[^1] : null;
            int n;
            if (rodzic is null)
            {
                korzenie.Add(p);
                n = ++licznikKorzeni;
            }
            else
            {
                p.Nadrzedne = rodzic;
                rodzic.Podrzedne.Add(p);
                // Each parent has its own child counter, so numbering restarts at 1 under every
                // parent. Roots count separately in licznikKorzeni.
                n = licznik[rodzic] = licznik.GetValueOrDefault(rodzic) + 1;
            }

            // The prefix character at index Poziom−1 picks the style for that level, and levels
            // beyond the prefix length get a space and therefore no number. With prefix "AI1a",
            // the second root is "B.", a third level-2 child is "III.", and a second level-4 child
            // is "b)". '-' ignores n.
            var z = p.Poziom - 1 < prefiks.Length ? prefiks[p.Poziom - 1] : ' ';
            p.Numer = z switch
            {
                'A' => $"{(char)('A' + n - 1)}.",
                'I' => Rzymska(n) + ".",
                '1' => $"{n}.",
                'a' => $"{(char)('a' + n - 1)})",
                '-' => "–",
                _ => "",
            };
            // The field is pushed after numbering so it can become the parent of following deeper
            // fields.
            stos.Add(p);
        }

        return korzenie;
    }

    /// <summary>
    /// Converts by greedy subtraction over values from 10 down to 1. For example, 14 takes X and
    /// then IV, giving "XIV". An n of 0 yields an empty string.
    /// </summary>
    private static string Rzymska(int n)
    {
        ReadOnlySpan<int> wartosci = [10, 9, 5, 4, 1];
        ReadOnlySpan<string> znaki = ["X", "IX", "V", "IV", "I"];
        var wynik = "";
        for (var i = 0; i < wartosci.Length; i++)
        {
            for (; n >= wartosci[i]; n -= wartosci[i])
            {
                wynik += znaki[i];
            }
        }

        return wynik;
    }

    /// <param name="Kontekst">Rok docelowy przeniesienia.</param>
    /// <param name="PowodPominiecia">Null, gdy rok nie jest pomijany.</param>
    public sealed record RokNastepny(KontekstSprawozdania Kontekst, string? PowodPominiecia);
}
