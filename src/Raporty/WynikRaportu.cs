/*
 * Holds a report's result table together with column metadata, run time and duration. Klucz picks
 * the first column flagged as a key, and Zaznaczonych counts rows whose selection column is true.
 */
using System.Data;

namespace RewizorSerwis.Raporty;

/// <summary>Kolumna wynikowa raportu.</summary>
public sealed record KolumnaWyniku(string Nazwa, string Naglowek, Type Typ, bool JestKluczem = false);

/// <summary>Tabela wynikowa raportu z metadanymi kolumn i ostatniego wykonania.</summary>
public sealed class WynikRaportu
{
    public const string KolumnaZaznaczenia = "__zaznaczony";

    public required DefinicjaRaportu Raport { get; init; }
    public required DataTable Tabela { get; init; }
    public required IReadOnlyList<KolumnaWyniku> Kolumny { get; init; }
    public required DateTime Wykonano { get; init; }
    public required TimeSpan Trwanie { get; init; }
    public bool Obciety { get; init; }

    /// <summary>
    /// Null when no column is marked JestKluczem.
    /// </summary>
    public KolumnaWyniku? Klucz => Kolumny.FirstOrDefault(k => k.JestKluczem);
    public int Zaznaczonych => Tabela.Rows.Cast<DataRow>().Count(r => r.Field<bool>(KolumnaZaznaczenia));
}
