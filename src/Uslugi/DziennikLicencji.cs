/*
 * Adapts ILogger from Microsoft.Extensions.Logging to the program's Log as one shared instance,
 * with a "Licencjonowanie: " prefix on each entry.
 */
using Microsoft.Extensions.Logging;

namespace RewizorSerwis.Uslugi;

/// <summary>Przekazuje wpisy licencjonowania do dziennika programu (<see cref="Log"/>).</summary>
public sealed class DziennikLicencji : ILogger
{
    public static DziennikLicencji Instancja { get; } = new();

    private DziennikLicencji()
    {
    }

    /// <summary>
    /// Scopes are not supported; callers get null.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Passes Information, Warning, Error and Critical; Trace, Debug and None are dropped.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Information and < LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var tekst = "Licencjonowanie: " + formatter(state, exception);
        // Error and Critical go to Blad and Warning to Ostrzezenie, both with the exception;
        // Information goes to Info without it.
        if (logLevel >= LogLevel.Error) Uslugi.Log.Blad(tekst, exception);
        else if (logLevel == LogLevel.Warning) Uslugi.Log.Ostrzezenie(tekst, exception);
        else Uslugi.Log.Info(tekst);
    }
}
