/*
 * Stores the remembered connection settings in the current user's registry as a single binary
 * value. The settings are serialised to JSON and encrypted with DPAPI for the current Windows
 * user. Wczytaj reverses this and returns null when the value is missing, empty or unreadable;
 * Zapisz overwrites it, and Usun deletes it. Failures in all three are logged, never thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Win32;

using RewizorSerwis.Model;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Holds the settings written as a whole by Ustawienia.Zapisz.
/// </summary>
public sealed class ZapamietaneDane
{
    public string Serwer { get; set; } = "";
    public bool AutentykacjaWindows { get; set; }
    public string Login { get; set; } = "";
    public string HasloSql { get; set; } = "";   // chronione razem z resztą przez DPAPI
    public bool WeryfikujCertyfikat { get; set; }
    public ProgramInsert Program { get; set; }
    /// <summary>
    /// Base and operator names are kept per program variant, so switching between the two variants
    /// keeps each one's choice.
    /// </summary>
    public Dictionary<ProgramInsert, string> Baza { get; set; } = [];
    public Dictionary<ProgramInsert, string> Operator { get; set; } = [];
    public bool Biuro { get; set; }
    // Populated in place, so the case-insensitive comparer survives deserialization.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, WersjaBilansu> PodmiotyBiura { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Zapamiętywanie danych połączenia w rejestrze bieżącego użytkownika, w całości chronionych DPAPI.
/// </summary>
public static class Ustawienia
{
    private const string SciezkaRejestru = @"Software\Atisoft\RewizorSerwis";
    private const string NazwaWartosci = "Polaczenie";
    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing it makes earlier saved data
    /// fail to decrypt, and Wczytaj then returns null.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Atisoft.RewizorSerwis.v1");

    public static ZapamietaneDane? Wczytaj()
    {
        try
        {
            using RegistryKey? klucz = Registry.CurrentUser.OpenSubKey(SciezkaRejestru);
            // A missing key, a missing value, a value of another type or an empty array all give
            // null.
            if (klucz?.GetValue(NazwaWartosci) is not byte[] zaszyfrowane || zaszyfrowane.Length == 0)
                return null;
            // With CurrentUser scope, only the same Windows user can decrypt the data.
            byte[] json = ProtectedData.Unprotect(zaszyfrowane, Entropia, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ZapamietaneDane>(json);
        }
        catch (Exception e) { Log.Ostrzezenie("Nie udało się odczytać zapamiętanych danych logowania.", e); return null; }
    }

    public static void Zapisz(ZapamietaneDane dane)
    {
        try
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(dane);
            byte[] zaszyfrowane = ProtectedData.Protect(json, Entropia, DataProtectionScope.CurrentUser);
            using RegistryKey klucz = Registry.CurrentUser.CreateSubKey(SciezkaRejestru)!;
            klucz.SetValue(NazwaWartosci, zaszyfrowane, RegistryValueKind.Binary);
        }
        catch (Exception e) { Log.Blad("Nie udało się zapisać danych logowania.", e); }
    }

    public static void Usun()
    {
        try
        {
            using RegistryKey? klucz = Registry.CurrentUser.OpenSubKey(SciezkaRejestru, writable: true);
            // Only the value is removed; the key stays. A missing key or value is ignored.
            klucz?.DeleteValue(NazwaWartosci, throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Ostrzezenie("Nie udało się usunąć zapamiętanych danych logowania.", e); }
    }
}
