/*
 * Writes and deletes account placement definitions (rows of sf_Definicja) for one report in the
 * SQL database, handing demo sessions to DaneDemo and sessions flagged by
 * RepozytoriumSprawozdania.Nexo to ZapisNexo. Both public operations follow the same order: open a
 * connection, insert an ins_blokada row for the report, start a ReadCommitted transaction, run
 * every check and write inside it, commit or roll back, and finally delete the lock row. Adding
 * checks positions against sf_Pole and accounts against the year's chart, and sets duplicates
 * aside. It then reserves a block of consecutive ids through spIdentyfikator and inserts the rows.
 * Deleting matches each row by its id plus all of its placement data, so a row changed in the
 * meantime is reported as not found.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Demo;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
///     Zapis zakresu umiejscowienia do bazy → <c>sf_Definicja</c>. Każda pozycja sprawozdania (<c>sfp_Id</c>)
///     dostaje listę kont (<c>sfd_Konto</c>) z funkcją (<c>sfd_Funkcja</c>); <c>sfd_Kolumna</c> zawsze 1.<br/>
///     Każdy zapis zachodzi w bazie pod blokadą rekordu (<c>ins_blokada</c>) i w transakcji.
///     Tabele: sf_Definicja, sf_Pole (sfp_Definiowalne), ins_blokada; identyfikatory z spIdentyfikator.
/// </summary>
public static class ZapisUmiejscowienia
{
    /// <summary>Typ blokady definicji sprawozdania w <c>ins_blokada</c>.</summary>
    public const int TypBlokadyDefinicjiSprawozdania = 407;

    /// <summary>
    ///     Dodaje definicje do sprawozdania. Pozycje muszą należeć do sprawozdania i być definiowalne, a konta
    ///     muszą istnieć w planie kont roku. Definicje już istniejące (pozycja, funkcja, konto, korygująco)
    ///     są pomijane i zwracane jako duplikaty.
    ///     Współbieżne sesje na tym samym sprawozdaniu serializuje blokada (TypBlokadyDefinicjiSprawozdania);
    ///     identyfikatory z <c>spIdentyfikator</c> w tej samej transakcji.
    /// </summary>
    /// <exception cref="DefinicjaZablokowanaException">Czyjaś sesja edytuje definicje tego sprawozdania.</exception>
    public static async Task<WynikDodania> DodajAsync(
        Sesja sesja, KontekstSprawozdania k, IReadOnlyList<NowaDefinicja> nowe, CancellationToken ct = default)
    {
        // Demo sessions go to DaneDemo before the license check and before any connection is
        // opened, so nothing below runs for them.
        if (sesja.Demo)
        {
            return await DaneDemo.DodajAsync(sesja, k, nowe);
        }

        // Kontrakt licencji: brak „dołączania kont" ⇒ objaśnienie zamiast zapisu.
        Licencja.WymagajPodlaczaniaKont();

        // Sessions for which RepozytoriumSprawozdania.Nexo returns true are passed to ZapisNexo
        // after the license check, and the SQL path below is skipped.
        if (RepozytoriumSprawozdania.Nexo(sesja))
        {
            return await ZapisNexo.DodajAsync(sesja, k, nowe, ct);
        }

        // Function names are checked before the connection and the lock exist, so an unknown
        // function fails at once with ArgumentException and leaves no lock row behind.
        foreach (var n in nowe)
        {
            if (!Funkcje.PoprawnaGT(n.Funkcja))
            {
                throw new ArgumentException($"Nieznana funkcja „{n.Funkcja}”.");
            }
        }

        await using var polaczenie = await RepozytoriumSprawozdania.Otworz(sesja, ct);
        // The lock is taken outside the try block on purpose. If ZalozBlokadeAsync throws because
        // another session holds the lock, the finally below is not reached, and that session's
        // lock row is not deleted.
        await ZalozBlokadeAsync(polaczenie, k.IdSprawozdania, sesja, ct);
        try
        {
            // The transaction starts only after the lock is held, so all checks and inserts below
            // run while other sessions using this lock type cannot take the lock for this report.
            await using SqlTransaction tx = (SqlTransaction)await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // Weryfikacja w tej samej transakcji co insert (TOCTOU): pozycja należy do właściwego
                // sprawozdania i jest definiowalna — koniec sukcesem, albo żaden wiersz.
                var pola = await PolaSprawozdaniaAsync(polaczenie, tx, k.IdSprawozdania, ct);
                // A single position that is missing from the report or not definable aborts the
                // whole batch, and the catch rolls back before anything is written.
                foreach (var n in nowe)
                {
                    // TryGetValue returning false means the sfp_Id belongs to another report or
                    // does not exist; true with a false flag means sfp_Definiowalne is off.
                    if (!pola.TryGetValue(n.IdPola, out var definiowalne) || !definiowalne)
                    {
                        throw new InvalidOperationException(
                            $"Pozycja {n.IdPola} nie należy do sprawozdania „{k.NazwaSprawozdania}” albo nie da się jej definiować.");
                    }
                }

                // Weryfikacja kont w planie kont roku obrotowego.
                var istniejace = await RepozytoriumSprawozdania.KontaRokuAsync(polaczenie, tx, k.IdRoku,
                    nowe.Select(static n => n.Konto), ct);
                // Distinct lists each missing account once. With new accounts 201, 201 and 999 and
                // only 201 in the chart, the message names 999 alone.
                var brakujace = nowe.Select(static n => n.Konto).Distinct().Where(nr => !istniejace.Contains(nr)).ToList();
                if (brakujace.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Konta nie ma w planie kont roku {k.Rok}: {string.Join(", ", brakujace)}.");
                }

                // Duplikaty sprawdzane w tej samej transakcji — względem istniejących i w obrębie nowych.
                var definicje = await RepozytoriumSprawozdania.DefinicjeAsync(polaczenie, tx, k, null, ct);
                // Keys are position, function, account and correction flag. The set starts with
                // the stored definitions and grows with each accepted new item.
                var istniejaceDef = definicje.Select(static d => (d.IdPola, d.Funkcja, d.Konto, d.Korygujaco)).ToHashSet();
                var doZapisu = new List<NowaDefinicja>();
                var duplikaty = new List<NowaDefinicja>();
                foreach (var n in nowe)
                {
                    var klucz = (n.IdPola, n.Funkcja, n.Konto, n.Korygujaco);
                    // HashSet.Add returns false for a key already present. So an item counts as a
                    // duplicate whether it exists in the database or repeats an earlier item of
                    // the same batch; two identical new items give one insert and one duplicate.
                    if (istniejaceDef.Add(klucz))
                    {
                        doZapisu.Add(n);
                    }
                    else
                    {
                        duplikaty.Add(n);
                    }
                }

                var dodane = new List<(int Id, NowaDefinicja N)>();
                // When every item is a duplicate, no id is reserved and no insert runs, but the
                // transaction is still committed and the duplicates are returned.
                if (doZapisu.Count > 0)
                {
                    // One call reserves the whole block, and ids run on from pierwszeId: with
                    // pierwszeId 500 and three rows, the inserts use 500, 501 and 502.
                    var pierwszeId = await NadajIdAsync(polaczenie, tx, doZapisu.Count, ct);
                    for (var i = 0; i < doZapisu.Count; i++)
                    {
                        var n = doZapisu[i];
                        await using var cmd = polaczenie.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = """
                            INSERT INTO dbo.sf_Definicja
                                (sfd_Id, sfd_IdRokuObrotowego, sfd_Kolumna, sfd_Funkcja, sfd_Konto, sfd_Korygujaco, sfd_IdPola)
                            VALUES (@id, @rok, 1, @funkcja, @konto, @korygujaco, @pole)
                            """;
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = pierwszeId + i;
                        cmd.Parameters.Add("@rok", SqlDbType.Int).Value = k.IdRoku;
                        cmd.Parameters.Add("@funkcja", SqlDbType.VarChar, 50).Value = n.Funkcja;
                        cmd.Parameters.Add("@konto", SqlDbType.VarChar, 3500).Value = n.Konto;
                        cmd.Parameters.Add("@korygujaco", SqlDbType.Bit).Value = n.Korygujaco;
                        cmd.Parameters.Add("@pole", SqlDbType.Int).Value = n.IdPola;
                        // A row count other than 1 throws, and the catch below rolls back the rows
                        // already inserted in this batch.
                        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
                        {
                            throw new InvalidOperationException("Nie zapisano wiersza definicji - zmiany wycofane.");
                        }

                        dodane.Add((pierwszeId + i, n));
                    }

                    // The count over the reserved range runs in the same transaction. In the
                    // example, BETWEEN 500 AND 502 must return 3; any other count rolls everything
                    // back.
                    await using var kontrola = polaczenie.CreateCommand();
                    kontrola.Transaction = tx;
                    kontrola.CommandText = "SELECT COUNT(*) FROM dbo.sf_Definicja WHERE sfd_Id BETWEEN @od AND @do";
                    kontrola.Parameters.AddWithValue("@od", pierwszeId);
                    kontrola.Parameters.AddWithValue("@do", pierwszeId + doZapisu.Count - 1);
                    // COUNT(*) yields an int in SQL Server, so the unboxing cast matches the
                    // scalar's type.
                    var zapisanych = (int)(await kontrola.ExecuteScalarAsync(ct))!;
                    if (zapisanych != doZapisu.Count)
                    {
                        throw new InvalidOperationException(
                            $"Kontrola po zapisie: {zapisanych} zamiast {doZapisu.Count} wierszy - zmiany wycofane.");
                    }
                }

                // Logging and the result come only after a successful commit, so the log never
                // reports rows that were rolled back.
                await tx.CommitAsync(ct);
                Log.Info(
                    $"Umiejscowienie: dodano {dodane.Count}, pominięto duplikatów {duplikaty.Count} " +
                    $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}, {Kto(sesja)}).");
                return new WynikDodania(dodane, duplikaty);
            }
            catch
            {
                // WycofajAsync swallows rollback errors, so the rethrow here carries the original
                // exception.
                await WycofajAsync(tx);
                throw;
            }
        }
        finally
        {
            // Runs after commit or rollback, whether the body returned or threw. It never throws
            // itself, so it cannot replace an exception from the body.
            await ZdejmijBlokadeAsync(polaczenie, k.IdSprawozdania);
        }
    }

    /// <summary>
    ///     Usuwa podane istniejące definicje (zaznaczone w podglądzie), identyfikowane wierszem: id + dane
    ///     umiejscowienia. Wiersz zmieniony lub usunięty w międzyczasie jest pomijany i zwracany jako nieznaleziony.
    /// </summary>
    public static async Task<WynikUsuniecia> UsunAsync(
        Sesja sesja, KontekstSprawozdania k, IReadOnlyList<DefinicjaKonta> doUsuniecia, CancellationToken ct = default)
    {
        if (sesja.Demo)
        {
            return await DaneDemo.UsunAsync(sesja, k, doUsuniecia);
        }

        Licencja.WymagajPodlaczaniaKont(); // patrz DodajAsync

        if (RepozytoriumSprawozdania.Nexo(sesja))
        {
            return await ZapisNexo.UsunAsync(sesja, k, doUsuniecia, ct);
        }

        await using var polaczenie = await RepozytoriumSprawozdania.Otworz(sesja, ct);
        // As in DodajAsync, the lock is taken before the try block, so failing to get it never
        // deletes another session's lock.
        await ZalozBlokadeAsync(polaczenie, k.IdSprawozdania, sesja, ct);
        try
        {
            await using SqlTransaction tx = (SqlTransaction)await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var usuniete = new List<DefinicjaKonta>();
                var nieznalezione = new List<int>();
                // Each item is deleted by its own statement inside the one transaction, and the
                // affected row count decides whether it is listed as deleted or not found.
                foreach (var d in doUsuniecia)
                {
                    await using var cmd = polaczenie.CreateCommand();
                    cmd.Transaction = tx;
                    // The join with sf_Pole and the sfp_IdSprawozdania condition limit deletion to
                    // rows of this report. Every other column must also equal what the caller
                    // holds, so a row edited since it was read no longer matches. Stored accounts
                    // are compared after trimming surrounding spaces.
                    cmd.CommandText = """
                        DELETE d FROM dbo.sf_Definicja d
                        JOIN dbo.sf_Pole p ON p.sfp_Id = d.sfd_IdPola
                        WHERE d.sfd_Id = @id AND d.sfd_IdPola = @pole AND d.sfd_Funkcja = @funkcja
                          AND LTRIM(RTRIM(d.sfd_Konto)) = @konto AND d.sfd_Korygujaco = @korygujaco
                          AND d.sfd_IdRokuObrotowego = @rok AND p.sfp_IdSprawozdania = @spr
                        """;
                    cmd.Parameters.AddWithValue("@id", d.Id);
                    cmd.Parameters.AddWithValue("@pole", d.IdPola);
                    cmd.Parameters.Add("@funkcja", SqlDbType.VarChar, 50).Value = d.Funkcja;
                    cmd.Parameters.Add("@konto", SqlDbType.VarChar, 3500).Value = d.Konto;
                    cmd.Parameters.AddWithValue("@korygujaco", d.Korygujaco);
                    cmd.Parameters.AddWithValue("@rok", k.IdRoku);
                    cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                    var zmiany = await cmd.ExecuteNonQueryAsync(ct);
                    if (zmiany == 1)
                    {
                        usuniete.Add(d);
                    }
                    else if (zmiany == 0)
                    {
                        nieznalezione.Add(d.Id);
                    }
                    else
                    {
                        // More than one affected row aborts the batch, and the catch rolls back
                        // every delete made so far.
                        throw new InvalidOperationException("Usunięto więcej niż jeden wiersz - zmiany wycofane.");
                    }
                }

                // Not-found rows abort nothing; they are returned as ids alongside the committed
                // deletions.
                await tx.CommitAsync(ct);
                Log.Info($"Umiejscowienie: usunięto {usuniete.Count}, nieznalezionych {nieznalezione.Count} " +
                         $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}, {Kto(sesja)}).");
                return new WynikUsuniecia(usuniete, nieznalezione);
            }
            catch
            {
                await WycofajAsync(tx);
                throw;
            }
        }
        finally
        {
            await ZdejmijBlokadeAsync(polaczenie, k.IdSprawozdania);
        }
    }

    /// <summary>
    /// Builds the identity text appended to log lines: the application operator's login plus the
    /// Windows domain, user and machine name of the running process.
    /// </summary>
    internal static string Kto(Sesja sesja)
    {
        return $"operator {sesja.Operator.Login}, konto Windows {Environment.UserDomainName}\\{Environment.UserName}, komputer {Environment.MachineName}";
    }

    /// <summary>
    ///     Blokada definicji sprawozdania w <c>ins_blokada</c>. Gdy blokada już istnieje — wyjątek z danymi
    ///     stanowiska i użytkownika, który ją trzyma.
    /// </summary>
    private static async Task ZalozBlokadeAsync(
        SqlConnection polaczenie, int idSprawozdania, Sesja sesja, CancellationToken ct)
    {
        // Any SqlException from the insert, whatever its cause, is treated as the lock being held
        // by someone else.
        try
        {
            await using var cmd = polaczenie.CreateCommand();
            cmd.CommandText = """
                INSERT INTO dbo.ins_blokada (obid, obextra, obtype, workstation, username)
                VALUES (@obid, 0, @typ, @stanowisko, @uzytkownik)
                """;
            cmd.Parameters.AddWithValue("@obid", idSprawozdania);
            cmd.Parameters.AddWithValue("@typ", TypBlokadyDefinicjiSprawozdania);
            // Values are cut to 50 and 51 characters to fit the parameter sizes; a 60-character
            // machine name keeps its first 50.
            cmd.Parameters.Add("@stanowisko", SqlDbType.VarChar, 50).Value = Utnij(Environment.MachineName, 50);
            cmd.Parameters.Add("@uzytkownik", SqlDbType.VarChar, 51).Value = Utnij($"{sesja.Operator.Login} (Rewizor Serwis)", 51);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException e)
        {
            Log.Ostrzezenie($"Definicja sprawozdania {idSprawozdania} zablokowana: {e.Message}");
            await using var cmd = polaczenie.CreateCommand();
            // Reads the holder of the existing lock for the exception, and ISNULL turns a missing
            // workstation or user into "?".
            cmd.CommandText =
                """
                SELECT TOP (1) ISNULL(workstation, '?'), ISNULL(username, '?'), locktime
                FROM dbo.ins_blokada WHERE obid = @obid AND obextra = 0 AND obtype = @typ
                """;
            cmd.Parameters.AddWithValue("@obid", idSprawozdania);
            cmd.Parameters.AddWithValue("@typ", TypBlokadyDefinicjiSprawozdania);
            SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            await using (r)
            {
                if (await r.ReadAsync(ct))
                {
                    throw new DefinicjaZablokowanaException(r.GetString(0), r.GetString(1),
                        r.IsDBNull(2) ? null : r.GetDateTime(2));
                }

                // If the lock row vanished between the failed insert and this read, the exception
                // carries placeholders and no time.
                throw new DefinicjaZablokowanaException("?", "?", null);
            }
        }
    }

    private static async Task ZdejmijBlokadeAsync(SqlConnection polaczenie, int idSprawozdania)
    {
        try
        {
            await using var cmd = polaczenie.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ins_blokada WHERE obid = @obid AND obextra = 0 AND obtype = @typ";
            cmd.Parameters.AddWithValue("@obid", idSprawozdania);
            cmd.Parameters.AddWithValue("@typ", TypBlokadyDefinicjiSprawozdania);
            // No cancellation token is passed, so a cancelled operation still tries to remove its
            // lock.
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so they never surface from the finally blocks that
            // call this method.
            Log.Blad($"Nie udało się zdjąć blokady definicji sprawozdania {idSprawozdania}.", e);
        }
    }

    /// <summary>
    ///     Pierwszy z <paramref name="liczba" /> kolejnych identyfikatorów z procedury <c>spIdentyfikator</c>.
    /// </summary>
    private static async Task<int> NadajIdAsync(SqlConnection polaczenie, SqlTransaction tx, int liczba, CancellationToken ct)
    {
        // Enlisted in the caller's transaction, since SqlClient rejects a command on a connection
        // with a pending local transaction unless the command is given that transaction.
        await using var cmd = polaczenie.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "dbo.spIdentyfikator";
        cmd.Parameters.Add("@nazwa", SqlDbType.VarChar, 50).Value = "sf_Definicja";
        cmd.Parameters.Add("@liczba", SqlDbType.Int).Value = liczba;
        var wynik = cmd.Parameters.Add("@wynik", SqlDbType.Int);
        wynik.Direction = ParameterDirection.Output;
        await cmd.ExecuteNonQueryAsync(ct);
        // An output value that is not an int, such as DBNull, throws instead of returning an id.
        return wynik.Value is int id ? id : throw new InvalidOperationException("spIdentyfikator nie zwrócił identyfikatora.");
    }

    /// <summary>
    ///     <c>sfp_Id</c> pozycji należących do sprawozdania + flaga definiowalności (<c>sfp_Definiowalne</c>).
    /// </summary>
    private static async Task<Dictionary<int, bool>> PolaSprawozdaniaAsync(
        SqlConnection polaczenie, SqlTransaction tx, int idSprawozdania, CancellationToken ct)
    {
        await using var cmd = polaczenie.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT sfp_Id, sfp_Definiowalne FROM dbo.sf_Pole WHERE sfp_IdSprawozdania = @spr";
        cmd.Parameters.AddWithValue("@spr", idSprawozdania);
        // Maps each sfp_Id of the report to its definable flag, so positions of other reports are
        // absent from the map.
        var wynik = new Dictionary<int, bool>();
        SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        await using (r)
        {
            while (await r.ReadAsync(ct))
            {
                wynik[r.GetInt32(0)] = r.GetBoolean(1);
            }

            return wynik;
        }
    }

    /// <summary>
    ///     Wycofanie tolerowane: transakcja mogła zostać już wycofana po stronie serwera — pierwotny wyjątek
    ///     musi iść w górę, nie SqlException/InvalidOperationException z wycofania.
    /// </summary>
    private static async Task WycofajAsync(SqlTransaction tx)
    {
        try
        {
            // No cancellation token is passed, so a cancelled operation still attempts the
            // rollback.
            await tx.RollbackAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or SqlException)
        {
            // już wycofana
        }
    }

    private static string Utnij(string tekst, int dlugosc)
    {
        // Returns the text unchanged when it fits, otherwise its first dlugosc characters.
        return tekst.Length <= dlugosc ? tekst : tekst[..dlugosc];
    }
}
