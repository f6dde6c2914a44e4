namespace DataDownloader.Utilities;

/// <summary>
/// What the program was started with. The one option is <c>--diagnostics</c> (any case), which
/// turns on session logging, the log viewer and the purge of old logs; any other argument is
/// ignored.
/// </summary>
public sealed class StartupOptions
{
    private const string DiagnosticsFlag = "--diagnostics";

    private StartupOptions(bool diagnostics)
    {
        Diagnostics = diagnostics;
    }

    /// <summary>No options: a normal start.</summary>
    public static StartupOptions None { get; } = new(diagnostics: false);

    /// <summary>The options this process was started with; set once at start-up.</summary>
    public static StartupOptions Current { get; set; } = None;

    public bool Diagnostics { get; }

    public static StartupOptions Parse(IEnumerable<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Any(arg => string.Equals(arg.Trim(), DiagnosticsFlag, StringComparison.OrdinalIgnoreCase))
            ? new StartupOptions(diagnostics: true)
            : None;
    }
}
