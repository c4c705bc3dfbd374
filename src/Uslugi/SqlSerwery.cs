/*
 * Builds SQL Server connection strings, opens and tests connections, and finds instance names two
 * ways: from the local registry and by a UDP broadcast on port 1434. Every connection uses
 * mandatory encryption and no pooling, so each open is a new physical connection. OtworzAsync
 * builds on ConnectionString, and TestujAsync on OtworzAsync. Both discovery methods log their
 * failures instead of throwing, and they return whatever names they collected.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

using Microsoft.Data.SqlClient;
using Microsoft.Win32;

using RewizorSerwis.Model;

namespace RewizorSerwis.Uslugi;

/// <summary>Lokalizowanie i sprawdzanie serwerów SQL.</summary>
public static class SqlSerwery
{
    /// <summary>Domyślna nazwa instancji INSERT GT.</summary>
    public const string DomyslnaInstancja = @".\INSERTGT";

    public const string NazwaAplikacji = "Rewizor Serwis";

    /// <summary>Parametry połączenia. Szyfrowane zawsze; weryfikacja certyfikatu zależy od ustawienia.</summary>
    public static string ConnectionString(DaneSerwera serwer, string baza, bool weryfikujCertyfikat,
        int limitCzasuPolaczenia = 10)
    {
        // Validation runs before anything is opened: an empty server, or SQL login without a user
        // name, throws ArgumentException.
        if (string.IsNullOrWhiteSpace(serwer.Serwer))
            throw new ArgumentException("Nie podano serwera SQL.", nameof(serwer));
        if (!serwer.AutentykacjaWindows && string.IsNullOrWhiteSpace(serwer.Login))
            throw new ArgumentException("Wybrano logowanie SQL, ale nie podano nazwy użytkownika.", nameof(serwer));

        SqlConnectionStringBuilder b = new()
        {
            DataSource = serwer.Serwer.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(baza) ? "master" : baza,
            ConnectTimeout = limitCzasuPolaczenia,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = !weryfikujCertyfikat,
            ApplicationName = NazwaAplikacji,
            // Każda operacja na czystym połączeniu — nic po sobie nie zostawia w puli.
            Pooling = false,
        };
        if (serwer.AutentykacjaWindows) b.IntegratedSecurity = true;
        else
        {
            // The login is trimmed but the password is kept as given, because spaces may be part
            // of it.
            b.UserID = serwer.Login.Trim();
            b.Password = serwer.Haslo;
        }
        return b.ConnectionString;
    }

    public static async Task<SqlConnection> OtworzAsync(DaneSerwera serwer, string baza, bool weryfikujCertyfikat,
        CancellationToken ct = default)
    {
        SqlConnection c = new(ConnectionString(serwer, baza, weryfikujCertyfikat));
        // On success the caller owns the open connection and must dispose it; on failure the
        // connection is disposed here before the exception is rethrown.
        try
        {
            await c.OpenAsync(ct).ConfigureAwait(false);
            return c;
        }
        catch
        {
            await c.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Test połączenia do master; zwraca nazwę i edycję serwera.</summary>
    public static async Task<InformacjaSerwera> TestujAsync(DaneSerwera serwer, bool weryfikujCertyfikat,
        CancellationToken ct = default)
    {
        await using SqlConnection c = await OtworzAsync(serwer, "master", weryfikujCertyfikat, ct).ConfigureAwait(false);
        await using SqlCommand cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)),
                                   CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)),
                                   CAST(SERVERPROPERTY('Edition') AS nvarchar(128))
            """;
        cmd.CommandTimeout = 15;
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        await r.ReadAsync(ct).ConfigureAwait(false);
        // The query has no FROM clause and returns one row. A null server name falls back to the
        // configured name, and the version is turned into a readable name.
        return new InformacjaSerwera(r.IsDBNull(0) ? serwer.Serwer : r.GetString(0),
            NazwaWersji(r.IsDBNull(1) ? "" : r.GetString(1)), r.IsDBNull(2) ? "" : r.GetString(2));
    }

    /// <summary>Instancje SQL Server zarejestrowane na tym komputerze.</summary>
    public static IReadOnlyList<string> InstancjeLokalne()
    {
        List<string> wynik = [];
        string host = Environment.MachineName;
        // Both registry views are read because 32-bit and 64-bit installations register instances
        // in different views; a failure in one view is logged and the other is still read.
        foreach (RegistryView widok in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey bazowy = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, widok);
                using RegistryKey? klucz = bazowy.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (klucz is null) continue;
                foreach (string nazwa in klucz.GetValueNames())
                {
                    // The default instance MSSQLSERVER is reached by host name alone; "SQLEXPRESS"
                    // on host PC1 becomes "PC1\SQLEXPRESS". Names found in both views are added
                    // once.
                    string pelna = nazwa.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? host : $"{host}\\{nazwa}";
                    if (!wynik.Contains(pelna, StringComparer.OrdinalIgnoreCase)) wynik.Add(pelna);
                }
            }
            catch (Exception e) { Log.Ostrzezenie("Nie udało się odczytać instancji SQL z rejestru.", e); }
        }
        // Instancje INSERTGT pokazujemy na początku, pozostałe alfabetycznie.
        return wynik.OrderByDescending(s => s.EndsWith(@"\INSERTGT", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Wykrywanie instancji w sieci przez Browser Service (UDP 1434). Wolne — po dłuższym czasie i nie zawsze trafia
    /// (Browser bywa wyłączony). Pozycja zapasowa, gdy ktoś nie zna nazwy.
    /// </summary>
    public static async Task<IReadOnlyList<string>> SerweryWSieciAsync(TimeSpan czasNasluchu, CancellationToken ct = default)
    {
        // Several servers can answer one broadcast, so a case-insensitive sorted set removes
        // duplicates and gives alphabetical order.
        SortedSet<string> wynik = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using UdpClient udp = new(AddressFamily.InterNetwork) { EnableBroadcast = true };
            await udp.SendAsync(new byte[] { 0x02 }, new IPEndPoint(IPAddress.Broadcast, 1434), ct).ConfigureAwait(false);
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Listening stops when the given time runs out or when the caller cancels, whichever
            // comes first.
            limit.CancelAfter(czasNasluchu);
            while (!limit.IsCancellationRequested)
            {
                UdpReceiveResult r;
                // Cancelling ends the loop, and the names gathered so far are returned.
                try { r = await udp.ReceiveAsync(limit.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                foreach (string s in RozbierzOdpowiedzSsrp(r.Buffer))
                    wynik.Add(s);
            }
        }
        catch (Exception e) { Log.Ostrzezenie("Skan sieci (SQL Browser) się nie powiódł.", e); }
        return wynik.ToList();
    }

    /// <summary>Format odpowiedzi: <c>ServerName;HOST;InstanceName;MSSQLSERVER;...</c>, wiele serwerów naraz.</summary>
    internal static IEnumerable<string> RozbierzOdpowiedzSsrp(byte[] dane)
    {
        // Replies shorter than four bytes or not starting with 0x05 yield nothing; the text is
        // read from offset 3.
        if (dane.Length < 4 || dane[0] != 0x05) yield break;
        string tekst = Encoding.ASCII.GetString(dane, 3, dane.Length - 3);
        foreach (string rozdzial in tekst.Split(";;", StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pola = rozdzial.Split(';');
            string? host = null, instancja = null;
            // Fields come as name;value pairs, and a trailing unpaired field is ignored.
            // "ServerName;PC1;InstanceName;SQLEXPRESS;tcp;1433" yields "PC1\SQLEXPRESS". Entries
            // without a ServerName are skipped.
            for (int i = 0; i + 1 < pola.Length; i += 2)
            {
                if (pola[i].Equals("ServerName", StringComparison.OrdinalIgnoreCase)) host = pola[i + 1];
                else if (pola[i].Equals("InstanceName", StringComparison.OrdinalIgnoreCase)) instancja = pola[i + 1];
            }
            if (string.IsNullOrWhiteSpace(host)) continue;
            yield return string.IsNullOrWhiteSpace(instancja) || instancja.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? host : $"{host}\\{instancja}";
        }
    }

    /// <summary>Wersja na podstawie głównego numeru (11 2012 … 17 2025).</summary>
    private static string NazwaWersji(string wersja)
    {
        // Uses the part before the first dot, so "15.0.2000.5" gives "SQL Server 2019
        // (15.0.2000.5)". An unknown major number gives plain "SQL Server" followed by the
        // version, and an empty version gives "SQL Server" alone.
        string rdzen = wersja.Split('.')[0];
        string nazwa = rdzen switch
        {
            "11" => "SQL Server 2012",
            "12" => "SQL Server 2014",
            "13" => "SQL Server 2016",
            "14" => "SQL Server 2017",
            "15" => "SQL Server 2019",
            "16" => "SQL Server 2022",
            "17" => "SQL Server 2025",
            _ => "SQL Server",
        };
        return wersja.Length > 0 ? $"{nazwa} ({wersja})" : nazwa;
    }
}
