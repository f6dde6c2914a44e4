namespace DataDownloader.Models;

/// <summary>
/// Where on this machine a companion piece of software keeps its data when it is installed
/// alongside the instrument.
/// </summary>
/// <remarks>
/// A null value on a device means there is no such companion, so the normal connection panel is
/// shown unchanged for instruments that do not opt into this.
/// </remarks>
public class LocalSourceSettings
{
    /// <summary>
    /// The root of the companion software's own data on this machine, from which
    /// <see cref="MeasurementsFolder"/> hangs.
    /// </summary>
    public string RootFolder { get; set; } = string.Empty;

    /// <summary>
    /// The folder holding the measurement files, relative to <see cref="RootFolder"/>.
    /// </summary>
    public string MeasurementsFolder { get; set; } = string.Empty;

    /// <summary>The files worth listing in <see cref="MeasurementsFolder"/>.</summary>
    public string SearchPattern { get; set; } = "*.*";

    /// <summary>The settings window's tab title.</summary>
    public string TabTitle { get; set; } = "From Local Installation";

    /// <summary>What the window says when the companion software's folder is missing altogether.</summary>
    public string MissingMessage { get; set; } = "The companion application is not installed.";

    /// <summary>A short heading above the device combo and files list in the settings window's tab,
    /// or empty for a tab that needs none.</summary>
    public string Heading { get; set; } = string.Empty;
}
