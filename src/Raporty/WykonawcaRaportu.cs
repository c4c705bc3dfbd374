/*
 * Runs a stored report query, or the query that fills a parameter's pick list, against the
 * session's database and returns the result. Both public methods follow the same path. They check
 * the SQL with StrazRaportu and refuse it if any findings come back. They return demo data for
 * demo sessions. Otherwise they open a connection, start a ReadCommitted transaction, bind the
 * caller's values as "@name" parameters, read the rows and roll the transaction back in finally.
 * WykonajAsync uses UtworzTabele to turn the reader's schema into a DataTable with a leading
 * selection column.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Demo;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Raporty
{
    /// <summary>Wykonuje gotowy raport w taki sposób, żeby nie dało się z niego zmienić bazy.</summary>
    /// <remarks>
    /// Zapytanie raportu jest uruchamiane w transakcji, która na końcu jest zawsze wycofywana, z górnym
    /// limitem wierszy. Z deklarowanymi parametrami — żadnego sklejania tekstu z danymi
    /// wpisywanymi przez użytkownika.
    /// </remarks>
    public static class WykonawcaRaportu
    {
        /// <summary>Górny limit wierszy pobieranych z jednego raportu.</summary>
        public const int LimitWierszy = 100_000;

        /// <summary>Uruchamia raport.</summary>
        public static async Task<WynikRaportu> WykonajAsync(
            DefinicjaRaportu raport,
            Sesja sesja,
            IReadOnlyDictionary<string, object> parametry,
            CancellationToken ct)
        {
            // Raport z niedozwolonymi poleceniami nie jest wykonywany.
            if (StrazRaportu.Sprawdz(raport.Sql).Count > 0)
            {
                // The check runs before the demo branch, so a rejected report fails even in a demo
                // session.
                throw new InvalidOperationException(
                    $"Raport „{raport.Nazwa}” zawiera niedozwolone polecenia — został odrzucony.");
            }

            // Demo sessions return before any connection is opened.
            if (sesja.Demo)
            {
                return DaneDemo.Raport(raport, sesja, parametry);
            }

            // The timer starts before the connection opens, so Trwanie includes connect time as
            // well as query and reading time.
            var sw = Stopwatch.StartNew();
            await using var polaczenie = await SqlSerwery.OtworzAsync(
                sesja.Serwer, sesja.Podmiot.Baza, sesja.WeryfikujCertyfikat, ct).ConfigureAwait(false);
            // Transakcja jest zawsze wycofywana: cokolwiek raport by zmienił, nie zostaje zapisane.
            // Declared after the connection, the transaction is disposed before it.
            await using var transakcja = await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct)
                .ConfigureAwait(false);

            try
            {
                await using var polecenie = polaczenie.CreateCommand();
                // BeginTransactionAsync returns a DbTransaction, but SqlCommand.Transaction takes
                // a SqlTransaction, hence the cast.
                polecenie.Transaction = (SqlTransaction)transakcja;
                polecenie.CommandTimeout = raport.LimitCzasuSekund;
                polecenie.CommandText = "SET NOCOUNT ON;\n" + raport.Sql;
                // A null dictionary binds nothing. An entry named like raport.Klucz is not bound,
                // and every other name gets an "@" prefix.
                foreach (var (nazwa, wartosc) in parametry ?? new Dictionary<string, object>())
                {
                    if (nazwa != raport.Klucz)
                    {
                        polecenie.Parameters.AddWithValue("@" + nazwa, wartosc);
                    }
                }

                // SequentialAccess requires columns to be read in ascending order, each once,
                // which the inner loop does.
                await using var czytnik = await polecenie
                    .ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);
                // The schema is read from the reader before the first ReadAsync, so the table
                // exists even when no rows come back.
                var (tabela, kolumny) = UtworzTabele(czytnik, raport.Klucz);

                var uciety = false;
                while (await czytnik.ReadAsync(ct).ConfigureAwait(false))
                {
                    // The check follows a successful ReadAsync, so Obciety is set only when a
                    // 100,001st row really exists. A report with exactly 100,000 rows is not
                    // marked as cut.
                    if (tabela.Rows.Count >= LimitWierszy)
                    {
                        uciety = true;   // nie dociągamy reszty — raport wraca z informacją o przycięciu
                        break;
                    }
                    // The row has one slot more than the result has fields. With 3 fields, slot 0
                    // is the selection flag and fields 0–2 go to slots 1–3 (columns c0–c2).
                    var wiersz = new object[tabela.Columns.Count];
                    wiersz[0] = false;   // zaznaczenie
                    for (var i = 0; i < czytnik.FieldCount; i++)
                    {
                        var wartosc = czytnik.GetValue(i);
                        wiersz[i + 1] = wartosc == DBNull.Value ? null : wartosc;
                    }
                    tabela.Rows.Add(wiersz);
                }

                return new WynikRaportu
                {
                    Raport = raport, Tabela = tabela, Kolumny = kolumny, Obciety = uciety,
                    Wykonano = DateTime.Now, Trwanie = sw.Elapsed,
                };
            }
            finally
            {
                try
                {
                    // CancellationToken.None keeps a cancelled caller from skipping the rollback.
                    // The two exception types are swallowed so a failing rollback does not replace
                    // the result or exception leaving the try block.
                    await transakcja.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is SqlException)
                {
                }
            }
        }

        /// <summary>Pobiera listę wartości parametru-słownika.</summary>
        public static async Task<IReadOnlyList<PozycjaListy>> ListaAsync(
            ParametrRaportu parametr, Sesja sesja, CancellationToken ct,
            IReadOnlyDictionary<string, object> wartosci = null)
        {
            // The same guard as for reports, applied to the list query before the demo branch.
            if (StrazRaportu.Sprawdz(parametr.ZapytanieListy).Count > 0)
            {
                throw new InvalidOperationException(
                    $"Lista „{parametr.Etykieta}” zawiera niedozwolone polecenia.");
            }

            if (sesja.Demo)
            {
                return DaneDemo.Lista(parametr, sesja, wartosci);
            }

            await using var polaczenie = await SqlSerwery.OtworzAsync(
                sesja.Serwer, sesja.Podmiot.Baza, sesja.WeryfikujCertyfikat, ct).ConfigureAwait(false);
            await using var transakcja = await polaczenie.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct)
                .ConfigureAwait(false);
            try
            {
                await using var polecenie = polaczenie.CreateCommand();
                polecenie.Transaction = (SqlTransaction)transakcja;
                // List queries get a fixed 30-second timeout instead of a per-report limit.
                polecenie.CommandTimeout = 30;
                polecenie.CommandText = "SET NOCOUNT ON;\n" + parametr.ZapytanieListy;
                foreach (var (nazwa, wartosc) in wartosci ?? new Dictionary<string, object>())
                {
                    // The parameter being filled is not bound from its own value, only the other
                    // entries are.
                    if (nazwa != parametr.Nazwa)
                    {
                        polecenie.Parameters.AddWithValue("@" + nazwa, wartosc);
                    }
                }

                var lista = new List<PozycjaListy>();
                await using var czytnik = await polecenie.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await czytnik.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Column 0 becomes the stored value, with a null string turned into empty.
                    var wartoscPola = Convert.ToString(czytnik.GetValue(0)) ?? "";
                    // The label is column 1 when that column exists and is not NULL. Otherwise the
                    // value is reused. For example, a row (5, NULL) gives value "5" and label "5".
                    var etykieta = czytnik.FieldCount > 1 && !czytnik.IsDBNull(1)
                        ? Convert.ToString(czytnik.GetValue(1)) ?? wartoscPola
                        : wartoscPola;
                    lista.Add(new PozycjaListy(wartoscPola, etykieta));
                }
                return lista;
            }
            finally
            {
                try
                {
                    await transakcja.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is SqlException)
                {
                }
            }
        }

        /// <summary>Buduje tabelę wyniku z kolumną zaznaczenia i opisy kolumn raportu.</summary>
        private static (DataTable, List<KolumnaWyniku>) UtworzTabele(SqlDataReader czytnik, string klucz)
        {
            // Column 0 is the bool selection column. Report fields follow at positions 1 and up,
            // matching the row arrays built in WykonajAsync.
            var tabela = new DataTable();
            tabela.Columns.Add(WynikRaportu.KolumnaZaznaczenia, typeof(bool));
            var kolumny = new List<KolumnaWyniku>();
            for (var i = 0; i < czytnik.FieldCount; i++)
            {
                var nazwa = czytnik.GetName(i);
                if (string.IsNullOrWhiteSpace(nazwa))
                {
                    // A blank name is replaced with a 1-based label, so the third unnamed field is
                    // shown as "Kolumna 3".
                    nazwa = $"Kolumna {i + 1}";
                }
                var typ = czytnik.GetFieldType(i);
                // Positional keys like "c0" keep DataTable column names unique even when the query
                // repeats or omits names. The display name is kept separately in KolumnaWyniku.
                var kluczKolumny = "c" + i;
                tabela.Columns.Add(kluczKolumny, typ);
                // A column is marked as the key only when klucz is non-empty and equals its
                // display name ignoring case. More than one column can match if names repeat.
                kolumny.Add(new KolumnaWyniku(
                    kluczKolumny, nazwa, typ,
                    klucz.Length > 0 && nazwa.Equals(klucz, StringComparison.OrdinalIgnoreCase)));
            }
            return (tabela, kolumny);
        }
    }
}
