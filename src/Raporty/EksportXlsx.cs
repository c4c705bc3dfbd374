/*
 * Writes a report result to an xlsx workbook using ClosedXML. Zapisz is ZapiszBiuro with no split
 * and no summary. ZapiszBiuro can add a Podsumowanie sheet first, then writes either one sheet per
 * (podmiot, baza) group or a single sheet. Every sheet is filled by Arkusz or ArkuszPodsumowania,
 * styled by Formatuj and closed with a grey metadata line. Rows come from the DataView, so its
 * current filter and sort decide what is exported.
 */
using System.Data;
using ClosedXML.Excel;

namespace RewizorSerwis.Raporty;

/// <summary>Zapis wyniku raportu (z widoku wyszukiwarki) do xlsx. Pusty widok - arkusz tylko z naglowkami.</summary>
public static class EksportXlsx
{
    public static void Zapisz(WynikRaportu wynik, DataView widok, string plik, string opisZrodla)
        => ZapiszBiuro(wynik, widok, plik, opisZrodla, false, null);

    /// <summary>Zapis dla biura: arkusze rozbite na firmy (wg p_podmiot i p_baza) i/lub arkusz Podsumowania.</summary>
    public static void ZapiszBiuro(WynikRaportu wynik, DataView widok, string plik, string opisZrodla, bool arkuszNaFirme, IReadOnlyList<WynikPodmiotu>? podsumowanie)
    {
        // The workbook is disposed when the method returns, after SaveAs.
        using var skoroszyt = new XLWorkbook();
        var metryka = $"{wynik.Raport.Nazwa} · {opisZrodla} · wykonano {wynik.Wykonano:dd.MM.yyyy HH:mm}";
        // The view is turned into a list once, so grouping and writing use the same rows in the
        // view's order.
        var wiersze = widok.Cast<DataRowView>().ToList();
        // The summary is added first so it becomes the first tab, and its name is already in uzyte
        // when firm sheets are named.
        if (podsumowanie is not null)
            ArkuszPodsumowania(skoroszyt, podsumowanie, metryka);
        // Sheets are split only when the table has the base column; otherwise one sheet is written
        // even if arkuszNaFirme is set.
        if (arkuszNaFirme && wynik.Tabela.Columns.Contains(WykonawcaBiura.KolumnaBazy))
        {
            // The podmiot, NIP and base columns are dropped because the sheet name and metadata
            // line already carry them.
            var kolumny = wynik.Kolumny.Where(k => k.Nazwa is not (WykonawcaBiura.KolumnaPodmiotu or WykonawcaBiura.KolumnaNip or WykonawcaBiura.KolumnaBazy)).ToList();
            var uzyte = new HashSet<string>(skoroszyt.Worksheets.Select(w => w.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var grupa in wiersze.GroupBy(w => (Podmiot: Convert.ToString(w[WykonawcaBiura.KolumnaPodmiotu]) ?? "", Baza: Convert.ToString(w[WykonawcaBiura.KolumnaBazy]) ?? "")))
            {
                // The sheet is named after the podmiot, or after the base if the podmiot is empty.
                // A second sheet for the same podmiot in another base gets " (2)".
                var nazwa = UnikalnaNazwa(NazwaArkusza(grupa.Key.Podmiot.Length > 0 ? grupa.Key.Podmiot : grupa.Key.Baza), uzyte);
                Arkusz(skoroszyt.Worksheets.Add(nazwa), kolumny, grupa.ToList(), $"{grupa.Key.Podmiot} ({grupa.Key.Baza}) · {metryka}");
            }
        }
        else
        {
            Arkusz(skoroszyt.Worksheets.Add(NazwaArkusza(wynik.Raport.Nazwa)), wynik.Kolumny, wiersze, metryka);
        }
        // This name must match the one used in ArkuszPodsumowania, or the lookup fails.
        if (podsumowanie is not null)
            skoroszyt.Worksheet("Podsumowanie").SetTabActive();
        skoroszyt.SaveAs(plik);
    }

    /// <summary>
    /// Headers go in row 1 and data from row 2. After the loop, nr is the first row with no data.
    /// </summary>
    private static void Arkusz(IXLWorksheet arkusz, IReadOnlyList<KolumnaWyniku> kolumny, IReadOnlyList<DataRowView> wiersze, string metryka)
    {
        for (var i = 0; i < kolumny.Count; i++)
            arkusz.Cell(1, i + 1).Value = kolumny[i].Naglowek;
        var nr = 2;
        foreach (var wiersz in wiersze)
        {
            for (var k = 0; k < kolumny.Count; k++)
            {
                var komorka = arkusz.Cell(nr, k + 1);
                // Cells are read by the column's Nazwa, while the header shows its Naglowek.
                var wartosc = wiersz[kolumny[k].Nazwa];
                // Null and DBNull values leave the cell empty.
                if (wartosc is DBNull or null) continue;
                switch (wartosc)
                {
                    case DateTime d:
                        komorka.Value = d;
                        // Excel format codes: the time is shown only when it is not midnight.
                        komorka.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm";
                        break;
                    case decimal dec:
                        komorka.Value = dec;
                        komorka.Style.NumberFormat.Format = "#,##0.00";
                        break;
                    // Other numeric types are stored as double, with no number format set.
                    case double or float or int or long or short or byte:
                        komorka.Value = Convert.ToDouble(wartosc);
                        break;
                    case bool logiczna:
                        // Booleans are written as the text TAK or NIE, not as Excel logical
                        // values.
                        komorka.Value = logiczna ? "TAK" : "NIE";
                        break;
                    default:
                        komorka.SetValue(Convert.ToString(wartosc) ?? "");
                        break;
                }
            }
            nr++;
        }
        Formatuj(arkusz, nr, kolumny.Count);
        // The metadata goes at nr + 1, leaving one blank row under the data.
        arkusz.Cell(nr + 1, 1).Value = metryka;
        arkusz.Cell(nr + 1, 1).Style.Font.FontColor = XLColor.Gray;
    }

    private static void ArkuszPodsumowania(XLWorkbook skoroszyt, IReadOnlyList<WynikPodmiotu> podsumowanie, string metryka)
    {
        var arkusz = skoroszyt.Worksheets.Add("Podsumowanie");
        var statusy = new[] { "niepodłączone", "dziedziczy", "ujęte przez konto nadrzędne" };
        // Layout: four fixed columns, one count column per status, and Uwagi as the last column.
        var kolumny = new[] { "Podmiot", "NIP", "Baza", "Kont w raporcie" }.Concat(statusy).Append("Uwagi").ToArray();
        for (var k = 0; k < kolumny.Length; k++)
            arkusz.Cell(1, k + 1).Value = kolumny[k];
        var nr = 2;
        foreach (var wynik in podsumowanie)
        {
            arkusz.Cell(nr, 1).SetValue(wynik.Nazwa);
            arkusz.Cell(nr, 2).SetValue(wynik.Sesja.Podmiot.Nip);
            arkusz.Cell(nr, 3).SetValue(wynik.Sesja.Podmiot.Baza);
            arkusz.Cell(nr, 4).Value = wynik.Wierszy;
            for (var s = 0; s < statusy.Length; s++)
                arkusz.Cell(nr, 5 + s).Value = wynik.Statusy.GetValueOrDefault(statusy[s]);
            if (wynik.Pominiety is not null)
            {
                // For a skipped entry, the reason goes into Uwagi and the whole row turns red.
                arkusz.Cell(nr, kolumny.Length).SetValue("POMINIĘTA: " + wynik.Pominiety);
                arkusz.Row(nr).Style.Font.FontColor = XLColor.FromHtml("#D92D20");
            }
            nr++;
        }
        Formatuj(arkusz, nr, kolumny.Length);
        arkusz.Cell(nr + 1, 1).Value = metryka;
        arkusz.Cell(nr + 1, 1).Style.Font.FontColor = XLColor.Gray;
    }

    private static void Formatuj(IXLWorksheet arkusz, int nr, int kolumn)
    {
        // Naglowki pogrubione na szarym tle, pierwszy wiersz zamrozony przy przewijaniu, AutoFilter, szerokosc
        // dopasowana do zawartosci (do 500 wierszy na kolumne, zeby nie liczyc 10k wierszy).
        var naglowek = arkusz.Row(1);
        naglowek.Style.Font.Bold = true;
        naglowek.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1EFEA");
        arkusz.SheetView.FreezeRows(1);
        // The AutoFilter is added only when at least one data row exists, and it covers the header
        // through the last data row.
        if (nr > 2)
            arkusz.Range(1, 1, nr - 1, kolumn).SetAutoFilter();
        // Column widths are kept between 8 and 60.
        arkusz.Columns().AdjustToContents(1, Math.Min(nr, 500), 8, 60);
    }

    /// <summary>Nazwa arkusza Excela: max 31 znaków, bez niedozwolonych znaków.</summary>
    private static string NazwaArkusza(string nazwa)
    {
        // Removes the characters Excel forbids in sheet names and trims the result. Empty text
        // falls back to "Raport", and the name is cut to Excel's 31-character limit.
        var czyste = new string(nazwa.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        return czyste.Length == 0 ? "Raport" : czyste[..Math.Min(31, czyste.Length)];
    }

    /// <summary>
    /// Returns a name not yet in uzyte and registers it there.
    /// </summary>
    private static string UnikalnaNazwa(string nazwa, HashSet<string> uzyte)
    {
        var kandydat = nazwa;
        var licznik = 2;
        while (!uzyte.Add(kandydat))
        {
            var przyrostek = $" ({licznik})";
            // The base name is shortened so name and suffix fit in 31 characters: a 31-character
            // name with " (2)" keeps 27 characters plus the 4-character suffix.
            kandydat = nazwa[..Math.Min(nazwa.Length, 31 - przyrostek.Length)] + przyrostek;
            licznik++;
        }
        return kandydat;
    }
}
