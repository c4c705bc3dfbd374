using System.Text;
using RewizorSerwis.Umiejscowienie;

namespace RewizorSerwis.Uslugi;

/// <summary>
/// Dziennik techniczny programu: jeden plik na dzień (RRRR-MM-DD.log) w katalogu logi obok
/// historii operacji. Zapis do dziennika nigdy nie rzuca wyjątku.
/// </summary>
public static class Log
{
    /// <summary>Pliki starsze niż tyle dni są usuwane przy starcie.</summary>
    private const int DniPrzechowywania = 60;

    private static readonly object Blokada = new();

    public static string Katalog { get; } =
        Path.Combine(Path.GetDirectoryName(DziennikOperacji.Katalog)!, "logi");

    public static void Info(string komunikat) => Zapisz("INFO", komunikat, null);

    public static void Ostrzezenie(string komunikat, Exception? wyjatek = null) => Zapisz("UWAGA", komunikat, wyjatek);

    public static void Blad(string komunikat, Exception? wyjatek) => Zapisz("BŁĄD", komunikat, wyjatek);

    /// <summary>Usuwa pliki dziennika starsze niż 60 dni.</summary>
    public static void UsunStare()
    {
        try
        {
            if (!Directory.Exists(Katalog)) return;
            var granica = DateTime.Now.AddDays(-DniPrzechowywania);
            foreach (var plik in Directory.GetFiles(Katalog, "*.log"))
            {
                if (File.GetLastWriteTime(plik) < granica) File.Delete(plik);
            }
        }
        catch (Exception ex)
        {
            Ostrzezenie("Nie udało się usunąć starych plików dziennika.", ex);
        }
    }

    private static void Zapisz(string poziom, string komunikat, Exception? wyjatek)
    {
        try
        {
            var teraz = DateTime.Now;
            var linia = $"{teraz:HH:mm:ss.fff} {poziom} {komunikat}" + (wyjatek is null ? "" : Environment.NewLine + wyjatek) + Environment.NewLine;
            lock (Blokada)
            {
                Directory.CreateDirectory(Katalog);
                File.AppendAllText(Path.Combine(Katalog, $"{teraz:yyyy-MM-dd}.log"), linia, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the program.
        }
    }
}
