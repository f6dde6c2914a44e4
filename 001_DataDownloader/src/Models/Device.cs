using DataDownloader.Communications.Interfaces;
using DataDownloader.Utilities;
using System.Text.Json.Serialization;

namespace DataDownloader.Models;

/// <summary>
/// A catalogue entry read from JSON; members marked JsonIgnore are derived or UI state and are
/// never read from or written to it.
/// </summary>
public class Device : ObservableObject
{
    /// The standard page: serial connection + instruction list.
    public const string StandardPageKey = "Standard";

    /// A device that is in the catalogue but cannot be communicated with or imported from, so its
    /// entry carries no data to give and instructions about what to get instead.
    public const string NotImplementedPageKey = "NotImplemented";

    /// <summary>
    /// Page, Converter and enum names are stored as strings, so a misspelt value is only caught
    /// when it is used.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Stored as the member name rather than its number, so reordering the enum does not change
    /// catalogue entries.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceType Type { get; set; } = DeviceType.Other;

    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IReadOnlyList<string> Models { get; set; } = Array.Empty<string>();

    /// Which layout the settings window shows for this device. See the <c>*PageKey</c> constants.
    public string Page { get; set; } = StandardPageKey;

    /// The port settings this instrument works with, so selecting it restores them instead of
    /// leaving whatever the last selected instrument had set.
    public SerialSettings DefaultSerialSettings { get; set; } = new();
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> UsbIds { get; set; } = Array.Empty<string>();

    /// How the application talks to this device.
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public InterfaceType InterfaceType { get; set; }

    /// The name of the driver class that talks to this device, or null when there is none.
    public string? Driver { get; set; }

    /// The entry's own instructions, shown as the instruction set when there is no
    /// software to drive the instrument from.
    public InstructionSet Instructions { get; set; } = new();

    /// How a file the device produces on its own is turned into a machine-readable format, for a
    /// device that saves work out to its own storage medium rather than speaking to the
    /// application. Null for every other entry. See <see cref="FileImportSettings"/>.
    public FileImportSettings? FileImport { get; set; }

    /// True unless the device cannot be communicated with or imported from. The instruction page
    /// of such a device is still read from its <see cref="Instructions"/>.
    [JsonIgnore]
    public bool IsImplemented => !string.Equals(Page, NotImplementedPageKey, StringComparison.OrdinalIgnoreCase);

    /// True for an implemented device that is reached over a serial port rather than through a
    /// file import.
    [JsonIgnore]
    public bool UsesSerialConnection => FileImport is null && IsImplemented && InterfaceType == InterfaceType.Serial;

    /// <summary>
    /// An empty search matches every device; the search is not trimmed, so a single space matches
    /// only text containing one.
    /// </summary>
    public bool Matches(string search)
    {
        return search.Length == 0 ||
               Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               Models.Any(model => model.Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// UI selection state, raised through SetProperty so bindings update.
    /// </summary>
    bool _isSelected;

    /// <summary>
    /// Kept out of the catalogue JSON; selection is never persisted.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
