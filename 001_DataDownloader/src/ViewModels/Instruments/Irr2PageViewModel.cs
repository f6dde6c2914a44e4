using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataDownloader.Communications.Bluetooth;
using DataDownloader.Models;
using DataDownloader.Services;
using SeldaLin.Drivers;
using SeldaLin.Drivers.Irr2;
using SeldaLin.Dump;

namespace DataDownloader.ViewModels.Instruments;

/// <summary>
/// A page with two ways of getting readings rather than one.
///
/// Either downloads what the meter already holds, between two times, or starts taking readings now. The
/// number of readings received so far is reported as it goes.
/// </summary>
public class Irr2PageViewModel : SerialDumpPageViewModel
{
    /// <summary>
    /// The assumed spacing of stored readings, used to estimate how many a range holds.
    /// </summary>
    private const double RecordIntervalSeconds = 10.2;

    /// <summary>
    /// The assumed time taken to fetch one stored reading.
    /// </summary>
    private const double SecondsPerRead = 2.0;

    /// <summary>
    /// The default range is an hour, ending now.
    /// </summary>
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// Only one activity runs at a time; None is the only state in which either start command is
    /// enabled.
    /// </summary>
    private enum Activity { None, LoggedDownload, LiveCapture }

    private Activity _activity;
    private Irr2Download _download;

    private DateTime _from;
    private DateTime _to;

    /// <summary>
    /// Whether the range has been set, so the driver can be told only when it has, and otherwise leave its
    /// own defaults alone.
    /// </summary>
    private bool _fromChosen;

    /// <summary>
    /// Set together with _fromChosen only by a real change, so the untouched default hour-long
    /// window is never sent to the driver.
    /// </summary>
    private bool _toChosen;

    private double _progressTotal;
    private double _progressValue;
    private string _progressCount = string.Empty;

    public Irr2PageViewModel(
        Device device,
        IDialogService dialogService,
        Action<string> reportStatus,
        IReadOnlyList<Device>? catalog = null,
        IBleDeviceScanner? bluetooth = null)
        : base(device, dialogService, reportStatus, catalog, null, null, bluetooth)
    {
        DownloadLoggedCommand = new AsyncRelayCommand(() => StartAsync(Irr2Download.LoggedData), CanStart);
        StartLiveCommand = new AsyncRelayCommand(() => StartAsync(Irr2Download.LiveReadings), CanStart);
        // Stop applies to live capture only; a stored download is cancelled through the separate
        // CanCancelDownload route.
        StopLiveCommand = new RelayCommand(Cancel, () => _activity == Activity.LiveCapture);

        // Until From or To is set, these only feed the estimate and the controls, not the driver.
        _to = DateTime.Now;
        _from = _to - DefaultWindow;
    }

    private bool CanStart() => HasDriver && _activity == Activity.None && !IsRunning;

    public AsyncRelayCommand DownloadLoggedCommand { get; }

    public AsyncRelayCommand StartLiveCommand { get; }

    public RelayCommand StopLiveCommand { get; }

    /// <summary>
    /// The start of the range to download. Setting any part of it re-fires <c>EstimatedDuration</c>, which
    /// is why the individual components mirror it rather than duplicating it.
    /// </summary>
    public DateTime From
    {
        get => _from;
        set
        {
            if (SetProperty(ref _from, value))
            {
                // Marked chosen only when the value actually changed, so writing back the same
                // time leaves the driver's defaults in force.
                _fromChosen = true;
                AnnounceRangeChanged(nameof(FromDate), nameof(FromHour), nameof(FromMinute), nameof(FromSecond));
            }
        }
    }

    public DateTime To
    {
        get => _to;
        set
        {
            if (SetProperty(ref _to, value))
            {
                _toChosen = true;
                AnnounceRangeChanged(nameof(ToDate), nameof(ToHour), nameof(ToMinute), nameof(ToSecond));
            }
        }
    }

    // The parts the controls edit: a date, and the hour, minute and second of the time.
    public DateTime? FromDate { get => From.Date; set => From = WithDate(_from, value); }

    public DateTime? ToDate { get => To.Date; set => To = WithDate(_to, value); }

    public int FromHour { get => _from.Hour; set => From = WithTime(_from, value, _from.Minute, _from.Second); }
    public int FromMinute { get => _from.Minute; set => From = WithTime(_from, _from.Hour, value, _from.Second); }
    public int FromSecond { get => _from.Second; set => From = WithTime(_from, _from.Hour, _from.Minute, value); }

    public int ToHour { get => _to.Hour; set => To = WithTime(_to, value, _to.Minute, _to.Second); }
    public int ToMinute { get => _to.Minute; set => To = WithTime(_to, _to.Hour, value, _to.Second); }
    public int ToSecond { get => _to.Second; set => To = WithTime(_to, _to.Hour, _to.Minute, value); }

    /// <summary>
    /// A null date from the picker leaves the value as it is rather than clearing it.
    /// </summary>
    private static DateTime WithDate(DateTime current, DateTime? date) => date is { } d ? d.Date + current.TimeOfDay : current;

    /// <summary>
    /// Out-of-range parts are clamped rather than rejected, so typing 75 minutes gives 59, not an
    /// hour's carry into the next.
    /// </summary>
    private static DateTime WithTime(DateTime current, int hour, int minute, int second)
    {
        DateTime date = current.Date;
        date = date.AddHours(Math.Clamp(hour, 0, 23));
        date = date.AddMinutes(Math.Clamp(minute, 0, 59));
        return date.AddSeconds(Math.Clamp(second, 0, 59));
    }

    private void AnnounceRangeChanged(params string[] parts)
    {
        foreach (string part in parts)
        {
            OnPropertyChanged(part);
        }

        // Any change to either end changes the window, so the estimate is always raised with the
        // part names.
        OnPropertyChanged(nameof(EstimatedDuration));
    }

    /// <summary>
    /// What the range will cost, offered before anyone presses the button since an unannounced long
    /// fetch looks indistinguishable from a meter that has stopped responding.
    /// </summary>
    public string EstimatedDuration
    {
        get
        {
            TimeSpan window = To - From;
            if (window <= TimeSpan.Zero)
            {
                return "The 'to' time is not after the 'from' time, so there is nothing to fetch.";
            }

            // Each stored reading costs SecondsPerRead and covers RecordIntervalSeconds, so an
            // hour (3600 s) is about 352 readings and roughly 706 s, shown as "12 minutes".
            TimeSpan estimate = window * (SecondsPerRead / RecordIntervalSeconds);
            // Truncated, so a window shorter than one interval reports 0 readings.
            int records = (int)(window.TotalSeconds / RecordIntervalSeconds);
            return $"That range holds up to about {records:N0} readings and will take roughly {Humanise(estimate)} to download. It runs to the end on its own.";
        }
    }

    public double ProgressTotal
    {
        get => _progressTotal;
        private set => SetProperty(ref _progressTotal, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public string ProgressCount
    {
        get => _progressCount;
        private set => SetProperty(ref _progressCount, value);
    }

    /// <summary>
    /// Cancel is offered only while downloading the stored readings.
    /// </summary>
    public bool CanCancelDownload => _activity == Activity.LoggedDownload;

    protected override string NextStepHint => "Use Live Capture to record new readings, or Stored Readings for ones the meter already holds.";

    public string LoggedDescription =>
        "Downloads the readings the meter already holds, between the times above. Its memory covers about 17 hours and reading is slow — roughly two seconds a reading — so keep the window to what you need. Press Stop at any point to keep what has arrived.";

    public string LiveDescription =>
        "Takes readings from the meter now, about one every five seconds, until you press Stop. Everything captured is saved. Use this when the meter holds nothing worth downloading, which is the usual case unless it has been recording on its own.";

    protected override IInstrumentDriver DriverForDownload() => new Irr2Driver
    {
        Download = _download,
        From = _fromChosen ? From : null,
        To = _toChosen ? To : null,
        Lookback = _fromChosen ? To - From : null,
    };

    protected override void OnBusyChanged()
    {
        // Clearing the activity when the run ends keeps the commands from staying disabled if
        // StartAsync's own reset has not yet happened.
        if (!IsRunning)
        {
            _activity = Activity.None;
        }

        RefreshCommands();
    }

    private static string Humanise(TimeSpan estimate)
    {
        if (estimate.TotalMinutes < 1)
        {
            return "less than a minute";
        }

        // Under an hour is shown in whole minutes, otherwise in hours to one decimal, e.g. 90
        // minutes as "1.5 hours".
        return estimate.TotalHours < 1
            ? $"{estimate.TotalMinutes:N0} minutes"
            : $"{estimate.TotalHours:N1} hours";
    }

    private void RefreshCommands()
    {
        DownloadLoggedCommand.NotifyCanExecuteChanged();
        StartLiveCommand.NotifyCanExecuteChanged();
        StopLiveCommand.NotifyCanExecuteChanged();
    }

    private void SetActivity(Activity activity)
    {
        _activity = activity;
        if (activity == Activity.None)
        {
            // Progress is wiped only on return to None, so a new run starts from an empty bar.
            ProgressTotal = 0;
            ProgressValue = 0;
            ProgressCount = string.Empty;
        }

        OnPropertyChanged(nameof(CanCancelDownload));
        RefreshCommands();
    }

    protected override void OnActivityReported(StepActivity activity) => OnUiThread(() =>
    {
        // Total zero means indeterminate, which is what the bar shows when the expected count is unknown.
        ProgressTotal = activity.IsMeasured ? Math.Max(activity.Expected, activity.Completed) : 0;
        // The total is raised to at least Completed, so the bar never runs past its end when the
        // estimate was low.
        ProgressValue = activity.Completed;

        // Once the count passes the estimate, the "of about" wording is dropped rather than
        // showing 400 of about 352.
        ProgressCount = activity.IsMeasured && activity.Completed <= activity.Expected
            ? $"{activity.Completed:N0} of about {activity.Expected:N0} readings"
            : $"{activity.Completed:N0} readings";
        ReportStatus(ProgressCount);
    });

    /// <summary>
    /// A range that held nothing is reported as such rather than as a quietly empty export.
    /// </summary>
    protected override Action ReportSuccess(DumpResult result)
    {
        // A read failure gives -1, which is not 0, so an unreadable file falls through to the
        // ordinary success report.
        if (_download == Irr2Download.LoggedData && CountRecords(result) == 0)
        {
            string message =
                $"No stored readings were found between {From:g} and {To:g}.\n\n" +
                "The meter's memory holds about 17 hours, so anything older has been overwritten. If its clock has been reset since the readings were taken, they cannot be found by time at all — take a live capture instead.";

            ReportStatus($"No stored readings between {From:g} and {To:g}.");
            return () => DialogService.ShowInformation(message, "No Readings In That Range");
        }

        return base.ReportSuccess(result);
    }

    private static int CountRecords(DumpResult result)
    {
        // Counts rows in the exported log file under the output directory; a missing file counts
        // as no readings.
        string path = System.IO.Path.Combine(result.OutputDirectory, "csv", "log_records.csv");
        if (!System.IO.File.Exists(path))
        {
            return 0;
        }

        try
        {
            int count = 0;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                if (line.Length > 0)
                {
                    count++;
                }
            }

            // One non-empty line is the header, so it is taken off; a header-only file gives 0.
            return Math.Max(0, count - 1);
        }
        catch (System.IO.IOException)
        {
            return -1;
        }
    }

    private async Task StartAsync(Irr2Download download)
    {
        // Set before the driver is built, since DriverForDownload reads _download.
        _download = download;
        SetActivity(download == Irr2Download.LiveReadings ? Activity.LiveCapture : Activity.LoggedDownload);
        try
        {
            await RunDownloadAsync(DriverForDownload());
        }
        finally
        {
            // Runs even when the download throws or is cancelled, so the page always returns to
            // idle.
            SetActivity(Activity.None);
        }
    }
}
