/*
 * Tests check three service classes: how Komunikaty turns exceptions into user-facing text, how
 * SqlSerwery builds connection strings and reads SQL Browser replies, and how Diagnostyka writes a
 * report file when the connection fails. Each test calls static methods directly and needs no
 * database.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Tests;

public class KomunikatyTesty
{
    [Fact]
    public void Opisuje_wyjatki_zwyklymi_slowami()
    {
        Assert.Equal("Nie podano serwera SQL.", Komunikaty.Opisz(new ArgumentException("Nie podano serwera SQL.", "serwer")));
        // A cancelled task gets a fixed Polish message instead of its own text.
        Assert.Equal("Przerwano.", Komunikaty.Opisz(new TaskCanceledException()));
        Assert.Equal("coś innego", Komunikaty.Opisz(new InvalidOperationException("coś innego")));
    }
}

public class SqlSerweryTesty
{
    [Fact]
    public void Parametry_polaczenia_wymagaja_serwera_i_loginu_SQL()
    {
        Assert.Throws<ArgumentException>(() => SqlSerwery.ConnectionString(new DaneSerwera(" ", true), "", false));
        Assert.Throws<ArgumentException>(() => SqlSerwery.ConnectionString(new DaneSerwera("SRV", false, " ", "x"), "", false));

        // Server and login are expected to be trimmed, but the password must keep its spaces
        // exactly.
        var b = new SqlConnectionStringBuilder(SqlSerwery.ConnectionString(new DaneSerwera(" SRV\\INSERTGT ", false, " sa ", " ha sło "), "", false));
        Assert.Equal("SRV\\INSERTGT", b.DataSource);
        Assert.Equal("master", b.InitialCatalog);
        Assert.Equal("sa", b.UserID);
        Assert.Equal(" ha sło ", b.Password);
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, b.Encrypt);
        // With false as the third argument, the server certificate is trusted without checking.
        Assert.True(b.TrustServerCertificate);
        Assert.False(b.IntegratedSecurity);

        var windows = new SqlConnectionStringBuilder(SqlSerwery.ConnectionString(new DaneSerwera("SRV", true), "Firma", true));
        Assert.True(windows.IntegratedSecurity);
        Assert.False(windows.TrustServerCertificate);
        Assert.Equal("Firma", windows.InitialCatalog);
    }

    [Fact]
    public void Odpowiedz_SQL_Browser_daje_serwery_i_instancje()
    {
        // Builds a reply like the one from the SQL Browser: byte 0x05, two more bytes, then the
        // ASCII record text.
        byte[] Odpowiedz(string tekst) => [0x05, 0, 0, .. Encoding.ASCII.GetBytes(tekst)];

        // The default instance MSSQLSERVER gives just the server name, and a named instance gives
        // server\instance. A record with no ServerName adds nothing.
        Assert.Equal(["PC1", "PC1\\INSERTGT"], SqlSerwery.RozbierzOdpowiedzSsrp(Odpowiedz(
            "ServerName;PC1;InstanceName;MSSQLSERVER;IsClustered;No;Version;16.0.1000.6;;" +
            "ServerName;PC1;InstanceName;INSERTGT;IsClustered;No;tcp;1433;;" +
            "InstanceName;BEZNAZWY;;")));
        // A reply whose first byte is not 0x05 gives no servers.
        Assert.Empty(SqlSerwery.RozbierzOdpowiedzSsrp([0x04, 0, 0, (byte)'S']));
        Assert.Empty(SqlSerwery.RozbierzOdpowiedzSsrp([0x05, 0, 0]));
    }
}

public class DiagnostykaTesty
{
    [Fact]
    public async Task Nieudane_polaczenie_zapisuje_naglowek_i_opis_bledu()
    {
        // A port that was just free: nothing listens there.
        var nasluch = new TcpListener(IPAddress.Loopback, 0);
        nasluch.Start();
        var port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
        nasluch.Stop();

        // The password x=y contains '=', which checks that only the first '=' splits key from
        // value. The assert below checks that the password never reaches the file.
        var plik = await Diagnostyka.UruchomAsync(["--diagnostyka", $"serwer=127.0.0.1,{port}", "login=sa", "haslo=x=y"]);

        var tekst = await File.ReadAllTextAsync(plik);
        Assert.Equal(Path.Combine(Log.Katalog, "diagnostyka.txt"), plik);
        Assert.StartsWith("Rewizor Serwis - diagnostyka ", tekst);
        Assert.Contains($"Serwer: 127.0.0.1,{port} (login SQL sa), sprawdzanie certyfikatu: nie", tekst);
        // The file ends at the connection error: no program line is looked at.
        Assert.Matches(@"\nPołączenie: BŁĄD - .*\(provider: TCP Provider.*\)\r?\n$", tekst);
        Assert.DoesNotContain("x=y", tekst);
    }
}
