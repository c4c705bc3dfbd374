using System.Windows;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Krok przewodnika: jedno okienko z treścią, zwykle obok elementu, na który ma zwrócić uwagę.
/// </summary>
public sealed class Krok
{
    /// <summary>Identyfikator kroku.</summary>
    public required string Id { get; init; }

    /// <summary>Stały tekst kroku (po polsku). Gdy ma się zmieniać - ustaw <see cref="Tekst"/>.</summary>
    public string Tresc { init => Tekst = () => value; }

    /// <summary>
    /// Tekst kroku wyliczany przy każdym pokazaniu.
    /// </summary>
    public Func<string> Tekst { get; init; } = () => "";

    /// <summary>Tytuł kroku.</summary>
    public required string Tytul { get; init; }

    /// <summary>Ruch oczekiwany od użytkownika, pokazywany w ramce „Twój ruch”.</summary>
    public string? Polecenie { get; init; }

    /// <summary>Element wskazywany w tym kroku; <c>null</c> = brak.</summary>
    public Func<FrameworkElement?>? Cel { get; init; }

    /// <summary>
    /// Element, przy którym ma stanąć dymek, jeżeli inny niż <see cref="Cel"/>.
    /// </summary>
    public Func<FrameworkElement?>? DymekNad { get; init; }

    /// <summary>
    /// Czy użytkownik wykonał już ruch; dopóki nie, „Dalej” jest wyłączone.
    /// </summary>
    public Func<bool>? Gotowe { get; init; }

    /// <summary>Czy krok pominąć.</summary>
    public Func<bool>? Pomin { get; init; }

    /// <summary>Wywoływane przy wejściu w krok.</summary>
    public Action? NaWejscie { get; init; }

    /// <summary>
    /// Ruch wykonywany przez „Zrób to za mnie”.
    /// </summary>
    public Action? Wykonaj { get; init; }

    /// <summary>
    /// Tekst na wypadek, gdy wskazywanego elementu nie widać.
    /// </summary>
    public string? GdyBrakCelu { get; init; }

    /// <summary>Napis dla przycisku „Kopiuj” (do schowka); <c>null</c> = przycisk ukryty.</summary>
    public Func<string?>? Kopiuj { get; init; }

    /// <summary>
    /// Czy przyciemniać okno wokół wskazywanego elementu.
    /// </summary>
    public bool Przyciemnij { get; init; } = true;
}
