namespace DataDownloader.ViewModels.Instruments;

/// <summary>One finished step of a download, as the progress list shows it.</summary>
/// <param name="Label">The step's name.</param>
/// <param name="Detail">What it read, or why it failed.</param>
/// <param name="Failed">True when the step did not complete.</param>
public sealed record DumpStepStatus(string Label, string Detail, bool Failed);
