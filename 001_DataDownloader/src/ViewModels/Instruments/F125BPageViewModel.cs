/*
 * View model for an instrument page with four actions: download the snapshot, record live
 * readings, take a new snapshot over the serial link, and download every saved recording over the
 * network. A private Activity value records which action is running. SetActivity changes it and
 * re-queries every command, so CanStart allows only one action at a time and Stop is enabled only
 * during live capture. Snapshot and live capture run through the base RunDownloadAsync with a
 * driver built from _download. The trigger and the recordings download each run on a background
 * task under a new _cancellation source, which they dispose and clear when they end.
 */
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;
using SeldaLin;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F125B;
using SeldaLin.Transport;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DataDownloader.ViewModels.Instruments
{
    public class F125BPageViewModel : SerialDumpPageViewModel
    {
        /// <summary>
        /// The running action. Only None lets CanStart allow a new one, and it is changed only
        /// through SetActivity so that the commands are re-queried.
        /// </summary>
        private Activity _activity = Activity.None;
        /// <summary>
        /// The download kind that DriverForDownload gives the next driver it builds; StartAsync
        /// sets it just before the build.
        /// </summary>
        private F125BDownload _download = F125BDownload.Snapshot;
        /// <summary>
        /// Progress bar range and position for the recordings download, set by OnRecordingProgress
        /// and reset to zero whenever the activity returns to None.
        /// </summary>
        private double _progressTotal;
        private double _progressValue;

        /// <summary>
        /// Shown in the confirmation dialog before a trigger; answering no leaves the instrument
        /// untouched.
        /// </summary>
        public const string TriggerQuestion =
            "Tell the instrument to make what it is showing now its latest snapshot?\n\n" +
            "This replaces the snapshot currently on the instrument, including one saved with the SAVE key that has not been " +
            "downloaded yet.\n\n" +
            "It does not change the data sets stored in the instrument's memory locations or on its SD card.";

        private string _triggerStatus = string.Empty;

        private string _recordingsStatus = string.Empty;
        /// <summary>
        /// The "n of m channels" label under the progress bar, empty outside a recordings download.
        /// </summary>
        private string _progressCount = string.Empty;

        public F125BPageViewModel(
            Device device,
            IDialogService dialogService,
            Action<string> reportStatus,
            IReadOnlyList<Device>? catalog = null)
            : base(device, dialogService, reportStatus, catalog)
        {
            // Snapshot and live capture share StartAsync and differ only in the download kind;
            // every start command uses the same CanStart guard.
            DownloadSnapshotCommand = new AsyncRelayCommand(() => StartAsync(F125BDownload.Snapshot), CanStart);
            StartLiveCommand = new AsyncRelayCommand(() => StartAsync(F125BDownload.LiveCapture), CanStart);
            DownloadRecordingsCommand = new AsyncRelayCommand(DownloadRecordingsAsync, CanStart);
            // Calls the inherited Cancel and is enabled only during live capture; snapshot and
            // recording downloads are cancelled from the progress row instead.
            StopLiveCommand = new RelayCommand(Cancel, () => _activity == Activity.LiveCapture);
            TakeSnapshotCommand = new AsyncRelayCommand(TakeSnapshotAsync, CanStart);
        }

        public AsyncRelayCommand DownloadSnapshotCommand { get; }
        public AsyncRelayCommand StartLiveCommand { get; }
        public RelayCommand StopLiveCommand { get; }
        public AsyncRelayCommand DownloadRecordingsCommand { get; }
        public AsyncRelayCommand TakeSnapshotCommand { get; }

        public string SnapshotDescription =>
            "Downloads the instrument's snapshot: its screen image, waveform, setup and meter readings, frozen together. " +
            "Press \"Take Snapshot Now\" above first — until a snapshot has been taken there is nothing here to download.";

        public string LiveDescription =>
            "Records the readings shown on the instrument once a second until you press Stop. Both channels are recorded " +
            "when channel B is on. Nothing is saved on the instrument itself, so this works whether or not anything has ever " +
            "been stored on it.";

        public string TriggerDescription =>
            "Tells the instrument to make what it is showing now its latest snapshot, so it can be downloaded below. This " +
            "replaces the snapshot already on the instrument — it does not touch the data sets saved in its memory locations.";

        public string SavedDataDescription =>
            "Downloads every recording held in the instrument's 20 memory locations, as one CSV per channel. Waveform " +
            "recordings hold more points than a spreadsheet will open, so each row covers several of them, keeping the " +
            "highest and lowest reading in each — the count and the grouping are saved beside the data. Meter recordings " +
            "come down as one row per logged interval, with its reading, minimum and maximum.";

        public string RecordingsStatus
        {
            get => _recordingsStatus;
            // HasRecordingsStatus is derived from this text, so it is raised only when the text
            // actually changes.
            private set { if (SetProperty(ref _recordingsStatus, value)) { OnPropertyChanged(nameof(HasRecordingsStatus)); } }
        }

        public bool HasRecordingsStatus => RecordingsStatus.Length > 0;

        public double ProgressTotal
        {
            get => _progressTotal;
            protected set => SetProperty(ref _progressTotal, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            protected set => SetProperty(ref _progressValue, value);
        }

        public string ProgressCount
        {
            get => _progressCount;
            protected set => SetProperty(ref _progressCount, value);
        }

        public string TriggerStatus
        {
            get => _triggerStatus;
            private set { if (SetProperty(ref _triggerStatus, value)) { OnPropertyChanged(nameof(HasTriggerStatus)); } }
        }

        public bool HasTriggerStatus => TriggerStatus.Length > 0;

        /// <summary>Read by the progress row, whose Cancel button is all a snapshot download has.</summary>
        public bool CanCancelDownload => _activity is Activity.SnapshotDownload or Activity.RecordingDownload;

        /// <summary>A recording download is stopped rather than cancelled, since it keeps whatever it has already read.</summary>
        public string DownloadStopLabel => _activity == Activity.RecordingDownload ? "Stop" : "Cancel";

        protected override string NextStepHint => "Choose what to download from the cards below.";

        /// <summary>
        /// Needs a driver and no action or search in progress. It is re-evaluated whenever SetActivity
        /// raises the commands' change notifications.
        /// </summary>
        private bool CanStart() => HasDriver && _activity == Activity.None && !IsRunning;

        /// <summary>
        /// A new driver is built each time so it carries the current _download; after
        /// StartLiveCommand, for example, it gets LiveCapture.
        /// </summary>
        protected override IInstrumentDriver DriverForDownload()
            => new F125BDriver { Download = _download };

        /// <summary>
        /// The finally returns the activity to None even if RunDownloadAsync throws, so the
        /// commands are enabled again.
        /// </summary>
        private async Task StartAsync(F125BDownload download)
        {
            _download = download;
            // Any kind other than LiveCapture counts as a snapshot download, which makes
            // CanCancelDownload true and the stop label "Cancel".
            SetActivity(download == F125BDownload.LiveCapture ? Activity.LiveCapture : Activity.SnapshotDownload);
            try
            {
                await RunDownloadAsync(DriverForDownload());
            }
            finally
            {
                SetActivity(Activity.None);
            }
        }

        private async Task TakeSnapshotAsync()
        {
            // Read once, so the background lambda uses the same driver that was checked for null
            // here.
            IInstrumentDriver? driver = Driver;
            if (driver is null)
            {
                return;
            }

            // Declining returns before the ReportStatus call at the end, so "Left unchanged."
            // appears only in the page's trigger status.
            if (!DialogService.Confirm(TriggerQuestion, "Take a Snapshot?"))
            {
                TriggerStatus = "Left unchanged.";
                return;
            }

            // This trigger's own source. Its token goes to both the clock and Task.Run, and the
            // finally below disposes it.
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            RealClock clock = new(token);

            SetActivity(Activity.TakingSnapshot);
            // Marks the page busy so that CanStart stays false for every start command while the
            // trigger runs.
            IsRunning = true;
            TriggerStatus = "Asking the instrument for a snapshot...";

            try
            {
                // The serial exchange runs off the UI thread, and the using statement disposes the
                // transport when the lambda returns or throws.
                TriggerResult result = await Task.Run(() =>
                {
                    using IByteTransport transport = OpenTransport(driver, SerialSettings.ToSettings());
                    return F125BTrigger.Take(transport, clock, driver.Ident.Pacing);
                }, token);

                // The property pattern also treats a null result as a refusal. An accepted result
                // with a timestamp shows the time from SnapshotTaken, built from the instrument
                // clock and the stamp, in the general date/time format; an accepted result without
                // one gets the plain message.
                TriggerStatus = result is { Accepted: true }
                    ? result.Timestamp is { } stamp
                        ? $"Snapshot taken at {F125BDriver.SnapshotTaken(result.InstrumentClock, stamp):G}. Press Get Snapshot to download it."
                        : "Snapshot taken. Press Get Snapshot to download it."
                    : "The instrument refused to take a snapshot.";
            }
            catch (OperationCanceledException)
            {
                TriggerStatus = "Stopped.";
            }
            catch (Exception ex) when (ex is ProtoException or IOException)
            {
                // Only protocol and I/O failures are caught here, as both a status and a warning
                // dialog; any other exception propagates after the finally runs.
                TriggerStatus = "Could not reach the instrument: " + ex.Message;
                DialogService.ShowWarning(ex.Message, "Communication Problem");
            }
            finally
            {
                // Runs for success, cancellation and failure alike, so the page always returns to
                // idle and the source is released.
                IsRunning = false;
                SetActivity(Activity.None);
                _cancellation?.Dispose();
                _cancellation = null;
            }

            // Reached after success, cancellation or a communication failure, and reports the
            // final trigger status to the application's status line.
            ReportStatus(TriggerStatus);
        }

        /// <summary>Reads every recording the instrument holds and saves them to a folder on the computer.</summary>
        private async Task DownloadRecordingsAsync()
        {
            // Needs the F125B driver itself; with any other driver, or none, the method returns
            // before touching page state.
            if (Driver is not F125BDriver driver)
            {
                return;
            }

            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;

            SetActivity(Activity.RecordingDownload);
            IsRunning = true;
            RecordingsStatus = string.Empty;
            ReportStatus($"Reading saved data from {Device.Name}...");

            // These build the output folder name: spaces in the device name become underscores
            // ("Bench Meter" becomes "Bench_Meter"), and the invariant timestamp is digits only,
            // as year-month-day, an underscore, then 24-hour time.
            string fileSafeName = Device.Name.Replace(' ', '_');
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // May be null, so every use below goes through ?. It goes to the application's log folder.
            SessionLog? log = SessionLog.Open(Device.Name, null);

            try
            {
                // Only a Wi-Fi HTTP transport asks for an address. Any other transport, or a
                // cancelled picker, gives null and returns, and the finally still resets the page
                // and disposes the log.
                NetworkEndpoint? endpoint = driver.Ident.Transport == InstrumentTransportKind.WiFiHttp
                    ? DialogService.PickNetworkAddress()
                    : null;
                if (endpoint is null)
                {
                    return;
                }

                // The progress row, with its Stop, shows while the recordings come down, and no
                // earlier download's steps with it.
                Steps.Clear();
                OnPropertyChanged(nameof(HasSteps));
                IsDownloading = true;

                string destination = DownloadDestination(driver, fileSafeName, timestamp);
                log?.Header(AppVersion.Display, Device.Name, [("Address", endpoint.Address), ("Folder", destination)]);

                // Runs the recording download on a background task with the page's token, and it
                // reports each step back through OnRecordingProgress.
                RecordingDownloadResult result = await Task.Run(
                    () => ScopeMeterRecordingDownload.Run(endpoint.Address, destination, Device.Name, log, token, OnRecordingProgress),
                    token);

                OnUiThread(() =>
                {
                    DialogService.ShowDownloadComplete(result.Summary, result.Detail, result.OutputDirectory);
                });

                log?.Finished("Complete", result.OutputDirectory);
            }
            catch (OperationCanceledException)
            {
                // The stop is logged as an InvalidOperationException, so the log holds an error
                // entry before it finishes as "Stopped".
                ReportStatus("Stopped. The recordings already downloaded will be saved where they went.");
                log?.Error(new InvalidOperationException("The download was stopped by the user."));
                log?.Finished("Stopped", null);
            }
            catch (IOException ex)
            {
                ReportStatus("Could not save the data to disk.");
                OnUiThread(() => DialogService.ShowError(ex.Message, "File Save Error"));
                log?.Error(ex);
                log?.Finished("Failed", null);
            }
            catch (Exception ex) when (ex is ProtoException or SocketException)
            {
                ReportStatus("Could not download from the instrument at this address.");
                OnUiThread(() => DialogService.ShowWarning(ex.Message, "Communication Problem"));
                log?.Error(ex);
                log?.Finished("Failed", null);
            }
            finally
            {
                // Runs on every exit, including the early return when no address is chosen, so
                // busy flags, activity, log and source are always cleared.
                IsRunning = false;
                IsDownloading = false;
                SetActivity(Activity.None);
                log?.Dispose();
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }

        /// <summary>
        /// Called from the background download, so every property change is passed through
        /// OnUiThread. The count names the channel being worked on, capped at the total: completed
        /// 2 of 5 shows "3 of 5 channels", 5 of 5 shows "5 of 5 channels", and a total of 0 shows
        /// nothing.
        /// </summary>
        private void OnRecordingProgress(int completed, int total, string message)
        {
            OnUiThread(() =>
            {
                ProgressTotal = total;
                ProgressValue = completed;
                ProgressCount = total > 0 ? $"{Math.Min(completed + 1, total)} of {total} channels" : string.Empty;
                RecordingsStatus = message;
                ReportStatus(message);
            });
        }

        /// <summary>Stopping a recording download keeps the recordings already saved.</summary>
        protected override string CancelMessage =>
            _activity == Activity.RecordingDownload
                ? "Stopping. The recordings already downloaded will be saved..."
                : base.CancelMessage;

        /// <summary>
        /// If the base page goes idle by any route, the activity is cleared too, so the commands
        /// cannot stay disabled; going busy re-queries them too, since CanStart reads IsRunning.
        /// </summary>
        protected override void OnBusyChanged()
        {
            base.OnBusyChanged();
            // While running, this reapplies the current activity only to raise the notifications
            // again; when idle, it forces None, which also resets the progress values.
            SetActivity(IsRunning ? _activity : Activity.None);
        }

        /// <summary>
        /// Moving to None clears the progress values. Every call then raises both derived
        /// properties and re-queries all five commands.
        /// </summary>
        private void SetActivity(Activity activity)
        {
            if (activity == Activity.None)
            {
                ProgressTotal = 0;
                ProgressValue = 0;
                ProgressCount = string.Empty;
            }

            _activity = activity;
            OnPropertyChanged(nameof(CanCancelDownload));
            OnPropertyChanged(nameof(DownloadStopLabel));
            DownloadSnapshotCommand.NotifyCanExecuteChanged();
            StartLiveCommand.NotifyCanExecuteChanged();
            StopLiveCommand.NotifyCanExecuteChanged();
            TakeSnapshotCommand.NotifyCanExecuteChanged();
            DownloadRecordingsCommand.NotifyCanExecuteChanged();
        }

        private enum Activity
        {
            None,
            SnapshotDownload,
            LiveCapture,
            TakingSnapshot,
            RecordingDownload,
        }
    }
}
