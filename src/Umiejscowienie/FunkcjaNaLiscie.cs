/*
 * Immutable code-and-name pair whose text form is only the name.
 */
namespace RewizorSerwis.Umiejscowienie;

public sealed record FunkcjaNaLiscie(string Kod, string Nazwa)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both properties.
    /// </summary>
    public override string ToString() => Nazwa;
}
