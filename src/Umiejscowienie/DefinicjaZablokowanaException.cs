namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Signals that another user is editing this workstation's definitions; both names remain available
/// as properties. The message also tells since when, when the lock time is known.
/// </summary>
public sealed class DefinicjaZablokowanaException(string stanowisko, string uzytkownik, DateTime? od) : Exception($"Definicja kont dla stanowiska '{stanowisko}' jest edytowana przez '{uzytkownik}'" + (od is { } czas ? $" od {czas:dd.MM.yyyy HH:mm}." : "."))
{
    public string Stanowisko { get; } = stanowisko;

    public string Uzytkownik { get; } = uzytkownik;
}
