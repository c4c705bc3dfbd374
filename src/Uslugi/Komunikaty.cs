/*
 * Turns an exception into a short message for the user. Argument errors lose the parameter suffix
 * that .NET appends. Cancellation becomes a fixed text. SQL errors are checked for certificate
 * trouble across the whole inner-exception chain before their error number picks a hint. Anything
 * else falls back to the exception's own message.
 */
using System.Security.Authentication;
using Microsoft.Data.SqlClient;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Zwykły opis problemu zamiast surowego ex.Message. Bez tego użytkownik widzi
/// "Connection Timeout Expired" i nie wie, co z tym zrobić.
/// </summary>
public static class Komunikaty
{
    public static string Opisz(Exception ex)
    {
        // ArgumentNullException and other subclasses also match here. "Bad value (Parameter 'x')"
        // becomes "Bad value".
        if (ex is ArgumentException waga)
            return waga.Message.Split(" (Parameter")[0];

        if (ex is OperationCanceledException)
            return "Przerwano.";

        if (ex is SqlException s)
        {
            // The certificate check comes before the number switch, so a certificate failure gets
            // this text whatever its error number.
            if (JestBledemCertyfikatu(s))
                return "Serwer SQL przedstawił certyfikat, którego ten komputer nie uznaje za zaufany. "
                    + "Wyłącz opcję „Sprawdzaj certyfikat serwera” (połączenie nadal będzie szyfrowane) "
                    + "albo zainstaluj certyfikat serwera na tym komputerze.";
            return s.Number switch
            {
                -1 or 2 or 26 or 40 or 53 => "Nie znaleziono serwera SQL. Sprawdź nazwę (np. KOMPUTER\\INSERTGT), "
                    + "czy usługa SQL Server działa i czy zapora nie blokuje połączenia. "
                    + "Dla instancji nazwanej potrzebna jest też usługa SQL Browser.",
                -2 => "Serwer nie odpowiedział w wyznaczonym czasie. Sprawdź nazwę serwera i połączenie sieciowe.",
                18456 => "Serwer odrzucił login lub hasło SQL. Sprawdź dane logowania albo zaznacz "
                    + "„Logowanie kontem Windows”, jeśli tak łączy się Rewizor.",
                18452 => "Serwer nie przyjmuje logowania kontem Windows z tego komputera. Użyj loginu i hasła SQL (np. „sa”).",
                18470 => "Konto SQL jest wyłączone na serwerze.",
                18487 or 18488 => "Hasło konta SQL wygasło lub musi zostać zmienione na serwerze.",
                4060 => "Nie można otworzyć wskazanej bazy - nie istnieje albo konto nie ma do niej praw.",
                50000 => s.Message,
                _ => $"Błąd serwera SQL ({s.Number}): {s.Message}",
            };
        }

        return ex.Message;
    }

    private static bool JestBledemCertyfikatu(SqlException ex)
    {
        // The loop follows InnerException until null. The TLS failure may sit several levels below
        // the SqlException.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException)
                return true;
            if (e.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("certyfikat", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
