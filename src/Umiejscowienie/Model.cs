using System.ComponentModel;
using System.Runtime.CompilerServices;
using RewizorSerwis.Model;

namespace RewizorSerwis.Umiejscowienie;

/// Konto sprawozdania pobrane z firmy, z propozycją pozycji K1 i funkcji.
public sealed record NowaDefinicja(string Konto, int IdPola, string Funkcja, bool Korygujaco);

/// Jedna firma po stronie celu: schemat, plan kont i istniejące definicje kont.
public sealed class FirmaUmiejscowienia
{
    public required Sesja Sesja { get; init; }
    public required KontekstSprawozdania Kontekst { get; init; }
    public required IReadOnlyList<PoleSprawozdania> Drzewo { get; init; }
    public required Dictionary<int, PoleSprawozdania> Pola { get; init; }
    public required IReadOnlyList<DefinicjaKonta> Definicje { get; set; }
    /// Lata, dla których ta firma ma już zdefiniowane sprawozdanie (te nie są podpowiadane).
    public required IReadOnlyList<RepozytoriumSprawozdania.RokNastepny> LataNastepne { get; init; }
    /// <summary>
    /// A blank subject name falls back to the database name.
    /// </summary>
    public string Nazwa => string.IsNullOrWhiteSpace(Sesja.Podmiot.Nazwa) ? Sesja.Podmiot.Baza : Sesja.Podmiot.Nazwa;

    /// Pozycja o tej samej ścieżce – odpowiednikiem pozycji z firmy wzorcowej (schemat tej samej wersji).
    public PoleSprawozdania Odpowiednik(PoleSprawozdania wzor)
    {
        string s = Normalizuj(wzor.Sciezka);
        // A hit by Id counts only if its normalized path matches too; a matching but non-definable
        // position returns null without searching further.
        if (Pola.TryGetValue(wzor.Id, out PoleSprawozdania? p) && Normalizuj(p.Sciezka) == s) return p.Definiowalne ? p : null;
        // Two results are enough to detect ambiguity: a path found more than once yields null.
        List<PoleSprawozdania> ok = Pola.Values.Where(p => Normalizuj(p.Sciezka) == s).Take(2).ToList();
        return ok.Count == 1 && ok[0].Definiowalne ? ok[0] : null;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, so "  Aktywa   trwałe " becomes "aktywa
    /// trwałe".
    /// </summary>
    private static string Normalizuj(string s) =>
        string.Join(' ', s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
}

/// <summary>Wiersz macierzy umiejscowienia: jedno konto sprawozdania w wybranej firmie, z propozycją pozycji K1.</summary>
public sealed class KontoDoNadania : INotifyPropertyChanged
{
    public required string Konto { get; init; }
    public required string Nazwa { get; init; }
    public required string Syntetyka { get; init; }
    public required FirmaUmiejscowienia Firma { get; init; }
    public string Podmiot => Firma.Nazwa;
    /// Konto już należy do sprawozdania (własne lub dziedziczone) – działanie utworzyłoby dublet.
    public bool GroziDublowanie => Status.StartsWith("dziedziczy", StringComparison.Ordinal) || Status.StartsWith("ujęte", StringComparison.Ordinal);

    /// <summary>
    /// With the default empty status GroziDublowanie is false.
    /// </summary>
    public string Status { get; init; } = "";
    public bool Zaznaczone { get => _zaznaczone; set { if (_zaznaczone == value) return; _zaznaczone = value; Zmiana(); } }
    private bool _zaznaczone;

    /// <summary>
    /// Gotowe, PoleOpis and PoleSciezka derive from Pole, so each set notifies them as well, even
    /// when the value is unchanged.
    /// </summary>
    public PoleSprawozdania Pole { get => _pole; set { _pole = value; Zmiana(); Zmiana(nameof(Gotowe)); Zmiana(nameof(PoleOpis)); Zmiana(nameof(PoleSciezka)); } }
    private PoleSprawozdania _pole;
    public string Funkcja { get => _funkcja; set { _funkcja = value; Zmiana(); Zmiana(nameof(Gotowe)); } }
    private string _funkcja = "";
    public bool Korygujaco { get => _korygujaco; set { _korygujaco = value; Zmiana(); } }
    private bool _korygujaco;
    public string Zrodlo { get => _zrodlo; set { _zrodlo = value; Zmiana(); } }
    private string _zrodlo = "";

    /// <summary>
    /// Only the direct parent's label is prefixed, never deeper ancestors.
    /// </summary>
    public string PoleOpis => Pole == null ? "- wybierz pozycję po prawej -" : Pole.Nadrzedne == null ? Pole.EtykietaPelna : Pole.Nadrzedne.EtykietaPelna + " › " + Pole.EtykietaPelna;
    public string PoleSciezka => Pole?.Sciezka ?? "";
    public bool Gotowe => Pole != null && Funkcje.Poprawna(Funkcja);

    public event PropertyChangedEventHandler PropertyChanged;
    private void Zmiana([CallerMemberName] string nazwa = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nazwa));
}
