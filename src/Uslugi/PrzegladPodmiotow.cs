/*
 * Scans the user databases on a SQL Server, classifies each one by its extended properties and
 * table layout, and reads the company name, tax number and accounting form from databases that
 * match the requested program line. All statements are SELECT queries. PodmiotyAsync drives the
 * scan over one connection to master: BazyUzytkownikaAsync lists the candidate databases,
 * RodzajBazyAsync classifies each one, then PodmiotGtAsync or PodmiotNexoAsync builds a Podmiot,
 * or Pominiety records a database that belongs to the other line. OperatorzyAsync opens its own
 * connection straight to one company database. Database names cannot be query parameters, so they
 * are spliced into three-part names through Nawias.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Model;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Przegląd firm w serwerze: odczyt informacji o każdej firmie (podmiocie) na serwerze
/// i operatorów logowania, bez wpisywania czegokolwiek do baz.
/// </summary>
public static class PrzegladPodmiotow
{
    /// <summary>Forma księgowości "księgi rachunkowe" w enumeracji Nexo
    /// (BLL.Ksiegowosc.Okresy.FormaKsiegowosci).</summary>
    private const int FormaKsiegowosciKR = 4;

    /// <summary>Typ księgowości "księga handlowa" w tabeli pd__Podmiot w bazie GT/Navireo:
    /// 1 KPiR, 2 ryczałt, 3 księga handlowa, 4 UEPiK.</summary>
    private const int GtTypKsiegowosciKsiegaHandlowa = 3;

    /// <summary>Odczytuje listę firm w serwerze.</summary>
    public static async Task<WynikPrzegladu> PodmiotyAsync(
        LiniaProgramu linia, DaneSerwera serwer, bool weryfikujCertyfikat, CancellationToken ct = default)
    {
        // The requested line's settings key becomes the Program of skipped entries, so a database
        // of the other line is listed under the program the user asked for.
        var program = linia.KluczUstawien();

        // One connection to master is reused for every database, because all later queries address
        // tables through three-part names like [db].dbo.table.
        await using var polaczenie = await SqlSerwery.OtworzAsync(
            serwer, "master", weryfikujCertyfikat, ct).ConfigureAwait(false);

        var bazy = await BazyUzytkownikaAsync(polaczenie, ct).ConfigureAwait(false);

        var zgodne = new List<Podmiot>();
        var pominiete = new List<Podmiot>();

        foreach (var baza in bazy)
        {
            // Cancellation is checked between databases, so a scan over many databases can stop
            // midway.
            ct.ThrowIfCancellationRequested();
            Podmiot? podmiot;
            try
            {
                var rodzaj = await RodzajBazyAsync(polaczenie, baza, ct).ConfigureAwait(false);
                // A database matching the requested line is read in full. A recognized database of
                // the other line becomes a skipped entry with a reason. An unrecognized database
                // (Inna) gives null. Example: with linia Nexo and a GT database, the
                // second-to-last arm does not apply, so the GT/Navireo arm yields a skipped entry
                // "baza GT / Navireo".
                podmiot = linia switch
                {
                    LiniaProgramu.GtNavireo when rodzaj == RodzajBazy.GT =>
                        await PodmiotGtAsync(polaczenie, baza, ProgramInsert.RewizorGT, ct).ConfigureAwait(false),
                    LiniaProgramu.GtNavireo when rodzaj == RodzajBazy.Navireo =>
                        await PodmiotGtAsync(polaczenie, baza, ProgramInsert.Navireo, ct).ConfigureAwait(false),
                    LiniaProgramu.Nexo when rodzaj == RodzajBazy.Nexo =>
                        await PodmiotNexoAsync(polaczenie, baza, ct).ConfigureAwait(false),
                    _ when rodzaj is RodzajBazy.GT or RodzajBazy.Navireo =>
                        Pominiety(baza, program, "baza GT / Navireo"),
                    _ when rodzaj == RodzajBazy.Nexo =>
                        Pominiety(baza, program, "baza nexo"),
                    _ => null,
                };
            }
            catch (Exception e) when (e is SqlException or InvalidOperationException)
            {
                // Pojedyncza, uszkodzona bieżąca baza firmowa nie unieważnia całego przeglądu.
                Log.Ostrzezenie("Nie udało się odczytać bazy " + baza + ".", e);
                // A failed database is left out of both lists but still counts in bazy.Count.
                continue;
            }
            // Null comes only from the Inna arm, so unrecognized databases appear in neither list.
            if (podmiot is null)
            {
                continue;
            }
            (podmiot.Zgodny ? zgodne : pominiete).Add(podmiot);
        }

        // Compatible firms are sorted by company name and skipped ones by database name, because
        // skipped entries have no Nazwa. The third value is the number of candidate databases,
        // including unrecognized and failed ones.
        return new WynikPrzegladu(
            zgodne.OrderBy(p => p.Nazwa, StringComparer.CurrentCultureIgnoreCase).ToList(),
            pominiete.OrderBy(p => p.Baza, StringComparer.CurrentCultureIgnoreCase).ToList(),
            bazy.Count);
    }

    /// <summary>
    /// Lista kont logowania (operatorów/użytkowników) w bieżącej firmie.
    /// GT / Navireo: tabela pd_Uzytkownik (logowanie: Identyfikator).
    /// Nexo: tabela Uzytkownicy (logowanie: Login).
    /// </summary>
    public static async Task<IReadOnlyList<Operator>> OperatorzyAsync(
        Podmiot podmiot, DaneSerwera serwer, bool weryfikujCertyfikat, CancellationToken ct = default)
    {
        // The connection opens directly on the firm's database, so the queries below use one- and
        // two-part names without Nawias.
        await using var polaczenie = await SqlSerwery.OtworzAsync(
            serwer, podmiot.Baza, weryfikujCertyfikat, ct).ConfigureAwait(false);

        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandTimeout = 30;
        // The GT query keeps only uz_Status = 1 and joins first and last name through ISNULL, so a
        // missing part does not null the whole name. Example: a NULL first name with a present
        // last name gives " " plus the last name, which LTRIM reduces to the last name alone.
        cmd.CommandText = podmiot.Program.SchematGT()
            ? "SELECT CAST(uz_Id AS nvarchar(40)), RTRIM(uz_Identyfikator),\r\n" +
              "                       LTRIM(RTRIM(ISNULL(uz_Imie, N'') + N' ' + ISNULL(uz_Nazwisko, N'')))\r\n" +
              "                FROM   dbo.pd_Uzytkownik\r\n" +
              "                WHERE  uz_Status = 1\r\n" +
              "                ORDER BY uz_Identyfikator"
            : "SELECT CAST(Id AS nvarchar(40)), Login, Nazwa\r\n" +
              "                FROM   ModelDanychContainer.Uzytkownicy\r\n" +
              "                WHERE  Ukryty = 0 AND IsInRecycleBin = 0 AND Login IS NOT NULL AND Login <> N''\r\n" +
              "                ORDER BY Login";

        var wynik = new List<Operator>();
        await using var czytnik = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await czytnik.ReadAsync(ct).ConfigureAwait(false))
        {
            // The GT query does not filter blank identifiers, so NULL or whitespace-only logins
            // are dropped here for both schemas.
            var login = czytnik.IsDBNull(1) ? "" : czytnik.GetString(1).Trim();
            if (login.Length == 0)
            {
                continue;
            }
            wynik.Add(new Operator(
                czytnik.GetString(0), login,
                czytnik.IsDBNull(2) ? "" : czytnik.GetString(2).Trim()));
        }
        // The list keeps the ORDER BY of the query, by login.
        return wynik;
    }

    /// <summary>Bazy użytkownika w serwerze - zwykłe bazy online (z pominięciem master,
    /// tempdb, model, msdb oraz baz offline lub niedostępnych dla bieżącego użytkownika SQL),
    /// w kolejności nazw.</summary>
    private static async Task<List<string>> BazyUzytkownikaAsync(SqlConnection polaczenie, CancellationToken ct)
    {
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandTimeout = 30;
        // database_id > 4 excludes the four system databases. state = 0 keeps online databases and
        // user_access = 0 keeps multi-user ones. HAS_DBACCESS drops databases the current login
        // cannot open.
        cmd.CommandText =
            "SELECT name FROM sys.databases\r\n" +
            "                            WHERE database_id > 4 AND state = 0 AND user_access = 0\r\n" +
            "                              AND HAS_DBACCESS(name) = 1\r\n" +
            "                            ORDER BY name";
        var bazy = new List<string>();
        await using var czytnik = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await czytnik.ReadAsync(ct).ConfigureAwait(false))
        {
            // Names arrive already sorted by name from the ORDER BY.
            bazy.Add(czytnik.GetString(0));
        }
        return bazy;
    }

    /// <summary>Rodzaj bazy według właściwości rozszerzonych oraz układu
    /// tabel: <c>inspdmQuattro = true</c> - Navireo, <c>inspdm = true</c> - GT, schemat
    /// ModelDanychContainer z tabelami Firmy, Uzytkownicy i OkresyObrachunkowe - nexo.</summary>
    private static async Task<RodzajBazy> RodzajBazyAsync(
        SqlConnection polaczenie, string baza, CancellationToken ct)
    {
        // A name containing ] is escaped here, e.g. a]b becomes [a]]b].
        var b = Nawias(baza);
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandTimeout = 15;
        // The three scalar subqueries always produce exactly one row, so the single ReadAsync
        // below always succeeds. A missing extended property yields NULL, and the third column
        // counts how many of the three required nexo tables exist.
        cmd.CommandText =
            $"\r\n" +
            $"SELECT\r\n" +
            $"  (SELECT TOP (1) LOWER(LTRIM(RTRIM(CAST(value AS nvarchar(50))))) FROM {b}.sys.extended_properties\r\n" +
            $"     WHERE class = 0 AND major_id = 0 AND minor_id = 0 AND name = N'inspdm'),\r\n" +
            $"  (SELECT TOP (1) LOWER(LTRIM(RTRIM(CAST(value AS nvarchar(50))))) FROM {b}.sys.extended_properties\r\n" +
            $"     WHERE class = 0 AND major_id = 0 AND minor_id = 0 AND name = N'inspdmQuattro'),\r\n" +
            $"  (SELECT COUNT(*) FROM {b}.sys.tables t JOIN {b}.sys.schemas s ON s.schema_id = t.schema_id\r\n" +
            $"     WHERE s.name = N'ModelDanychContainer' AND t.name IN (N'Firmy', N'Uzytkownicy', N'OkresyObrachunkowe'))";
        await using var czytnik = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        await czytnik.ReadAsync(ct).ConfigureAwait(false);
        var inspdm = czytnik.IsDBNull(0) ? null : czytnik.GetString(0);
        var quattro = czytnik.IsDBNull(1) ? null : czytnik.GetString(1);
        var nexo = czytnik.GetInt32(2);
        // Property values are lowercased and trimmed in SQL, so "True " matches. Navireo is tested
        // first, so a database carrying both properties as true is classed as Navireo.
        if (quattro == "true")
        {
            return RodzajBazy.Navireo;
        }
        if (inspdm == "true")
        {
            return RodzajBazy.GT;
        }
        // All three tables must be present. A count of 2 falls through to Inna.
        if (nexo == 3)
        {
            return RodzajBazy.Nexo;
        }
        return RodzajBazy.Inna;
    }

    /// <summary>Bieżąca firma w bazie GT / Navireo: typ księgowości i dane firmy z tabeli
    /// pd__Podmiot i adr__Ewid (adres firmy o typie 8).</summary>
    private static async Task<Podmiot> PodmiotGtAsync(
        SqlConnection polaczenie, string baza, ProgramInsert program, CancellationToken ct)
    {
        var b = Nawias(baza);
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandTimeout = 15;
        // TOP (1) by pd_Id takes the lowest-id company row. The LEFT JOIN keeps that row even
        // without a type-8 address, leaving name and NIP NULL, which become empty strings below.
        cmd.CommandText =
            $"\r\n" +
            $"SELECT TOP (1) p.pd_TypKsiegowosci, a.adr_Nazwa, a.adr_NIP\r\n" +
            $"FROM   {b}.dbo.pd__Podmiot AS p\r\n" +
            $"       LEFT JOIN {b}.dbo.adr__Ewid AS a ON a.adr_IdObiektu = p.pd_Id AND a.adr_TypAdresu = 8\r\n" +
            $"ORDER BY p.pd_Id";
        await using var czytnik = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A database with no company row is still listed, but as skipped.
        if (!await czytnik.ReadAsync(ct).ConfigureAwait(false))
        {
            return Pominiety(baza, program, "pusta tabela podmiotu");
        }
        // Convert.ToInt32 accepts whatever integer type the column holds. NULL maps to 0, which
        // TypKsiegowosciGt reports as undetermined.
        var typ = czytnik.IsDBNull(0) ? 0 : Convert.ToInt32(czytnik.GetValue(0));
        var nazwa = czytnik.IsDBNull(1) ? "" : czytnik.GetString(1).Trim();
        var nip = czytnik.IsDBNull(2) ? "" : czytnik.GetString(2).Trim();
        // Example: a GT firm with typ 1 is not compatible, and its note reads "KPiR - bez ksiąg
        // handlowych". A Navireo firm with typ 0 or NULL counts as compatible, while a GT firm
        // with 0 does not.
        var ksiegiHandlowe = typ == GtTypKsiegowosciKsiegaHandlowa ||
                             (program == ProgramInsert.Navireo && typ == 0);
        return new Podmiot
        {
            Baza = baza,
            Program = program,
            Nazwa = nazwa,
            Nip = nip,
            Ksiegowosc = TypKsiegowosciGt(typ),
            Zgodny = ksiegiHandlowe,
            Uwaga = ksiegiHandlowe ? "" : TypKsiegowosciGt(typ) + " - bez ksiąg handlowych",
        };
    }

    /// <summary>Podmiot w bazie nexo (struktura ModelDanychContainer): nazwa i NIP firmy
    /// (rekord <c>__MdmDiscriminator__ = MojaFirma</c>) oraz forma księgowości. Typ
    /// kwalifikujący do przejścia to księgi rachunkowe.</summary>
    private static async Task<Podmiot> PodmiotNexoAsync(
        SqlConnection polaczenie, string baza, CancellationToken ct)
    {
        var b = Nawias(baza);
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandTimeout = 15;
        // The batch returns two result sets. The first holds the MojaFirma row, which may be
        // absent. The second is an aggregate without GROUP BY, so it always has one row even when
        // no period uses form @kr. Its third column is the form of the newest period of any form,
        // because that subquery ignores the outer WHERE.
        cmd.CommandText =
            $"\r\n" +
            $"SELECT TOP (1) f.Nazwa, p.NIP\r\n" +
            $"FROM   {b}.ModelDanychContainer.Firmy AS f\r\n" +
            $"       LEFT JOIN {b}.ModelDanychContainer.Podmioty AS p ON p.Id = f.Firma_Podmiot_Id\r\n" +
            $"WHERE  f.__MdmDiscriminator__ = N'MojaFirma';\r\n" +
            $"\r\n" +
            $"SELECT COUNT(*),\r\n" +
            $"       MAX(CASE WHEN FormaKsiegowosci = @kr THEN Nazwa END),\r\n" +
            $"       (SELECT TOP (1) FormaKsiegowosci FROM {b}.ModelDanychContainer.OkresyObrachunkowe\r\n" +
            $"          ORDER BY Okres_DataPoczatkowa DESC)\r\n" +
            $"FROM   {b}.ModelDanychContainer.OkresyObrachunkowe\r\n" +
            $"WHERE  FormaKsiegowosci = @kr;";
        // The one parameter feeds both uses of @kr.
        cmd.Parameters.AddWithValue("@kr", FormaKsiegowosciKR);
        await using var czytnik = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var nazwa = "";
        var nip = "";
        if (await czytnik.ReadAsync(ct).ConfigureAwait(false))
        {
            nazwa = czytnik.IsDBNull(0) ? "" : czytnik.GetString(0).Trim();
            nip = czytnik.IsDBNull(1) ? "" : czytnik.GetString(1).Trim();
        }
        // NextResultAsync must run before the second set can be read. If the first set had no row,
        // name and NIP stay empty.
        await czytnik.NextResultAsync(ct).ConfigureAwait(false);
        await czytnik.ReadAsync(ct).ConfigureAwait(false);
        var liczbaKR = czytnik.GetInt32(0);
        var nazwaKR = czytnik.IsDBNull(1) ? "" : czytnik.GetString(1);
        int? ostatniaForma = czytnik.IsDBNull(2) ? null : Convert.ToInt32(czytnik.GetValue(2));
        // One period in book-keeping form is enough, even when the newest period uses another
        // form. Example: periods in forms 2 and 4 with the newest in 2 are compatible. With no
        // form-4 period and the newest in 128, the note becomes "brak okresu z księgami
        // rachunkowymi (tylko VAT)".
        var zgodny = liczbaKR > 0;
        return new Podmiot
        {
            Baza = baza,
            Program = ProgramInsert.RewizorNexo,
            Nazwa = nazwa,
            Nip = nip,
            Ksiegowosc = zgodny ? "księgi rachunkowe, np. " + nazwaKR : FormaKsiegowosciNexo(ostatniaForma),
            Zgodny = zgodny,
            Uwaga = zgodny ? "" : "brak okresu z księgami rachunkowymi (" + FormaKsiegowosciNexo(ostatniaForma) + ")",
        };
    }

    /// <summary>
    /// Nazwa and Nip are left unset. Zgodny false sends the entry to the skipped list.
    /// </summary>
    private static Podmiot Pominiety(string baza, ProgramInsert program, string powod) => new()
    {
        Baza = baza,
        Program = program,
        Zgodny = false,
        Uwaga = powod,
    };

    /// <summary>
    /// Any code outside 1-4, including 0 from a NULL column, maps to "księgowość nieokreślona".
    /// </summary>
    private static string TypKsiegowosciGt(int typ) => typ switch
    {
        1 => "KPiR",
        2 => "ryczałt",
        GtTypKsiegowosciKsiegaHandlowa => "księga handlowa",
        4 => "UEPiK",
        _ => "księgowość nieokreślona",
    };

    /// <summary>Nazwa formy księgowości nexo (enumeracja
    /// BLL.Ksiegowosc.Okresy.FormaKsiegowosci).</summary>
    private static string FormaKsiegowosciNexo(int? forma) => forma switch
    {
        null => "brak okresów obrachunkowych",
        1 => "ewidencja przychodów",
        2 => "KPiR",
        FormaKsiegowosciKR => "księgi rachunkowe",
        8 => "ZPiK",
        128 => "tylko VAT",
        _ => "forma " + forma,
    };

    /// <summary>Identyfikator T-SQL: nawias kwadratowy wokół nazwy (nazwa ze znakiem <c>]</c>
    /// dostaje podwojony znak).</summary>
    private static string Nawias(string nazwa) => "[" + nazwa.Replace("]", "]]") + "]";

    /// <summary>
    /// Inna covers databases that carry neither GT marker and lack the full nexo table set.
    /// PodmiotyAsync leaves such databases out of both lists.
    /// </summary>
    private enum RodzajBazy
    {
        Inna,
        GT,
        Navireo,
        Nexo,
    }
}
