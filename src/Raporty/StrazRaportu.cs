/*
 * Checks report SQL in two passes: Oczysc first blanks out comments, string literals and bracketed
 * names, then Slowa splits what is left into words with a regex. Sprawdz tests each word against
 * two keyword sets. Words in Zakazane, or starting with xp_ or sp_, are reported every time. Write
 * keywords pass only when the first later word that is not INTO, FROM, TABLE, TOP or a number
 * starts with '#'. The result is a list of Polish messages with duplicates removed.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RewizorSerwis.Raporty;

/// <summary>
/// Pre-walidacja zapytań raportu: MUSZĄ być to SELECT-y i nic nie będą pisać w bazie.
/// Pisać (INSERT/UPDATE/DELETE/DROP/INTO) wolno tylko do tabel tymczasowych (#…).
/// </summary>
public static partial class StrazRaportu
{
    /// <summary>Polecenia zakazane bez wyjątku.</summary>
    private static readonly HashSet<string> Zakazane = new(StringComparer.OrdinalIgnoreCase)
    {
        "MERGE", "TRUNCATE", "ALTER", "CREATE", "GRANT", "DENY", "REVOKE", "EXEC", "EXECUTE",
        "SP_EXECUTESQL", "BACKUP", "RESTORE", "DBCC", "SHUTDOWN", "KILL", "USE", "BULK",
        "OPENROWSET", "OPENQUERY", "OPENDATASOURCE", "OPENXML", "RECONFIGURE", "WRITETEXT",
        "UPDATETEXT", "GO", "WAITFOR", "COMMIT", "ROLLBACK", "SAVE", "BEGIN",
    };

    /// <summary>Tylko na tabelach tymczasowych (#…) wolno.</summary>
    private static readonly HashSet<string> TylkoNaTymczasowej =
        new(StringComparer.OrdinalIgnoreCase) { "INSERT", "UPDATE", "DELETE", "DROP", "INTO" };

    /// <summary>Lista naruszeń; pusta = zapytanie jest bezpieczne.</summary>
    public static IReadOnlyList<string> Sprawdz(string sql)
    {
        var zlamania = new List<string>();
        // Cleaning has to come before splitting. Otherwise a word such as DROP inside a comment or
        // a literal would be reported.
        var slowa = Slowa(Oczysc(sql));

        for (var i = 0; i < slowa.Count; i++)
        {
            var s = slowa[i];

            if (Zakazane.Contains(s) || s.StartsWith("xp_", StringComparison.OrdinalIgnoreCase)
             || s.StartsWith("sp_", StringComparison.OrdinalIgnoreCase))
            {
                zlamania.Add("niedozwolone polecenie " + s.ToUpperInvariant());
                continue;
            }

            if (!TylkoNaTymczasowej.Contains(s)) continue;

            // Przed nazwą tabeli mogą stać INTO/FROM/TABLE/TOP i liczby (np. DELETE TOP (10) FROM ...).
            var cel = slowa.Skip(i + 1)
                .FirstOrDefault(x => !x.Equals("INTO", StringComparison.OrdinalIgnoreCase)
                    && !x.Equals("FROM", StringComparison.OrdinalIgnoreCase)
                    && !x.Equals("TABLE", StringComparison.OrdinalIgnoreCase)
                    && !x.Equals("TOP", StringComparison.OrdinalIgnoreCase)
                    && !x.All(char.IsDigit));
            // For "DELETE TOP (10) FROM #t" the words are DELETE, TOP, FROM, #t, so cel is "#t"
            // and nothing is reported. For "INSERT INTO dbo.T", cel is "dbo" and the INSERT is
            // reported. A write keyword with no word after it is reported too.
            if (cel is null || !cel.StartsWith('#'))
                zlamania.Add(s.ToUpperInvariant() + " dozwolone tylko na tabeli tymczasowej #…");
        }

        // Two DROPs on non-temporary tables give the same message, which is kept only once.
        return zlamania.Distinct().ToList();
    }

    /// <summary>Komentarze i zawartość napisów bez znaczenia — żeby nie wykrywać słów w nich.</summary>
    internal static string Oczysc(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            var kolejny = i + 1 < sql.Length ? sql[i + 1] : '\0';

            // The scan stops on the '\n' and the loop's i++ steps past it, so the whole comment
            // line becomes one space.
            if (c == '-' && kolejny == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                sb.Append(' ');
                continue;
            }
            if (c == '/' && kolejny == '*')
            {
                i += 2;
                while (i + 1 < sql.Length && !(sql[i] == '*' && sql[i + 1] == '/')) i++;
                // This moves i onto the closing '/', and the loop's i++ skips it. An unclosed
                // comment swallows the rest of the text.
                i++;
                sb.Append(' ');
                continue;
            }
            if (c == '\'')
            {
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'')
                    {
                        // A doubled quote is an escaped quote and stays inside the literal.
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { i += 2; continue; }
                        break;
                    }
                    i++;
                }
                // The surrounding spaces keep the words on either side of the literal apart.
                sb.Append(" '' ");
                continue;
            }
            if (c == '[')
            {
                while (i < sql.Length && sql[i] != ']') i++;
                // Any bracketed name, [#t] included, becomes x, so a bracketed target never counts
                // as a temporary table.
                sb.Append(" x ");
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static List<string> Slowa(string sql)
        => SlowoRegex().Matches(sql).Select(m => m.Value).ToList();

    /// <summary>
    /// A word may start with up to two '#', so #t and ##g keep their prefix. A token starting with
    /// a digit never matches, so "10" from "TOP (10)" is not a word.
    /// </summary>
    [GeneratedRegex(@"#{0,2}[\p{L}_][\p{L}\p{Nd}_@#$]*")]
    private static partial Regex SlowoRegex();
}
