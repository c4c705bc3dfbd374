namespace RewizorSerwis.Model;

/// <summary>Nazwy programów i ich linie.</summary>
public static class LiniaProgramuRozszerzenia
{
    public static LiniaProgramu Linia(this ProgramInsert program) =>
        program == ProgramInsert.RewizorNexo ? LiniaProgramu.Nexo : LiniaProgramu.GtNavireo;

    public static string Nazwa(this LiniaProgramu linia) =>
        linia == LiniaProgramu.Nexo ? "Rewizor nexo" : "Rewizor GT / Navireo";

    public static string Nazwa(this ProgramInsert program) => program switch
    {
        ProgramInsert.RewizorNexo => "Rewizor nexo",
        ProgramInsert.Navireo => "Navireo",
        _ => "Rewizor GT",
    };

    /// <summary>Program, pod którym logowanie pamięta wybór linii; także program danych demo.</summary>
    public static ProgramInsert KluczUstawien(this LiniaProgramu linia) =>
        linia == LiniaProgramu.Nexo ? ProgramInsert.RewizorNexo : ProgramInsert.RewizorGT;

    /// <summary>Baza w schemacie GT (pd_Uzytkownik, bez NIP-u w licencji).</summary>
    public static bool SchematGT(this ProgramInsert program) => program.Linia() == LiniaProgramu.GtNavireo;
}
