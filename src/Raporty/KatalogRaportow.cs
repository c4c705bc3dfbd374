using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RewizorSerwis.Model;
using RewizorSerwis.Uslugi;

namespace RewizorSerwis.Raporty;

/// <summary>
/// Raporty wbudowane w DLL, zaszyte w ZASOBY jako zaszyfrowane .rsq (AES-CBC + GZip, w środku JSON).
/// Szyfrowanie jest tylko utrudnieniem, nie zarzutem zaszycia raportu.
/// </summary>
public static class KatalogRaportow
{
    private const string Prefiks = "RewizorSerwis.Raporty.Definicje.";

    // Klucz AES to SHA-256 z tego ciągu.
    private const string KluczRaportow = "REPORT_KEY_PLACEHOLDER";

    private static IReadOnlyList<DefinicjaRaportu>? _wszystkie;
    private static IReadOnlyList<string> _bledy = Array.Empty<string>();

    /// <summary>Błędne definicje — raport je zgłasza, one po prostu nie wchodzą do katalogu.</summary>
    public static IReadOnlyList<string> Bledy { get { Wszystkie(); return _bledy; } }

    public static IReadOnlyList<DefinicjaRaportu> Wszystkie()
    {
        // The catalogue is built once per process. Definitions that failed are not retried, and
        // Bledy reads the errors from that same pass.
        if (_wszystkie is not null) return _wszystkie;

        var lista = new List<DefinicjaRaportu>();
        var bledne = new List<string>();
        var asm = Assembly.GetExecutingAssembly();

        foreach (var zasob in asm.GetManifestResourceNames()
                     .Where(n => n.StartsWith(Prefiks) && n.EndsWith(".rsq", StringComparison.OrdinalIgnoreCase)))
        {
            // Example: "RewizorSerwis.Raporty.Definicje.Sprzedaz.rsq" gives "Sprzedaz". The ^4
            // cuts the extension whatever its case, because the filter above ignores case.
            var plik = zasob[Prefiks.Length..^4];   // bez prefiksu i ".rsq"
            try
            {
                using var strumien = asm.GetManifestResourceStream(zasob)!;
                var definicja = DefinicjaRaportu.Wczytaj(plik, Odszyfruj(strumien));

                // Straż przy ŁADOWANIU, nie tylko przy uruchamianiu: raport wbudowany
                // z sql zawierającym DROP trafiłby do katalogu,
                // a zło znalezione dopiero przy Uruchom to za późno.
                var zlamania = StrazRaportu.Sprawdz(definicja.Sql)
                    .Concat(definicja.Parametry.SelectMany(p => StrazRaportu.Sprawdz(p.ZapytanieListy))).ToList();
                // One violation, in the main SQL or in any parameter's list query, rejects the
                // whole definition. The catch below records it and moves on to the next resource.
                if (zlamania.Count > 0)
                    throw new FormatException(plik + ": " + string.Join("; ", zlamania) + ".");

                lista.Add(definicja);
            }
            catch (Exception e)
            {
                Log.Blad("Błędna definicja raportu " + plik, e);
                // The message goes to Bledy, so one broken resource never hides the others.
                bledne.Add(e.Message);
            }
        }

        // This is set before _wszystkie, so Bledy never sees a filled catalogue with a stale error
        // list.
        _bledy = bledne;
        return _wszystkie = lista;
    }

    /// <summary>Raporty przypisane do gałęzi — te uruchamia i te widzi użytkownik.</summary>
    public static IReadOnlyList<DefinicjaRaportu> DlaProgramu(ProgramInsert program)
        => Wszystkie().Where(r => r.Programy.Contains(program)).OrderBy(r => r.Nazwa).ToList();

    private static string Odszyfruj(Stream strumien)
    {
        using var ms = new MemoryStream();
        strumien.CopyTo(ms);
        // The first 16 bytes (one AES block) are the IV. A resource shorter than that throws on
        // the slice, and the caller logs it as a broken definition.
        var dane = ms.ToArray();          // IV (16 B) + szyfrogram

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(KluczRaportow));
        // The layers are undone in reverse order: AES-CBC first, then GZip, then UTF-8 text
        // holding the JSON.
        using var dekoder = new System.IO.Compression.GZipStream(
            new MemoryStream(aes.DecryptCbc(dane.AsSpan(16), dane.AsSpan(0, 16), PaddingMode.PKCS7)),
            System.IO.Compression.CompressionMode.Decompress);
        using var czytnik = new StreamReader(dekoder, Encoding.UTF8);
        return czytnik.ReadToEnd();
    }
}
