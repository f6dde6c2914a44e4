using SeldaLin.Drivers;

namespace DataDownloader.Services;

// Dialogs belong to the Views layer, not the ViewModels. The view's code-behind implements this,
// so a ViewModel can ask for a dialog without depending on anything WPF-specific beyond this seam.
public interface IDialogService
{
    // An empty string means the user cancelled.
    string PickFolder(string title);

    // An empty string means the user cancelled.
    string PickFile(string title, string filter, string? initialDirectory = null);

    // An empty string means the user cancelled.
    string PickSavePath(string title, string filter, string suggestedFileName);

    /// <summary>
    /// Opens the log window.
    /// </summary>
    void ShowLogViewer();

    void ShowInformation(string message, string title);

    /// <summary>
    /// folderPath is where the downloaded results were saved.
    /// </summary>
    void ShowDownloadComplete(string summary, string detail, string folderPath);

    void ShowWarning(string message, string title);

    void ShowError(string message, string title);

    // Returns true when the user accepts.
    bool Confirm(string message, string title);

    /// <summary>
    /// Asks for a WiFi instrument's network address; null means the user cancelled.
    /// </summary>
    NetworkEndpoint? PickNetworkAddress();
}
