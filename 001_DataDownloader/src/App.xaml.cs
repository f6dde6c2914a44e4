/*
 * Parses the command-line arguments into shared startup options and turns session logging on only
 * in diagnostics mode. Only then does it purge stored session logs older than the catalog's
 * retention period.
 */
using System.Windows;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;

namespace DataDownloader;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Stored statically so MainWindow's constructor can read the same parsed options.
        StartupOptions.Current = StartupOptions.Parse(e.Args);
        SessionLog.IsEnabled = StartupOptions.Current.Diagnostics;
        if (!StartupOptions.Current.Diagnostics) return;

        try { SessionLogCatalog.Purge(SessionLogCatalog.RetentionPeriod); } catch (Exception) { }
    }
}
