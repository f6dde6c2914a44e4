using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using DataDownloader.Communications.Serial;
using DataDownloader.Communications.Hid;
using DataDownloader.Communications.Bluetooth;
using DataDownloader.Communications.Network;
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using SeldaLin;
using SeldaLin.Dump;
using SeldaLin.Drivers;
using SeldaLin.Transport;

// The device page.  It resolves the meter's driver by its catalog key, builds
// the driver's byte transport from the serial settings below, and hands both to
// the dump runner.  A meter without a driver gets a page that says so rather
// than pretending to work.
namespace DataDownloader.ViewModels.Instruments;

public class SerialDumpPageViewModel : InstrumentPageViewModel
{
    private readonly IInstrumentDriver? _driver;
    private readonly ISerialPortEnumerator _ports;
    private readonly IHidDeviceScanner _hid;
    private readonly IBleDeviceScanner _bluetooth;
    private readonly IReadOnlyList<Device> _catalog;
    private static readonly TimeSpan ScanDuration = TimeSpan.FromSeconds(6);

    protected CancellationTokenSource? _cancellation;
    private bool _isRunning;
    private bool _isDownloading;
    private string _detectionStatus = string.Empty;
    private BleDevice? _selectedBluetoothDevice;

    public SerialDumpPageViewModel(
        Device device,
        IDialogService dialogService,
        Action<string> reportStatus,
        IReadOnlyList<Device>? catalog = null,
        ISerialPortEnumerator? ports = null,
        IHidDeviceScanner? hid = null,
        IBleDeviceScanner? bluetooth = null)
        : base(device, dialogService, reportStatus)
    {
        // A null driver here is what turns the page into the "not supported" variant. HasDriver
        // goes false, so Download and Find Instrument stay disabled, and ActionDescription
        // switches its wording.
        _driver = InstrumentDriverCatalog.Resolve(device.Driver);
        _ports = ports ?? new SerialPortEnumerator();
        _hid = hid ?? new HidDeviceScanner();
        _bluetooth = bluetooth ?? new BleDeviceScanner();
        // An empty catalog still lets PortRanker run. It just has no other devices' prefixes to
        // rank by.
        _catalog = catalog ?? Array.Empty<Device>();

        // A driver knows its own line settings, so they replace whatever the
        // catalog default said rather than being typed a second time.
        SerialSettings.LoadFrom(_driver == null
            ? device.DefaultSerialSettings
            : ApplyDriverLine(device.DefaultSerialSettings, _driver.Ident.Line));

        // Only serial instruments get the live port list. USB, Bluetooth and WiFi pages never
        // enumerate COM ports.
        if (UsesSerialPort)
        {
            // The combo starts with every port the machine has and needs to be
            // asked again rather than freeze; ranking follows the catalog's
            // prefixes and the driver's chip rather than being restated here.
            SerialSettings.UsePortSource(RankedPorts);
        }

        // Download is refused while a search or another download runs, because both share the
        // single _cancellation slot.
        DownloadCommand = new AsyncRelayCommand(DownloadAsync, () => HasDriver && !IsRunning);
        CancelCommand = new RelayCommand(Cancel, () => IsRunning);
        // Detection is refused while anything is running, because every search shares the single
        // _cancellation slot with downloads.
        DetectPortCommand = new AsyncRelayCommand(DetectPortAsync, () => HasDriver && !IsRunning);
    }

    public SerialSettingsViewModel SerialSettings { get; } = new SerialSettingsViewModel();

    public ObservableCollection<DumpStepStatus> Steps { get; } = new ObservableCollection<DumpStepStatus>();

    /// <summary>
    /// The instruments found by <see cref="ScanForBluetoothInstrumentsAsync"/>.
    /// Empty until a Bluetooth meter is searched for.
    /// </summary>
    public ObservableCollection<BleDevice> BluetoothDevices { get; } = new ObservableCollection<BleDevice>();

    public AsyncRelayCommand DownloadCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand DetectPortCommand { get; }

    public string DetectionStatus
    {
        get => _detectionStatus;
        // HasDetectionStatus is derived from this string, so it has to be raised by hand whenever
        // the text actually changes.
        private set { if (SetProperty(ref _detectionStatus, value)) OnPropertyChanged(nameof(HasDetectionStatus)); }
    }

    public bool HasDetectionStatus => DetectionStatus.Length > 0;

    public bool HasDriver => _driver != null;

    public bool IsUsbHid => _driver?.Ident.Transport == InstrumentTransportKind.UsbHid;

    public bool IsBluetoothLe => _driver?.Ident.Transport == InstrumentTransportKind.BluetoothLe;

    public bool IsWiFi => _driver?.Ident.Transport == InstrumentTransportKind.WiFiHttp;

    /// <summary>
    /// Anything that is neither USB HID, Bluetooth LE nor a WiFi instrument:
    /// a COM port to pick, and the serial settings to pick it with.
    /// </summary>
    public bool UsesSerialPort => !IsUsbHid && !IsBluetoothLe && !IsWiFi;

    /// <summary>
    /// Where a WiFi instrument was found to be.  Null until a search has found
    /// it, in which case the driver's stated address is used as it stands.
    /// </summary>
    protected string? NetworkHost { get; set; }

    /// <summary>
    /// What to tell the person about reaching a WiFi instrument: that it makes
    /// its own network, which the computer must be joined to first, but that
    /// there is no port, cable or driver to choose — the meter is a device
    /// speaking HTTP to an address, not one sitting on a serial line.
    /// </summary>
    public string NetworkConnectionDescription
    {
        get
        {
            if (_driver?.Ident.Network is not NetworkEndpoint endpoint)
            {
                return "This instrument connects over WiFi rather than a serial port.";
            }

            return "This instrument makes its own WiFi network and answers at " + endpoint.Address + ". " +
                   "There is no COM port, baud rate or line setting to choose — but this computer has to be joined to " +
                   "that network first, which Windows does, not this app. Follow the steps above, then press " +
                   "\"Find Instrument\".";
        }
    }

    /// <summary>
    /// The Bluetooth instrument to download from: chosen in the list once a
    /// search has found one, or the only one found.
    /// </summary>
    public BleDevice? SelectedBluetoothDevice
    {
        get => _selectedBluetoothDevice;
        set => SetProperty(ref _selectedBluetoothDevice, value);
    }

    /// <summary>
    /// What to tell the person about reaching this meter: that it is wireless
    /// LE, that the app connects to it itself, and that there is no port or
    /// cable to pick.
    /// </summary>
    public string BluetoothConnectionDescription =>
        "This instrument connects over Bluetooth Low Energy. There is no pairing to do and no COM port, " +
        "baud rate or line setting to choose — press \"Find Instrument\" to list the meters in range, then pick yours.";

    /// <summary>
    /// What to tell the person about reaching this meter: that it is USB but
    /// speaks HID rather than as a serial port, so there is nothing to choose.
    /// </summary>
    public string UsbConnectionDescription
    {
        get
        {
            if (_driver?.Ident.Hid is not HidIds hid)
            {
                return "This instrument connects over USB rather than a serial port.";
            }

            return $"This instrument connects over USB (HID {hid}). There is no COM port, " +
                   "baud rate or line setting to choose.";
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        protected set
        {
            // Each dependent notification fires only on a real change. Re-setting the same value
            // does not re-query the commands.
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(HasSteps));
                OnPropertyChanged(nameof(IsBusy));
                // Command availability depends on IsRunning, so every command must be told to
                // re-evaluate or its button stays stale.
                DownloadCommand.NotifyCanExecuteChanged();
                CancelCommand.NotifyCanExecuteChanged();
                DetectPortCommand.NotifyCanExecuteChanged();
                OnBusyChanged();
            }
        }
    }

    public override bool IsBusy => IsRunning;

    /// <summary>
    /// True only while a download is actually running, as opposed to a connect
    /// or detect operation.  Drives the step list and its progress bar so they
    /// do not appear while the page is merely trying to reach the instrument.
    /// </summary>
    public bool IsDownloading
    {
        get => _isDownloading;
        protected set
        {
            if (SetProperty(ref _isDownloading, value))
            {
                OnPropertyChanged(nameof(ShowProgress));
            }
        }
    }

    protected virtual void OnBusyChanged()
    {
    }

    /// <summary>
    /// Steps is mutated directly rather than through a property. Every Add or Clear must be
    /// followed by a manual HasSteps/ShowProgress notification.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;

    /// <summary>True while a download is running, or while the steps it ran are still listed.</summary>
    public bool ShowProgress => IsDownloading || HasSteps;

    public string ActionDescription
    {
        get
        {
            if (_driver != null)
            {
                return "Runs the " + _driver.DisplayName + " download sequence and saves every reading, logged session and setting to a folder on your computer.";
            }

            return "Downloading from " + Device.Name + " is not supported in this build yet. The instrument is listed so its connection details are to hand.";
        }
    }

    /// <summary>
    /// The serial ports of this machine, ordered so the one this meter is most
    /// likely to use comes first.  <see cref="PortRanker"/> does the ordering
    /// from the catalog and this device.
    /// </summary>
    private IReadOnlyList<PortCandidate> RankedPorts()
    {
        try
        {
            // This runs whenever the port combo refreshes. Enumeration failure is turned into an
            // empty list plus a status line, so the refresh never throws into the UI.
            return PortRanker.Rank(_ports.List(), Device, _catalog);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ReportStatus("Could not read this computer's serial ports: " + exception.Message);
            return Array.Empty<PortCandidate>();
        }
    }

    protected bool HasPortSelected()
    {
        // A USB instrument is found by its device id rather than by a port the
        // person chooses, so neither the port list nor connection settings are
        // relevant to it.
        if (IsUsbHid || IsWiFi || (!IsBluetoothLe && SerialSettings.SerialPort.Length > 0))
        {
            return true;
        }

        if (IsBluetoothLe)
        {
            if (SelectedBluetoothDevice != null)
            {
                return true;
            }

            // The wording distinguishes "never searched or nothing found" from "several found,
            // none picked". A count of zero is the only signal for the first case.
            var bleMessage = BluetoothDevices.Count == 0
                ? "No instrument has been found yet. Switch the meter on, move any SMFT-1000 analyzer out of " +
                  "the way, then press \"Find Instrument\"."
                : "Choose which instrument to download from.";

            ReportStatus(bleMessage);
            DialogService.ShowWarning(bleMessage, "No Instrument Selected");

            return false;
        }

        // An empty Ports list means enumeration found nothing, or failed and returned empty.
        var message = SerialSettings.Ports.Count == 0
            ? "No serial ports were found on this computer. Connect the instrument's cable, check that its USB driver is installed, then press Refresh."
            : "Choose the port the instrument is connected to, or press \"Find Instrument\" to search for it.";

        ReportStatus(message);
        DialogService.ShowWarning(message, "No Port Selected");

        return false;
    }

    /// <summary>
    /// Searches the serial ports for this instrument and selects the one it
    /// is found on.  USB, Bluetooth and WiFi instruments are looked for in
    /// their own way instead.
    /// </summary>
    private async Task DetectPortAsync()
    {
        if (_driver == null)
        {
            return;
        }

        // A USB instrument has no port to detect: it is either present on the
        // bus or it is not, so the test is a straight lookup rather than a
        // sweep of every port on the machine.
        if (IsUsbHid)
        {
            CheckUsbConnection();
            return;
        }

        // A Bluetooth meter has no port either: it is found by listening for
        // its advertisement, which names the meter without connecting to it.
         if (IsBluetoothLe)
        {
            await ScanForBluetoothInstrumentsAsync();
            return;
        }

         if (IsWiFi)
         {
             await FindNetworkInstrumentAsync();
             return;
         }

        // Ports are re-read before a sweep, so a cable plugged in since the page opened is
        // included. The list is copied because the detector runs on another thread.
        SerialSettings.RefreshPorts();
        var candidates = SerialSettings.Ports.ToList();

        // The settings already on screen are carried onto every port tried.
        var template = SerialSettings.ToSettings();

        DetectionStatus = "Searching...";
        // A fresh token source per operation. The finally block disposes it and clears the field,
        // so Cancel after completion is a no-op.
        _cancellation = new CancellationTokenSource();
        IsRunning = true;
        ReportStatus("Searching the serial ports for " + Device.Name + "...");

        try
        {
            // Detection runs off the UI thread. Progress text is marshalled back, because
            // DetectionStatus feeds bindings. Passing the token to Task.Run also cancels a search
            // that has not started yet.
            var result = await Task.Run(() => new InstrumentPortDetector().Detect(
                _driver,
                template,
                candidates,
                progress => OnUiThread(() => DetectionStatus = progress),
                _cancellation.Token), _cancellation.Token);

            // The settings screen already holds the chip's own rate and framing,
            // so only the port name is copied across — overwriting the lot with
            // a port's defaults would undo what the driver knows.
            if (result.Found && result.PortName is not null)
            {
                SerialSettings.SerialPort = result.PortName;
            }

            // This runs after the await, so it is back on the UI thread's context.
            DetectionStatus = result.Message;
            ReportStatus(result.Message);
        }
        catch (OperationCanceledException)
        {
            DetectionStatus = "Search stopped.";
        }
        finally
        {
            // The finally block always clears IsRunning, including on failure, or the Cancel
            // button would stay enabled and Find Instrument stay disabled.
            IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// Listens for this meter's own Bluetooth advertisement and saves what it
    /// named.  Nothing is connected to, so a second instrument being in range
    /// is not at risk of being disturbed.
    /// </summary>
    private async Task ScanForBluetoothInstrumentsAsync()
    {
        DetectionStatus = "Searching...";
        _cancellation = new CancellationTokenSource();
        IsRunning = true;
        ReportStatus("Scanning for " + Device.Name + " over Bluetooth...");

        try
        {
            // The meter advertises its model code rather than its display name.
            var found = await _bluetooth.ScanAsync(BleByteTransport.AdvertisedNamePrefix, ScanDuration, _cancellation.Token);

            // The current choice is captured before the list is cleared, because clearing can
            // reset the bound selection.
            var previouslyChosen = SelectedBluetoothDevice;

            BluetoothDevices.Clear();
            foreach (var device in found)
            {
                BluetoothDevices.Add(device);
            }

            // A re-scan keeps the same meter selected when its address reappears. Otherwise a
            // single result is auto-picked, and two or more leave the person to choose.
            SelectedBluetoothDevice =
                found.FirstOrDefault(d => d.Address == previouslyChosen?.Address) ??
                (found.Count == 1 ? found[0] : null);

            // found.Count is read from the scan result, not from BluetoothDevices. The two hold
            // the same items here.
            DetectionStatus = found.Count switch
            {
                0 => "No " + Device.Name + " was found. Check that the meter is switched on, " +
                     "and that no SMFT-1000 analyzer nearby has already connected to it.",
                1 => "Found " + found[0].Name + ". " + NextStepHint,
                _ => $"Found {found.Count} instruments. Choose the one to download from."
            };
        }
        catch (OperationCanceledException)
        {
            DetectionStatus = "Search stopped.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DetectionStatus = "Could not search for Bluetooth instruments: " + exception.Message;
        }
        finally
        {
            IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }

        // The status line is reported after the finally block, so cancelled and failed searches
        // reach it too, not just successes.
        ReportStatus(DetectionStatus);
    }

    /// <summary>
    /// Looks for a WiFi instrument at the address its driver gives, and
    /// remembers where it was found.
    /// </summary>
    private async Task FindNetworkInstrumentAsync()
    {
        if (_driver?.Ident.Network is not NetworkEndpoint endpoint)
        {
            return;
        }

        DetectionStatus = "Searching...";
        _cancellation = new CancellationTokenSource();
        IsRunning = true;
        ReportStatus($"Looking for {Device.Name} at {endpoint.Address}...");

        try
        {
            var location = await new ScopeMeterLocator().FindAsync(
                endpoint,
                Device.Name,
                progress => OnUiThread(() => DetectionStatus = progress),
                _cancellation.Token);

            // This is stored even when nothing was found. A null Host leaves OpenTransport falling
            // back to the driver's own address.
            NetworkHost = location.Host;

            DetectionStatus = location.Found
                ? location.Message + " " + NextStepHint
                : location.Message;
        }
        catch (OperationCanceledException)
        {
            DetectionStatus = "Search stopped.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DetectionStatus = "Could not search for the instrument: " + exception.Message;
        }
        finally
        {
            IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }

        ReportStatus(DetectionStatus);
    }

    /// <summary>
    /// Reports whether the instrument answered on its USB device id, so the
    /// person sees the same "Found it / Not found" outcome a serial search
    /// gives rather than pressing Get Data to discover it for themselves.
    /// </summary>
    private void CheckUsbConnection()
    {
        if (_driver?.Ident.Hid is not HidIds hid)
        {
            return;
        }

        try
        {
            // This is a synchronous presence check on the UI thread. No cancellation source or
            // IsRunning is involved.
            DetectionStatus = _hid.IsConnected(hid)
                ? "Found " + Device.Name + " on USB. " + NextStepHint
                : "No " + Device.Name + " was found. Check the USB cable, and that the instrument is switched on.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DetectionStatus = "Could not search this computer's USB devices: " + exception.Message;
        }

        ReportStatus(DetectionStatus);
    }

    /// <summary>
    /// What the page should say once its instrument is found.
    /// </summary>
    protected virtual string NextStepHint => "Press \"Get Data\" to download its readings.";

    protected IInstrumentDriver? Driver => _driver;

    /// <summary>
    /// The driver a download should be run against.  It defaults to the one the
    /// page is shown for, but a page that lets the person change the model has
    /// to override this, or the catalogue's entry would win and the chosen
    /// model would quietly never be the one queried.
    /// </summary>
    protected virtual IInstrumentDriver? DriverForDownload() => _driver;

    /// <summary>
    /// This exists for subclasses. It marshals to the UI thread via Report, so it is safe to call
    /// from the worker.
    /// </summary>
    protected void ReportOnUiThread(string message)
    {
        Report(message);
    }

    private async Task DownloadAsync()
    {
        await RunDownloadAsync(DriverForDownload());
    }

    /// <summary>
    /// Runs a download of whatever the instrument's page is showing.  This is the
    /// part the shared page contributes: a subclass that arrives part-way
    /// through the session — having already identified the instrument over
    /// another transport — supplies the driver it has learnt and calls this
    /// rather than re-implementing the folder, log, progress and error
    /// handling that every instrument’s download must use.
    /// </summary>
    protected async Task RunDownloadAsync(IInstrumentDriver? driver)
    {
        // A null driver here means a page without one, or a subclass that has not yet learnt the
        // model.
        if (driver == null)
        {
            return;
        }

        if (!HasPortSelected())
        {
            return;
        }

        // A cancelled folder dialog ends the download before any state changes. No steps are
        // cleared and no log is opened.
        var destinationFolder = DialogService.PickFolder("Select a folder to save downloaded data");
        if (destinationFolder.Length == 0)
        {
            return;
        }

        // Old steps are cleared only once a new download is really starting. Clear does not notify
        // the derived flags, so they are raised explicitly.
        Steps.Clear();
        OnPropertyChanged(nameof(HasSteps));

        OnPropertyChanged(nameof(ShowProgress));

        _cancellation = new CancellationTokenSource();
        // IsDownloading is set before IsRunning so the progress area is already flagged when
        // busy-state listeners react.
        IsDownloading = true;
        IsRunning = true;
        // Settings are snapshotted on the UI thread. Edits made during the run do not affect the
        // worker.
        var settings = SerialSettings.ToSettings();

        ReportStatus(IsUsbHid
            ? "Connecting to " + Device.Name + " over USB..."
            : IsBluetoothLe
                ? "Connecting to " + (SelectedBluetoothDevice?.Name ?? Device.Name) + " over Bluetooth..."
                : $"Connecting to {Device.Name} on {settings.SerialPort}...");

        // The using block guarantees the log is flushed, whatever the outcome
        // of the download turns out to be.
        using (var log = SessionLog.Open(Device.Name, null))
        {
            WriteLogHeader(log, settings);

            System.Action? announce = null;

            // Each outcome sets the dialog to show, but the dialog is deferred until after the
            // finally block. That way IsRunning is already false when a modal box appears.
            try
            {
                // The dump and all transport I/O run on a pool thread. A token cancelled before
                // the task starts surfaces as OperationCanceledException too.
                var result = await Task.Run(() => RunDump(driver, settings, destinationFolder, log, _cancellation.Token), _cancellation.Token);

                log?.Finished(result.Status.ToString(), result.OutputDirectory);

                announce = ReportSuccess(result);
            }
            catch (OperationCanceledException)
            {
                log?.Finished("Cancelled");

                ReportStatus("Download from " + Device.Name + " was cancelled.");
            }
            catch (TransportException exception)
            {
                announce = Failed(log, exception, "Could not communicate with", "Communication Problem", warning: true);
            }
            catch (ProtoException exception)
            {
                announce = Failed(log, exception, "No usable reply from", "Unexpected Reply", warning: true);
            }
            catch (NotSupportedException exception)
            {
                log?.Error(exception);
                log?.Finished("Not supported");

                ReportStatus("Downloading from " + Device.Name + " is not supported yet.");
                announce = () => DialogService.ShowWarning(exception.Message, "Not Supported");
            }
            catch (IOException exception)
            {
                log?.Error(exception);
                log?.Finished("Failed to save");

                ReportStatus("Failed to save the downloaded data.");
                announce = () => DialogService.ShowError(exception.Message, "File Save Error");
            }
            catch (Exception exception)
            {
                announce = Failed(log, exception, "Failed to download from", "Download Failed", warning: false);
            }
            finally
            {
                IsRunning = false;
                IsDownloading = false;
                _cancellation?.Dispose();
                _cancellation = null;
            }

            // This is invoked outside the try and after state reset. An exception thrown by the
            // dialog is therefore not caught by the handlers above.
            announce?.Invoke();
        }
    }

    /// <summary>
    /// Records a failed download in the log and the status line, and returns
    /// the dialog that tells the person about it.
    /// </summary>
    private System.Action Failed(SessionLog? log, Exception exception, string status, string title, bool warning)
    {
        log?.Error(exception);
        log?.Finished("Failed");

        ReportStatus(status + " " + Device.Name + ".");

        // Communication and reply problems are shown as warnings. Only the general catch raises an
        // error box.
        if (!warning)
        {
            return () => DialogService.ShowError(exception.Message, title);
        }

        return () => DialogService.ShowWarning(exception.Message, title);
    }

    /// <summary>
    /// What every download should say about itself, before it says anything
    /// about the instrument — the tool's version ahead of the connection
    /// settings, so a report shows which build produced it without anyone
    /// having to be asked.
    /// </summary>
    private void WriteLogHeader(SessionLog? log, SerialSettings settings)
    {
        if (log == null)
        {
            return;
        }

        var facts = new List<(string Name, string Value)>
        {
            ("Driver", _driver == null ? "none" : $"{_driver.Key} ({_driver.DisplayName})")
        };

        // The port is only relevant when there is one to choose; a Bluetooth
        // instrument is reached directly, and its advertisement — name and
        // address — is the nearest thing to a port or a serial number.
        if (IsUsbHid)
        {
            facts.Add(("Transport", _driver?.Ident.Hid is HidIds hid ? $"USB HID {hid}" : "USB HID"));
        }
        else if (IsBluetoothLe)
        {
            facts.Add(("Transport",
                SelectedBluetoothDevice is { } device
                    ? $"Bluetooth LE {device.Name}   {device.AddressText}   {device.SignalStrength} dBm at scan"
                    : "Bluetooth LE"));
        }
        else
        {
            // A WiFi instrument also lands in this branch and is logged with the serial settings.
            facts.Add(("Port", $"{settings.CondensedDisplay} (timeout {settings.Timeout} ms)"));

            // Names the device behind the port rather than assuming it is a USB
            // adapter — the card readers and dongles that share this slot are
            // not, and this log is often what identifies what something poses
            // as.  A port that cannot be described is not worth failing the
            // whole download for.
            if (DescribePort(settings.SerialPort) is { } device)
            {
                facts.Add(("Device", device));
            }
        }

        log.Header(AppVersion.Display, Device.Name, facts);
    }

    /// <summary>
    /// Names the device the chosen port belongs to, for the log.
    /// </summary>
    private string? DescribePort(string portName)
    {
        try
        {
            // Windows port names are matched case-insensitively, so "com3" finds "COM3".
            var port = _ports.List().FirstOrDefault(p =>
                string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase));

            if (port is null)
            {
                return null;
            }

            // "(COM8) USB Serial Port" told nobody that the cable behind it is a
            // Prolific adapter, so the description is the description of that
            // adapter and the ids that identify it are attached to the same line.
            var description = port.FriendlyName.Length > 0 ? port.FriendlyName : port.PortName;

            if (port.HardwareId.Length > 0)
            {
                description += "   " + port.HardwareId;
            }

            return port.UsbId is { } usbId ? description + "   USB id " + usbId : description;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    private DumpResult RunDump(IInstrumentDriver driver, SerialSettings settings, string destinationFolder, SessionLog? log, CancellationToken cancellationToken)
    {
        // The clock carries the token, so protocol waits inside the dump can observe cancellation.
        var clock = new RealClock(cancellationToken);
        IByteTransport inner = OpenTransport(driver, settings);

        // Every byte that crosses the wire is captured for the log, starting
        // with the identify command.
        var capture = new CaptureTransport(inner)
        {
            NextNote = "ID (identify)"
        };

        // The capture wrapper is disposed when RunDump returns or throws, after identification and
        // the dump have both finished with it.
        using var transport = capture;

        if (log is not null)
        {
            // The wire hook is set before identification so the identify exchange is logged as
            // well.
            transport.OnEvent = log.Wire;
        }

        // A wrong port is the commonest way this goes wrong, and identification
        // is what catches it before a single reading is requested from the
        // wrong instrument.
        var meter = InstrumentIdentifier.TryIdentify(driver, transport, clock);

        if (meter is null)
        {
            throw new ProtoException(
                ProtoErrorKind.UnexpectedReply,
                IsUsbHid
                    ? "The USB device answered, but it does not look like a " + driver.DisplayName +
                      ". Check that the right instrument is selected."
                    : IsBluetoothLe
                        ? "The Bluetooth device answered, but it does not look like a " + driver.DisplayName +
                          ". Check that the right instrument was picked from the list."
                        : IsWiFi
                            ? $"Something at {transport.Describe()} answered, but it does not look " +
                              $"like a {driver.DisplayName}. Check that this computer is still joined " +
                              "to the instrument's WiFi network rather than your usual one."
                    : $"The instrument on {settings.SerialPort} answered, but it does not look " +
                      $"like a {driver.DisplayName}. Check that the right instrument is " +
                      "selected and that its serial settings match the ones shown here.");
        }

        // The identification goes into the log on its own line, so a capture
        // can be matched to the model, firmware and unit it came from.
        log?.Event("ident", $"{meter.Model}   fw {meter.Firmware}   sn {meter.Serial}");

        Report($"Reading {meter.Model}...");

        // A model mismatch is not fatal. It is only noted in the log and status line, and the dump
        // still runs.
        if (!InstrumentIdentifier.ModelMatches(driver.Ident, meter))
        {
            // The instrument answered and still differs from the declared
            // model string.  Proceed, but record that it happened.
            var note = meter.Model + " is not a model this build has been told about; continuing anyway.";

            log?.Event("note", note);
            Report(note);
        }

        return DumpRunner.Run(
            driver,
            meter,
            transport,
            clock,
            new DumpSettings
            {
                OutputFolder = destinationFolder,
                PortDescription = transport.Describe(),
                Timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                ToolVersion = AppVersion.Display,
                OnActivity = OnActivityReported,
                OnProgress = progress =>
                {
                    // The fixed widths (index 3, label 28) keep step lines aligned in the log. The
                    // label is padded only, not truncated.
                    log?.Event("step", $"{progress.StepIndex,-3} {progress.Label,-28} {(progress.Failed ? "FAILED" : "ok")}  {progress.Detail}");
                    OnStepCompleted(progress);
                }
            });
    }

    /// <summary>
    /// Where a download that asks for no folder is saved: a folder of its own, named for the device
    /// and the time, under the driver's folder in the user's documents.
    /// </summary>
    protected static string DownloadDestination(IInstrumentDriver driver, string fileSafeName, string timestamp) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Selmetra", "Data Downloader", driver.Key, fileSafeName + "_" + timestamp);

    /// <summary>
    /// Opens the byte transport a driver's protocol rides on — a serial port, a
    /// USB device, a Bluetooth one or a network address — the driver naming
    /// which by what it declares, and its pacing carried onto it too.
    /// <para>
    /// This is the only place a download differs between the transports: from
    /// here on the protocol sees one <see cref="IByteTransport"/>.
    /// </para>
    /// </summary>
    protected virtual IByteTransport OpenTransport(IInstrumentDriver driver, SerialSettings settings)
    {
        switch (driver.Ident.Transport)
        {
            case InstrumentTransportKind.UsbHid:
                // A HID driver without ids reaches the NotSupportedException catch, which shows a
                // "Not Supported" warning.
                if (driver.Ident.Hid is not { } hid)
                {
                    throw new NotSupportedException(
                        driver.DisplayName + " is declared as a USB HID instrument but carries no vendor and " +
                        "product ids, so there is no device to open.");
                }

                // The serial page's read timeout doubles as the wait for each
                // HID reply, so the person's one timeout setting governs USB
                // too rather than USB silently ignoring it.
                return HidByteTransport.Open(hid.VendorId, hid.ProductId, settings.Timeout);

            case InstrumentTransportKind.BluetoothLe:
                // The check happens on the worker thread, but RunDownloadAsync has already
                // required a selection through HasPortSelected.
                if (SelectedBluetoothDevice is not { } ble)
                {
                    throw new NotSupportedException(
                        driver.DisplayName + " is reached over Bluetooth, but no instrument has been chosen. " +
                        "Press \"Find Instrument\" first.");
                }

                return BleByteTransport.Open(ble.Address, ble.Name, driver.Ident.Pacing);

            case InstrumentTransportKind.WiFiHttp:
                if (driver.Ident.Network is not { } network)
                {
                    throw new NotSupportedException(
                        driver.DisplayName + " is declared as a WiFi instrument but carries no address, " +
                        "so there is nowhere to connect.");
                }

                // Wherever the search found the instrument, or the driver's
                // own address when it has not been searched for.
                return HttpByteTransport.Open(NetworkHost ?? network.Address, network.Port, driver.Ident.Pacing);

            default:
                // Serial and any unlisted transport kind use the on-screen settings snapshot.
                return new SerialByteTransport(settings, driver.Ident.Pacing);
        }
    }

    private void OnStepCompleted(DumpProgress progress)
    {
        // Progress arrives on the worker thread. Steps is bound to the UI, so it must only be
        // changed on the dispatcher thread.
        OnUiThread(() =>
        {
            Steps.Add(new DumpStepStatus(progress.Label, progress.Detail, progress.Failed));
            OnPropertyChanged(nameof(HasSteps));
            OnPropertyChanged(nameof(ShowProgress));
        });
    }

    protected void Report(string message)
    {
        OnUiThread(() => ReportStatus(message));
    }

    protected virtual void OnActivityReported(StepActivity activity)
    {
        Report(activity.ToString());
    }

    protected static void OnUiThread(Action action)
    {
        // With no WPF Application, as under a test host, or when already on the UI thread, the
        // action runs inline. Otherwise Invoke blocks the worker until the UI has run it.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }

    protected virtual Action ReportSuccess(DumpResult result)
    {
        var summary = result.Status switch
        {
            DumpStatus.PartialDump => "Some of the download did not complete. Everything that did arrive has been saved.",
            DumpStatus.ParseIncomplete => "Part of the reply could not be interpreted. The raw data has been saved so nothing is lost.",
            _ => "Download complete."
        };

        ReportStatus(summary + " Saved to " + result.OutputDirectory + ".");

        // The dialog is returned rather than shown, so RunDownloadAsync can display it after
        // resetting its busy state.
        return () => DialogService.ShowDownloadComplete(summary, result.Steps.Count + " step(s) run.", result.OutputDirectory);
    }

    protected virtual string CancelMessage => "Stopping after the current step...";

    protected void Cancel()
    {
        ReportStatus(CancelMessage);
        // Cancellation is cooperative. The current step finishes, then the token stops the next
        // one.
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Applies the driver's declared line settings over the catalog default,
    /// keeping the person's own port and timeout untouched.
    /// </summary>
    private static SerialSettings ApplyDriverLine(SerialSettings defaults, LineSettings line)
    {
        // Port, timeout, DTR/RTS and terminators come from the catalog default. Only baud, data
        // bits, parity and flow come from the driver. Stop bits are always forced to 1.
        var chosen = new SerialSettings
        {
            SerialPort = defaults.SerialPort,
            Timeout = defaults.Timeout,
            DtrEnable = defaults.DtrEnable,
            RtsEnable = defaults.RtsEnable,
            CommandTerminator = defaults.CommandTerminator,
            ResponseTerminator = defaults.ResponseTerminator,
            BaudRate = line.Baud,
            DataBits = line.DataBits,
            StopBits = 1
        };

        // Any parity other than Even or Odd, including values added later, maps to None.
        chosen.Parity = line.Parity switch
        {
            LineParity.Even => ParityOption.Even,
            LineParity.Odd => ParityOption.Odd,
            _ => ParityOption.None
        };
        // Only RTS/CTS flow gives hardware handshake. Every other flow value means none.
        chosen.Handshake = line.Flow == LineFlow.RtsCts
            ? HandshakeOption.RequestToSend
            : HandshakeOption.None;

        return chosen;
    }
}
