using System;

namespace RewizorSerwis.Umiejscowienie;

/// <summary>
/// Signals that another user is editing this workstation's definitions; both names remain available
/// as properties.
/// </summary>
public sealed class DefinicjaZablokowanaException(string stanowisko, string uzytkownik) : Exception($"Definicja kont dla stanowiska '{stanowisko}' jest edytowana przez '{uzytkownik}'.")
{
    public string Stanowisko { get; } = stanowisko;

    public string Uzytkownik { get; } = uzytkownik;
}
