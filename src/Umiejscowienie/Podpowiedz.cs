namespace RewizorSerwis.Umiejscowienie;

/// <summary>Jedna linia listy podpowiedzi — do którego pola i jakiej funkcji konto przypisuje najczęściej.</summary>
public sealed record Podpowiedz(PoleSprawozdania Pole, string Funkcja, bool Korygujaco, string Uzasadnienie);
