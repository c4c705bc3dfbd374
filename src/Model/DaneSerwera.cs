namespace RewizorSerwis.Model;

/// <summary>Serwer SQL i sposób logowania do niego.</summary>
public sealed record DaneSerwera(string Serwer, bool AutentykacjaWindows, string Login = "", string Haslo = "")
{
    /// <summary>Serwer i rodzaj logowania, bez hasła - opis trafia do dziennika.</summary>
    public string Opis => $"{Serwer} ({(AutentykacjaWindows ? "konto Windows" : "login SQL " + Login)})";

    // The generated ToString would print the password.
    public override string ToString() => Opis;
}

/// <summary>Nazwa, wersja i edycja serwera SQL.</summary>
public sealed record InformacjaSerwera(string NazwaSerwera, string Wersja, string Edycja);
