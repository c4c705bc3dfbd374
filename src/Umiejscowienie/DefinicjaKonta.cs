namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Definicja konta w pozycji sprawozdania: funkcja, konto i znacznik korygowania.
/// </summary>
public sealed record DefinicjaKonta(int Id, int IdPola, string Funkcja, string Konto, bool Korygujaco);
