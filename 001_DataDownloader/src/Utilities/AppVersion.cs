using System.Reflection;

namespace DataDownloader.Utilities;

/// <summary>The program's version as people are shown it: in the window title, session logs and download metadata.</summary>
public static class AppVersion
{
    /// <summary>The informational version without the build metadata after '+' (the source revision).</summary>
    public static string Display { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AppVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString()
                      ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }
}
