/*
 * Adds and removes rows in the report-field components table of an accounting database. Each
 * public call normalises function codes and rejects unknown ones before touching the database,
 * then works on its own connection inside one ReadCommitted transaction. Inside it, the call first
 * checks for a live application lock on the report, then stamps the report header with time and
 * operator before changing anything. Any exception rolls the transaction back through WycofajAsync
 * and is rethrown, so a batch is written whole or not at all. Every command is created by
 * Polecenie with the same transaction attached.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Zapis umiejscowienia w nexo - wyłącznie tabelą składników pól sprawozdania.
/// Blokada programu (<c>mox.application_lock</c>) na zasobie
/// <c>InsERT.Moria.SprawozdaniaFinansowe.Nowe.SprawozdanieFinansoweBO &lt;id&gt;</c> wstrzymuje zapis;
/// każda zmiana oznacza w nagłówku sprawozdania czas i operatora.
/// </summary>
internal static class ZapisNexo {
    /// <summary>
    /// Builds the text compared with mox.application_lock.resource_id: for report 57 it is the
    /// fixed prefix, a space and "57". It is sent as NVarChar(384) in SprawdzBlokadeAsync.
    /// </summary>
    private static string Zasob(int idSprawozdania) => $"InsERT.Moria.SprawozdaniaFinansowe.Nowe.SprawozdanieFinansoweBO {idSprawozdania}";

    /// <summary>
    /// Doda listę pozycji do kart składników. Atomowo: jedna blokada, jedna transakcja,
    /// oznaczenie zmiany na początku i jej wycofanie przy każdym niepowodzeniu.
    /// </summary>
    public static async Task<WynikDodania> DodajAsync(Sesja sesja, KontekstSprawozdania k, IReadOnlyList<NowaDefinicja> nowe, CancellationToken ct) {
        // Codes are canonicalised first so that the validation below, the duplicate tuples and the
        // Funkcje lookup at insert time all see the same key for equivalent codes.
        nowe = nowe.Select(n => n with { Funkcja = RepozytoriumNexo.Kanoniczny(n.Funkcja) }).ToList();
        foreach (var n in nowe) {
            if (!RepozytoriumNexo.Funkcje.ContainsKey(n.Funkcja))
                throw new ArgumentException($"Funkcji „{Funkcje.Nazwa(n.Funkcja)}” nie da się zapisać w Rewizorze nexo.");
            // A Bkzwf function is refused for a balance-sheet context here, and again further down
            // unless its account has Typ 3.
            if (Funkcje.Bkzwf(n.Funkcja) && k.Bilans)
                throw new ArgumentException($"Funkcja „{Funkcje.Nazwa(n.Funkcja)}” jest tylko dla rachunku zysków i strat, nie dla bilansu.");
        }

        // All validation that needs no database has already run, so bad input fails before a
        // connection is opened.
        await using var polaczenie = await RepozytoriumSprawozdania.Otworz(sesja, ct);
        await using var tx = (SqlTransaction)await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try {
            // The lock check runs inside the transaction before any read or write, so a report
            // locked by a live session is never modified.
            await SprawdzBlokadeAsync(polaczenie, tx, k.IdSprawozdania, ct);

            // Weryfikacja pozycji: należą do tego sprawozdania i da się je definiować.
            var poprawne = new Dictionary<int, bool>();
            // Loads every field of the report's definition with its may-define flag. A field from
            // another definition is simply absent from the dictionary.
            await using (var c = Polecenie(polaczenie, tx, """
                SELECT p.Id, p.MozliweDefiniowanieSkladnikow FROM ModelDanychContainer.DefinicjePolSprawozdanFinansowych2 p
                WHERE p.DefinicjaSprawozdania_Id = (SELECT DefinicjaId FROM ModelDanychContainer.SprawozdaniaFinansowe2 WHERE Id = @spr)
                """)) {
                c.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                await using var r = await c.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) poprawne[r.GetInt32(0)] = r.GetBoolean(1);
            }
            // One bad field rejects the whole batch. Nothing has been written yet, so the rollback
            // only releases locks.
            foreach (var n in nowe)
                if (!poprawne.TryGetValue(n.IdPola, out var ok) || !ok)
                    throw new InvalidOperationException($"Pozycja {n.IdPola} nie należy do sprawozdania „{k.NazwaSprawozdania}” albo nie da się jej definiować.");

            // Konta: muszą istnieć w planie kont okresu i NIE dotyczyć kartotek - składniki
            // kartotekowe zakłada się w Rewizorze nexo.
            var konta = await RepozytoriumNexo.KontaOkresuAsync(polaczenie, tx, k.IdRoku, nowe.Select(n => n.Konto), ct);
            // Account checks use the period's chart, keyed by account number. A missing,
            // card-linked or, for Bkzwf, wrongly typed account aborts the batch.
            foreach (var n in nowe) {
                if (!konta.TryGetValue(n.Konto, out var konto))
                    throw new InvalidOperationException($"Konta {n.Konto} nie ma w planie kont okresu {k.Rok}.");
                if (konto.Kartotekowe)
                    throw new InvalidOperationException($"Konto {n.Konto} to konto z kartoteki - podłącz je w Rewizorze nexo.");
                if (Funkcje.Bkzwf(n.Funkcja) && konto.Typ != 3)
                    throw new InvalidOperationException($"Funkcja „{Funkcje.Nazwa(n.Funkcja)}” wymaga konta wynikowego - {n.Konto} nim nie jest.");
            }

            // Duplikaty: ścieżka dla tej samej pozycji już istnieje; powtórne wysłanie
            // nie może jej zduplikować.
            var istniejace = (await RepozytoriumNexo.DefinicjeAsync(polaczenie, tx, k, null, ct))
                .Select(d => (d.IdPola, d.Funkcja, d.Konto, d.Korygujaco)).ToHashSet();

            var doZapisu = new List<NowaDefinicja>();
            var duplikaty = new List<NowaDefinicja>();
            // HashSet.Add returns false for a tuple already present, which catches both existing
            // rows and repeats within this input. For example, two identical inputs with no stored
            // row send the first to doZapisu and the second to duplikaty.
            foreach (var n in nowe) (istniejace.Add((n.IdPola, n.Funkcja, n.Konto, n.Korygujaco)) ? doZapisu : duplikaty).Add(n);

            var dodane = new List<(int Id, NowaDefinicja N)>();
            // When everything is a duplicate, the header is not stamped and the transaction
            // commits with no changes.
            if (doZapisu.Count > 0) {
                // The stamp comes before the inserts. If the header row is missing it throws and
                // nothing is inserted.
                await OznaczZmianeAsync(polaczenie, tx, k.IdSprawozdania, sesja, ct);

                // MAX+1 pod blokadą modyfikacji.
                int kolejnosc;
                // UPDLOCK, HOLDLOCK keep the report's rows and range locked until commit, so
                // another transaction cannot read the same maximum meanwhile. ISNULL yields 0 for
                // a report with no components, so the first insert gets 1.
                await using (var c = Polecenie(polaczenie, tx,
                    "SELECT ISNULL(MAX(Kolejnosc), 0) FROM ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2 WITH (UPDLOCK, HOLDLOCK) WHERE SprawozdanieId = @spr")) {
                    c.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                    kolejnosc = Convert.ToInt32(await c.ExecuteScalarAsync(ct));
                }

                foreach (var n in doZapisu) {
                    await using var c = Polecenie(polaczenie, tx, """
                        INSERT ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2
                              (SprawozdanieId, DefinicjaId, Funkcja, DefinicjaKontaKsiegowegoId, Plus, Parametry, MaElementyKartotek, Kolejnosc, MaKolumny)
                        OUTPUT INSERTED.Id
                        VALUES (@spr, @pole, @funkcja, @konto, @plus, N'', 0, @kolejnosc, 0)
                        """);
                    c.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                    c.Parameters.AddWithValue("@pole", n.IdPola);
                    c.Parameters.AddWithValue("@funkcja", RepozytoriumNexo.Funkcje[n.Funkcja]);
                    c.Parameters.AddWithValue("@konto", konta[n.Konto].Id);
                    // Plus is stored as the negation of Korygujaco; a correcting entry is written
                    // with Plus = 0.
                    c.Parameters.AddWithValue("@plus", !n.Korygujaco);
                    // Pre-increment: with a current maximum of 4 and two rows to add, they get 5
                    // and 6.
                    c.Parameters.AddWithValue("@kolejnosc", ++kolejnosc);
                    // OUTPUT INSERTED.Id returns the new key. A null or non-int result becomes
                    // null through "as int?" and aborts the whole batch.
                    var id = await c.ExecuteScalarAsync(ct) as int?
                        ?? throw new InvalidOperationException("Nie zapisano składnika - zmiany wycofane.");
                    dodane.Add((id, n));
                }
            }
            // Commit happens only after every insert succeeded. The log line and the result
            // reflect committed data.
            await tx.CommitAsync(ct);
            Log.Info($"Umiejscowienie nexo: dodano {dodane.Count}, pominięto duplikatów {duplikaty.Count} " +
                $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}, {ZapisUmiejscowienia.Kto(sesja)}).");
            return new WynikDodania(dodane, duplikaty);
        } catch {
            await WycofajAsync(tx);
            throw;
        }
    }

    /// <summary>
    /// Usunie wiersze definicji zgodne z wysłanymi; wiersze z elementami kartotek albo
    /// kolumnami pozostają i trafiają do listy nieznalezionych.
    /// </summary>
    public static async Task<WynikUsuniecia> UsunAsync(Sesja sesja, KontekstSprawozdania k, IReadOnlyList<DefinicjaKonta> doUsuniecia, CancellationToken ct) {
        // Same canonicalisation as in DodajAsync, so the Funkcje lookup below finds the stored
        // code.
        doUsuniecia = doUsuniecia.Select(d => d with { Funkcja = RepozytoriumNexo.Kanoniczny(d.Funkcja) }).ToList();
        // Funkcji spoza listy programu nie usuwamy.
        foreach (var d in doUsuniecia)
            if (!RepozytoriumNexo.Funkcje.ContainsKey(d.Funkcja))
                throw new InvalidOperationException(
                    $"Podłączenia {d.Konto} z funkcją spoza listy programu nie usuwamy - zrób to w Rewizorze nexo.");

        await using var polaczenie = await RepozytoriumSprawozdania.Otworz(sesja, ct);
        await using var tx = (SqlTransaction)await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try {
            await SprawdzBlokadeAsync(polaczenie, tx, k.IdSprawozdania, ct);
            var usuniete = new List<DefinicjaKonta>();
            var nieznalezione = new List<int>();
            // The header is stamped lazily on the first loop pass, so an empty list leaves the
            // header untouched and commits nothing.
            var oznaczono = false;
            foreach (var d in doUsuniecia) {
                // This stays inside the loop so the stamp happens once and only when at least one
                // delete will be attempted.
                if (!oznaczono) { await OznaczZmianeAsync(polaczenie, tx, k.IdSprawozdania, sesja, ct); oznaczono = true; }
                // Weryfikacja wejściowych danych przed usunięciem = ścieżka konta nadal wskazuje
                // do tego samego wiersza i ten sam typ definicji. Uniknie usunięcia przez złe Id,
                // kiedy klient wysłał starą listę albo pozycja została usunięta przez program.
                await using var cmd = Polecenie(polaczenie, tx, """
                    DELETE sk FROM ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2 sk
                    JOIN ModelDanychContainer.DefinicjeKontKsiegowych d ON d.Id = sk.DefinicjaKontaKsiegowegoId
                    WHERE sk.Id = @id AND sk.SprawozdanieId = @spr AND sk.DefinicjaId = @pole AND sk.Funkcja = @funkcja
                      AND d.PelnyNumer = @konto AND sk.Plus = @plus AND sk.MaElementyKartotek = 0 AND sk.MaKolumny = 0
                      AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.ElementyKartotekSprawozdanFinansowych2 e WHERE e.SkladnikPolaId = sk.Id)
                      AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.SkladnikiPolSprawozdanFinansowych2WKolumnach c WHERE c.SkladnikPolaId = sk.Id)
                    """);
                // The DELETE matches the row only if every sent attribute still agrees, including
                // the account's full number. It also requires that the row has no card elements or
                // column rows, by both flag and existence. Any mismatch affects 0 rows instead of
                // failing.
                cmd.Parameters.AddWithValue("@id", d.Id);
                cmd.Parameters.AddWithValue("@spr", k.IdSprawozdania);
                cmd.Parameters.AddWithValue("@pole", d.IdPola);
                cmd.Parameters.AddWithValue("@funkcja", RepozytoriumNexo.Funkcje[d.Funkcja]);
                cmd.Parameters.AddWithValue("@konto", d.Konto);
                cmd.Parameters.AddWithValue("@plus", !d.Korygujaco);
                var n = await cmd.ExecuteNonQueryAsync(ct);
                // 0 rows puts the sent Id into nieznalezione and processing continues. 1 row
                // counts as removed, and more than 1 throws and rolls back every delete in the
                // batch.
                if (n == 1) usuniete.Add(d);
                else if (n == 0) nieznalezione.Add(d.Id);
                else throw new InvalidOperationException("Usunięto więcej niż jeden wiersz - zmiany wycofane.");
            }
            await tx.CommitAsync(ct);
            Log.Info($"Umiejscowienie nexo: usunięto {usuniete.Count}, nieznalezionych {nieznalezione.Count} " +
                $"(baza {sesja.Podmiot.Baza}, {k.NazwaSprawozdania} {k.Rok}, {ZapisUmiejscowienia.Kto(sesja)}).");
            return new WynikUsuniecia(usuniete, nieznalezione);
        } catch {
            await WycofajAsync(tx);
            throw;
        }
    }

    /// <summary>Czy dokument ma aktywną blokadę programu; jeśli tak - wyjątek z tym, kto ją wziął.</summary>
    private static async Task SprawdzBlokadeAsync(SqlConnection polaczenie, SqlTransaction tx, int idSprawozdania, CancellationToken ct) {
        // Joining the alive-session view means only locks held by live sessions block writing. The
        // user name is matched by comparing both ids as nvarchar text, with '?' when no
        // workstation or user is found.
        await using var cmd = Polecenie(polaczenie, tx, """
            SELECT TOP (1) ISNULL(a.application_workstation_name, N'?'),
                   ISNULL((SELECT TOP (1) u.Nazwa FROM ModelDanychContainer.Uzytkownicy u
                           WHERE CAST(u.Id AS nvarchar(40)) = CAST(a.application_user_id AS nvarchar(40))), N'?'),
                   s.start_time
            FROM   mox.application_lock l WITH (UPDLOCK, HOLDLOCK)
                   JOIN mox.vw_application_session_alive a ON a.application_session_id = l.application_session_id
                   JOIN mox.application_session s ON s.application_session_id = l.application_session_id
            WHERE  l.resource_id = @zasob
            """);
        // An explicit NVarChar size is used so the parameter type matches the lock table's text
        // column.
        cmd.Parameters.Add("@zasob", SqlDbType.NVarChar, 384).Value = Zasob(idSprawozdania);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct)) {
            // The session start time is converted to local time, or left null when the column is
            // NULL. The exception carries workstation, user and time for the caller.
            var blokada = new DefinicjaZablokowanaException(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetDateTime(2).ToLocalTime());
            Log.Ostrzezenie($"Sprawozdanie nexo {idSprawozdania} zablokowane: {blokada.Message}", null);
            throw blokada;
        }
    }

    private static async Task OznaczZmianeAsync(SqlConnection polaczenie, SqlTransaction tx, int idSprawozdania, Sesja sesja, CancellationToken ct) {
        // If the operator id does not parse as a GUID, the second UPDATE sets only the time.
        // @nazwa and @id are still added but that text does not use them.
        var maIdOperatora = Guid.TryParse(sesja.Operator.Id, out var guid);
        await using var cmd = Polecenie(polaczenie, tx, maIdOperatora ? """
            UPDATE ne SET Zmieniono = SYSDATETIMEOFFSET(), ZmienionoOperatorNazwa = @nazwa, ZmienionoOperatorId = @id
            FROM   ModelDanychContainer.NaglowkiEncji ne
                   JOIN ModelDanychContainer.SprawozdaniaFinansowe2 s ON s.Naglowek_Id = ne.Id
            WHERE  s.Id = @spr
            """ : """
            UPDATE ne SET Zmieniono = SYSDATETIMEOFFSET()
            FROM   ModelDanychContainer.NaglowkiEncji ne
                   JOIN ModelDanychContainer.SprawozdaniaFinansowe2 s ON s.Naglowek_Id = ne.Id
            WHERE  s.Id = @spr
            """);
        // A blank display name falls back to Login, and the result is cut to 32 characters to
        // match the parameter size.
        var nazwa = string.IsNullOrWhiteSpace(sesja.Operator.Nazwa) ? sesja.Operator.Login : sesja.Operator.Nazwa;
        cmd.Parameters.Add("@nazwa", SqlDbType.NVarChar, 32).Value = nazwa.Length > 32 ? nazwa[..32] : nazwa;
        cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = maIdOperatora ? guid : DBNull.Value;
        cmd.Parameters.AddWithValue("@spr", idSprawozdania);
        // Exactly one header row must be updated. Zero means the report or its header does not
        // exist, and the exception rolls back the caller's transaction.
        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
            throw new InvalidOperationException("Nie znaleziono nagłówka sprawozdania - zmiany wycofane.");
    }

    /// <summary>
    /// Every command goes through here so it joins the caller's transaction. SqlClient requires
    /// that while a transaction is open on the connection.
    /// </summary>
    private static SqlCommand Polecenie(SqlConnection polaczenie, SqlTransaction tx, string sql) {
        var c = polaczenie.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        return c;
    }

    private static async Task WycofajAsync(SqlTransaction tx) {
        // CancellationToken.None lets the rollback run even when the original token has already
        // been cancelled.
        try { await tx.RollbackAsync(CancellationToken.None); }
        catch (Exception e) when (e is InvalidOperationException or SqlException) { /* transakcja i tak już nieważna */ }
    }
}
