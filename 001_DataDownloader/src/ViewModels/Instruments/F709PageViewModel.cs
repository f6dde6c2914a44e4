/*
 * View model for an instrument page with two actions: reading the stored logs, and a live monitor
 * that runs until it is stopped. Both run through the base RunDownloadAsync with a driver built
 * from _download. A private activity value, changed only by SetActivity, blocks both start
 * commands while either action runs and enables Stop only during live capture. OnBusyChanged
 * clears that value whenever the base page goes idle.
 */
using DataDownloader.Models;
using DataDownloader.Services;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F709;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataDownloader.ViewModels.Instruments
{
    /// <summary>The 709H's page.</summary>
    public class F709PageViewModel : SerialDumpPageViewModel
    {
        private Activity _activity = Activity.None;
        /// <summary>
        /// The kind given to the next driver that is built; StartAsync sets it just before each
        /// run.
        /// </summary>
        private F709Download _download = F709Download.HartLogs;

        public F709PageViewModel(
            Device device,
            IDialogService dialogService,
            Action<string> reportStatus,
            IReadOnlyList<Device>? catalog = null)
            : base(device, dialogService, reportStatus, catalog)
        {
            DownloadLoggedCommand = new AsyncRelayCommand(() => StartAsync(F709Download.HartLogs), CanStart);
            StartLiveCommand = new AsyncRelayCommand(() => StartAsync(F709Download.LiveMonitor), CanStart);
            // Enabled only while the live monitor runs.
            StopLiveCommand = new RelayCommand(Cancel, () => _activity == Activity.LiveCapture);
        }

        public AsyncRelayCommand DownloadLoggedCommand { get; }
        public AsyncRelayCommand StartLiveCommand { get; }
        public RelayCommand StopLiveCommand { get; }

        public string LoggedDescription =>
            "Reads the HART data log and configuration log stored on the instrument. The 709H can only record these while " +
            "a HART transmitter is connected, so a meter used on its own has nothing stored.";

        public string LiveDescription =>
            "Records the reading shown on the meter once a second until you press Stop. Works in every mode with no HART " +
            "transmitter attached — in the source and simulate modes it records the setpoint. Set the mode on the meter " +
            "before starting.";

        /// <summary>Read by the progress row, whose Cancel button is all a short download of stored logs has.</summary>
        public bool CanCancelDownload => _activity == Activity.LoggedDownload;

        /// <summary>
        /// Does not read IsRunning; the activity alone keeps two actions from overlapping.
        /// </summary>
        private bool CanStart() => HasDriver && _activity == Activity.None;

        protected override IInstrumentDriver DriverForDownload()
            => new F709Driver { Download = _download };

        /// <summary>
        /// The finally returns to None even when the download throws, so both start commands are
        /// enabled again.
        /// </summary>
        private async Task StartAsync(F709Download download)
        {
            _download = download;
            // Any kind other than LiveMonitor counts as a logged download, so its Cancel button is
            // shown.
            SetActivity(download == F709Download.LiveMonitor ? Activity.LiveCapture : Activity.LoggedDownload);
            try
            {
                await RunDownloadAsync(DriverForDownload());
            }
            finally
            {
                SetActivity(Activity.None);
            }
        }

        protected override void OnBusyChanged()
        {
            base.OnBusyChanged();
            // Only going idle clears the activity; going busy leaves it as it is.
            if (!IsRunning)
            {
                SetActivity(Activity.None);
            }
        }

        /// <summary>
        /// Every change re-queries all three commands and raises CanCancelDownload.
        /// </summary>
        private void SetActivity(Activity activity)
        {
            _activity = activity;
            OnPropertyChanged(nameof(CanCancelDownload));
            DownloadLoggedCommand.NotifyCanExecuteChanged();
            StartLiveCommand.NotifyCanExecuteChanged();
            StopLiveCommand.NotifyCanExecuteChanged();
        }

        private enum Activity
        {
            None,
            LoggedDownload,
            LiveCapture,
        }
    }
}
