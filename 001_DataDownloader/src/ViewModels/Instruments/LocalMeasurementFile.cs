using System;

namespace DataDownloader.ViewModels.Instruments;

/// <summary>
/// One saved capture, with the path it is read from, its name and when it was last modified.
/// </summary>
public sealed class LocalMeasurementFile
{
    /// <summary>
    /// Values are stored as given, with no check that the path exists.
    /// </summary>
    public LocalMeasurementFile(string fullPath, string name, DateTime dateModified)
    {
        FullPath = fullPath;
        Name = name;
        DateModified = dateModified;
    }

    public string FullPath { get; }

    public string Name { get; }

    public DateTime DateModified { get; }
}
