/*
 * Tests placement of accounts into financial statement fields on demo data. They cover reading a
 * statement's context, field tree, definitions and following years, adding and removing
 * definitions in batches, the operation log with undo and redo, and field suggestions. Most tests
 * start from the same pattern: get a KontekstSprawozdania for a year and a statement, flatten its
 * field tree with Splaszcz, and pick the "inne środki trwałe" field.
 */
using RewizorSerwis.Demo;
using RewizorSerwis.Model;
using RewizorSerwis.Umiejscowienie;
using static RewizorSerwis.Tests.Wspolne;

namespace RewizorSerwis.Tests;

public class RepozytoriumSprawozdaniaTesty
{
    [Fact]
    public async Task Kontekst_drzewo_definicje_i_lata_na_danych_demo()
    {
        var sesja = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;

        // A null statement name gives the profit and loss context, so Bilans is false, while
        // "Bilans" gives the balance sheet.
        var rzis = await RepozytoriumSprawozdania.KontekstAsync(sesja, Rok, null);
        Assert.False(rzis.Bilans);
        Assert.Equal("Rachunek zysków i strat (wariant porównawczy)", rzis.NazwaSprawozdania);

        var bilans = await RepozytoriumSprawozdania.KontekstAsync(sesja, Rok, "Bilans");
        Assert.True(bilans.Bilans);
        var pola = Splaszcz(await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, bilans)).ToList();
        var inne = pola.Single(p => p.Etykieta == "inne środki trwałe");
        // Sciezka joins the labels from the top level down to the field with " › ".
        Assert.Equal("AKTYWA › A. Aktywa trwałe › II. Rzeczowe aktywa trwałe › 1. Środki trwałe › e) inne środki trwałe", inne.Sciezka);

        var definicje = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, bilans, "010-01");
        var definicja = Assert.Single(definicje);
        Assert.Equal("010-01", definicja.Konto);
        Assert.Equal("grunty (w tym prawo użytkowania wieczystego gruntu)", pola.Single(p => p.Id == definicja.IdPola).Etykieta);

        // Exactly one following year exists in the demo, and a null PowodPominiecia marks it as
        // usable.
        var nastepny = Assert.Single(await RepozytoriumSprawozdania.LataNastepneAsync(sesja, bilans));
        Assert.Equal(RokNastepny, nastepny.Kontekst.Rok);
        Assert.Null(nastepny.PowodPominiecia);

        // DopasujDoRokuAsync splits the definitions into those that fit the target year and those
        // it must skip, each skipped one with a text reason. Here 240-02 is missing from the next
        // year's chart of accounts.
        var (zgodne, pominiete) = await RepozytoriumSprawozdania.DopasujDoRokuAsync(sesja, nastepny.Kontekst,
            [new NowaDefinicja("010-05", inne.Id, "SaldoWn", false), new NowaDefinicja("240-02", inne.Id, "SaldoWn", false)]);
        Assert.Equal("010-05", Assert.Single(zgodne).Konto);
        Assert.Equal($"240-02: brak konta w planie kont roku {RokNastepny}", Assert.Single(pominiete));
    }
}

public class ZapisUmiejscowieniaTesty
{
    [Fact]
    public async Task Dodaje_pomija_duplikaty_i_odrzuca_bledne_definicje()
    {
        var sesja = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false).Glowna;
        var k = await RepozytoriumSprawozdania.KontekstAsync(sesja, Rok, "Bilans");
        var pola = Splaszcz(await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, k)).ToList();
        var inne = pola.Single(p => p.Etykieta == "inne środki trwałe");
        var nowa = new NowaDefinicja("010-05", inne.Id, "SaldoWn", false);

        // The result pairs each new row's id with the definition that produced it, and that id is
        // needed later for removal.
        var dodanie = await ZapisUmiejscowienia.DodajAsync(sesja, k, [nowa]);
        var (id, definicja) = Assert.Single(dodanie.Dodane);
        Assert.Equal(nowa, definicja);
        // Adding the same definition again is not an error: it is reported under
        // PominieteDuplikaty and nothing is added.
        var powtorka = await ZapisUmiejscowienia.DodajAsync(sesja, k, [nowa]);
        Assert.Empty(powtorka.Dodane);
        Assert.Equal(nowa, Assert.Single(powtorka.PominieteDuplikaty));

        // An unknown function name raises ArgumentException, while rule violations that depend on
        // the data raise InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [nowa with { Funkcja = "Saldo" }]));
        // A field that is not definable, such as a sum, refuses definitions.
        var suma = pola.First(p => !p.Definiowalne);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [nowa with { IdPola = suma.Id }]));
        var rzis = await RepozytoriumSprawozdania.KontekstAsync(sesja, Rok, null);
        var poleRzis = Splaszcz(await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, rzis)).First(p => p.Definiowalne);
        // A field taken from the profit and loss tree is refused in the balance sheet context.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ZapisUmiejscowienia.DodajAsync(sesja, k, [nowa with { IdPola = poleRzis.Id }]));
        var rokNastepny = (await RepozytoriumSprawozdania.LataNastepneAsync(sesja, k))[0].Kontekst;
        // When one account of the batch is missing from that year's plan, the whole batch is
        // refused, and the message lists the missing accounts after the year.
        var brak = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ZapisUmiejscowienia.DodajAsync(sesja, rokNastepny, [nowa, nowa with { Konto = "240-02" }]));
        Assert.Equal($"Konta nie ma w planie kont roku {RokNastepny}: 240-02.", brak.Message);
        // A rejected batch adds nothing, not even its valid rows.
        Assert.Empty(await RepozytoriumSprawozdania.DefinicjeAsync(sesja, rokNastepny, "010-05"));

        // Removal matches on the row id, and a second removal of the same id reports it under
        // Nieznalezione instead of failing.
        var usun = new DefinicjaKonta(id, inne.Id, "SaldoWn", "010-05", false);
        Assert.Equal(usun, Assert.Single((await ZapisUmiejscowienia.UsunAsync(sesja, k, [usun])).Usuniete));
        var ponownie = await ZapisUmiejscowienia.UsunAsync(sesja, k, [usun]);
        Assert.Empty(ponownie.Usuniete);
        Assert.Equal(id, Assert.Single(ponownie.Nieznalezione));
    }
}

public class DziennikOperacjiTesty
{
    /// <summary>
    /// Returns the main session, the balance sheet context for Rok, and the "inne środki trwałe"
    /// field that the log tests write to.
    /// </summary>
    private static async Task<(Sesja Sesja, KontekstSprawozdania Kontekst, PoleSprawozdania Pole)> PrzygotujAsync(Praca praca)
    {
        var sesja = praca.Glowna;
        var k = await RepozytoriumSprawozdania.KontekstAsync(sesja, Rok, "Bilans");
        var pole = Splaszcz(await RepozytoriumSprawozdania.DrzewoPolAsync(sesja, k)).Single(p => p.Etykieta == "inne środki trwałe");
        return (sesja, k, pole);
    }

    /// <summary>
    /// Log rows store the field path next to the ids, so the log stays readable without reloading
    /// the tree.
    /// </summary>
    private static IEnumerable<WierszDziennika> Wiersze(IEnumerable<DefinicjaKonta> definicje, PoleSprawozdania pole) =>
        definicje.Select(d => new WierszDziennika(d.Id, d.Konto, d.IdPola, pole.Sciezka, d.Funkcja, d.Korygujaco));

    [Fact]
    public async Task Cofniecie_dodania_usuwa_wiersze_a_cofniecie_cofniecia_je_przywraca()
    {
        // An office workspace is used because the test later needs a second firm's session,
        // praca.Sesje[1].
        var praca = DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: true);
        var (sesja, k, pole) = await PrzygotujAsync(praca);
        var dodane = await ZapisUmiejscowienia.DodajAsync(sesja, k, [new NowaDefinicja("010-05", pole.Id, "SaldoWn", false)]);
        var operacja = DziennikOperacji.Nowa(sesja, k, RodzajOperacji.Dodanie,
            Wiersze(dodane.Dodane.Select(d => new DefinicjaKonta(d.Id, d.Definicja.IdPola, d.Definicja.Funkcja, d.Definicja.Konto, d.Definicja.Korygujaco)), pole));
        // Nowa only builds the operation, and Dopisz persists it, which is what lets a later undo
        // mark it.
        DziennikOperacji.Dopisz(sesja, operacja);

        // Undoing an addition writes the opposite operation, a removal, and links the two ways:
        // Cofa on the new operation and CofnietaPrzez on the original, whose description gains a
        // suffix.
        var odwrotna = await DziennikOperacji.CofnijAsync(sesja, operacja);

        Assert.Equal(RodzajOperacji.Usuniecie, odwrotna.Rodzaj);
        Assert.Equal(operacja.Id, odwrotna.Cofa);
        Assert.Empty(await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, "010-05"));
        var zapisane = DziennikOperacji.Wczytaj(sesja);
        Assert.Equal(odwrotna.Id, zapisane.Single(o => o.Id == operacja.Id).CofnietaPrzez);
        Assert.EndsWith("COFNIĘTA", zapisane.Single(o => o.Id == operacja.Id).Opis);

        // Undoing the undo adds the row again, and all three operations stay in the log.
        await DziennikOperacji.CofnijAsync(sesja, odwrotna);
        Assert.Single(await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, "010-05"));
        Assert.Equal(3, DziennikOperacji.Wczytaj(sesja).Count);

        // An operation already undone cannot be undone a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DziennikOperacji.CofnijAsync(sesja, operacja));
        // An operation created for another database is refused, and the message names that
        // database.
        var innaBaza = DziennikOperacji.Nowa(praca.Sesje[1], k, RodzajOperacji.Dodanie, []);
        var wyjatek = await Assert.ThrowsAsync<InvalidOperationException>(() => DziennikOperacji.CofnijAsync(sesja, innaBaza));
        Assert.Contains("DEMO_USLUGI", wyjatek.Message);
    }

    [Fact]
    public async Task Cofniecie_usuniecia_rozroznia_wiersze_korygujace()
    {
        var (sesja, k, pole) = await PrzygotujAsync(DaneDemo.NowaPraca(LiniaProgramu.GtNavireo, biuro: false));
        // The two rows differ only in Korygujaco, so restoring them must keep that flag apart.
        await ZapisUmiejscowienia.DodajAsync(sesja, k,
            [new NowaDefinicja("010-05", pole.Id, "SaldoWn", false), new NowaDefinicja("010-05", pole.Id, "SaldoWn", true)]);
        var usuniete = await ZapisUmiejscowienia.UsunAsync(sesja, k, await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, "010-05"));
        var usuniecie = DziennikOperacji.Nowa(sesja, k, RodzajOperacji.Usuniecie, Wiersze(usuniete.Usuniete, pole));
        DziennikOperacji.Dopisz(sesja, usuniecie);

        var przywrocenie = await DziennikOperacji.CofnijAsync(sesja, usuniecie);

        // The restore records the ids of the rows it recreated, and they match what the repository
        // now holds, which is what lets the following undo remove exactly those two rows.
        Assert.Equal([false, true], przywrocenie.Wiersze.Select(w => w.Korygujaco).Order());
        var przywrocone = await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, "010-05");
        Assert.Equal(przywrocone.Select(d => d.Id).Order(), przywrocenie.Wiersze.Select(w => w.Id).Order());

        var ponowne = await DziennikOperacji.CofnijAsync(sesja, przywrocenie);
        Assert.Equal(2, ponowne.Wiersze.Count);
        Assert.Empty(await RepozytoriumSprawozdania.DefinicjeAsync(sesja, k, "010-05"));
    }

    [Fact]
    public void Nieczytelny_dziennik_nie_jest_nadpisywany_przy_dopisaniu()
    {
        // The log file name is built from the server and the database, giving
        // SRV-TEST_DZIENNIK_TEST.json in Katalog.
        var sesja = new Sesja(ProgramInsert.RewizorGT, new DaneSerwera("SRV-TEST", true), new InformacjaSerwera("", "", ""),
            new Podmiot { Baza = "DZIENNIK_TEST", Program = ProgramInsert.RewizorGT }, new Operator("0", "TEST", ""));
        var plik = Path.Combine(DziennikOperacji.Katalog, "SRV-TEST_DZIENNIK_TEST.json");
        Directory.CreateDirectory(DziennikOperacji.Katalog);
        File.WriteAllText(plik, "[{ uszkodzony");
        try
        {
            // An unreadable log loads as empty, but Dopisz then throws instead of writing, so the
            // damaged file survives byte for byte.
            Assert.Empty(DziennikOperacji.Wczytaj(sesja));
            var operacja = DziennikOperacji.Nowa(sesja, new KontekstSprawozdania(1, Rok, 1, "Bilans", 1), RodzajOperacji.Dodanie, []);
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => DziennikOperacji.Dopisz(sesja, operacja));
            Assert.Equal("[{ uszkodzony", File.ReadAllText(plik));
        }
        finally { File.Delete(plik); }
    }

    /// <summary>
    /// NormalizujSerwer trims whitespace, replaces (local) or localhost in any letter case with the
    /// machine name, and drops a tcp: prefix and a ,port suffix. So "tcp:LocalHost\SQL,1433"
    /// becomes the machine name followed by "\SQL".
    /// </summary>
    [Fact]
    public void Nazwa_serwera_nie_zalezy_od_zapisu()
    {
        var komputer = Environment.MachineName + "\\SQL";
        Assert.Equal(komputer, DziennikOperacji.NormalizujSerwer("(local)\\SQL"));
        Assert.Equal(komputer, DziennikOperacji.NormalizujSerwer("(LOCAL)\\SQL"));
        Assert.Equal(komputer, DziennikOperacji.NormalizujSerwer("tcp:LocalHost\\SQL,1433"));
        Assert.Equal("SRV\\SQL", DziennikOperacji.NormalizujSerwer(" SRV\\SQL "));
    }
}

/// <summary>
/// Podpowiedzi.Dla suggests a field and function for an account, based on the definitions of
/// accounts that share its number prefix.
/// </summary>
public class PodpowiedziTesty
{
    private static PoleSprawozdania Pole(int id, string etykieta) =>
        new() { Id = id, Poziom = 1, Kolejnosc = id, Etykieta = etykieta, Definiowalne = true };

    [Fact]
    public void Najpierw_najblizsze_rodzenstwo_pod_dluzszym_prefiksem()
    {
        var pola = new Dictionary<int, PoleSprawozdania> { [1] = Pole(1, "Pozycja A"), [2] = Pole(2, "Pozycja B") };
        var definicje = new List<DefinicjaKonta>
        {
            new(1, 1, "SaldoWn", "201-01", false),
            new(2, 2, "SaldoMa", "202-01", false),
            new(3, 2, "SaldoMa", "202-02", false),
        };

        // For 201-05 the longest shared prefix is 201, held only by 201-01, so its field 1 and
        // SaldoWn are proposed, and the reason names the prefix.
        var podpowiedz = Podpowiedzi.Dla("201-05", "201-05", definicje, pola);

        Assert.Equal(1, podpowiedz?.Pole.Id);
        Assert.Equal("SaldoWn", podpowiedz?.Funkcja);
        Assert.StartsWith("jak konta 201*", podpowiedz?.Uzasadnienie);
        // Without a three-digit sibling the two-digit prefix still decides.
        Assert.Equal(2, Podpowiedzi.Dla("203-05", "203-05", definicje, pola)?.Pole.Id);
    }
}
