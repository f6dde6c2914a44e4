// Stand-in: a simulated 123B/124B/125B ScopeMeter for F125BDriver, as no instrument is attached to the
// build machines. It keeps what its screen shows, the snapshot it holds and the recordings in its
// memory locations; it answers the driver's HTTP requests from them (on ASP.NET Core's own server) and
// keeps its memory as files that FubarDev.FtpServer serves, on the address the caller gives it.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Instruments;

/// <summary>A trace of the waveform on the screen.</summary>
public sealed record ScopeTrace(string Channel, string Unit, IReadOnlyList<decimal> Samples);

/// <summary>A reading on the screen.</summary>
public sealed record ScopeReading(string Channel, string Function, decimal Value, string Unit);

/// <summary>What the screen shows: its image, the waveform (samples <c>Interval</c> seconds apart), the setup and the readings.</summary>
public sealed record ScopeScreen(
    byte[] Image, decimal Interval, IReadOnlyList<ScopeTrace> Traces, IReadOnlyList<(string Name, string Value)> Setup, IReadOnlyList<ScopeReading> Readings);

/// <summary>
/// A recorded channel: its unit, the seconds between points, its rows as the instrument stores them
/// (<c>min,max</c> for scope, <c>time,reading,min,max</c> for meter) and how many parts hold them.
/// </summary>
public sealed record StoredChannel(string Channel, string Unit, decimal Interval, IReadOnlyList<string> Rows, int Parts = 1);

/// <summary>A recording in a memory location.</summary>
public sealed record StoredRecording(int Slot, string Name, bool Meter, IReadOnlyList<StoredChannel> Channels);

/// <summary>A simulated ScopeMeter answering HTTP and FTP on the address it is given.</summary>
public sealed class F125BInstrument : IDisposable
{
    private readonly string _memory = Directory.CreateTempSubdirectory("f125b-memory-").FullName;
    private readonly SortedDictionary<int, StoredRecording> _recordings = [];
    private readonly Stopwatch _running = Stopwatch.StartNew();
    private readonly WebApplication _http;
    private readonly ServiceProvider _ftp;

    /// <param name="httpPort">0 takes any free port, as does <paramref name="ftpPort"/>.</param>
    public F125BInstrument(string address, int httpPort = 0, int ftpPort = 0)
    {
        WriteIndex();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://{address}:{httpPort}");
        builder.Logging.ClearProviders();
        _http = builder.Build();
        _http.MapGet("/api/identity", () => Json(new { model = Model, serial = Serial, firmware = Firmware }));
        _http.MapGet("/api/snapshot/{part}", SnapshotPart);
        _http.MapGet("/api/live", () => Json(new { time = Stamp(Clock), readings = Shown().Select(Reading) }));
        _http.MapPost("/api/snapshot/trigger", Trigger);
        _http.MapFallback(() => Refuse("input correct command"));
        _http.StartAsync().GetAwaiter().GetResult();
        HttpPort = new Uri(_http.Urls.First()).Port;

        var services = new ServiceCollection();
        services.Configure<DotNetFileSystemOptions>(options => options.RootPath = _memory);
        services.Configure<FtpServerOptions>(options => (options.ServerAddress, options.Port) = (address, ftpPort));
        services.AddFtpServer(ftp => ftp.UseDotNetFileSystem().EnableAnonymousAuthentication());
        // Any password will do for the anonymous login.
        services.AddSingleton<IAnonymousPasswordValidator, NoValidation>();
        _ftp = services.BuildServiceProvider();
        _ftp.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        FtpPort = _ftp.GetRequiredService<IFtpServer>().Port;
    }

    public int HttpPort { get; }

    public int FtpPort { get; }

    public string Model { get; init; } = "SELMETRA 125B";

    public string Serial { get; init; } = string.Empty;

    public string Firmware { get; init; } = string.Empty;

    /// <summary>Its clock's reading when it was switched on; it runs from there.</summary>
    public DateTime ClockStart { get; init; } = new(2001, 1, 1);

    public DateTime Clock => ClockStart + _running.Elapsed;

    public required ScopeScreen Screen { get; set; }

    public bool ChannelBOn { get; set; }

    /// <summary>The snapshot it holds; null until one is taken.</summary>
    public ScopeScreen? Snapshot { get; set; }

    /// <summary>Busy with something that stops it taking a snapshot.</summary>
    public bool Busy { get; set; }

    /// <summary>Saves a recording in its memory location, replacing what was there.</summary>
    public void Store(StoredRecording recording)
    {
        _recordings[recording.Slot] = recording;
        string folder = Path.Combine(_memory, "internal", recording.Slot.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        foreach (var channel in recording.Channels)
        {
            string head = $"unit={channel.Unit};interval={channel.Interval.ToString(CultureInfo.InvariantCulture)}\n"
                + (recording.Meter ? "time,reading,min,max" : "min,max") + "\n";
            int size = (channel.Rows.Count + channel.Parts - 1) / channel.Parts;
            for (int part = 0; part < channel.Parts; part++)
            {
                File.WriteAllText(
                    Path.Combine(folder, $"{channel.Channel}_{part + 1}.csv"),
                    head + string.Concat(channel.Rows.Skip(part * size).Take(size).Select(row => row + "\n")));
            }
        }

        WriteIndex();
    }

    public void Dispose()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        _http.StopAsync(timeout.Token).GetAwaiter().GetResult();
        _ftp.GetRequiredService<IFtpServerHost>().StopAsync(timeout.Token).GetAwaiter().GetResult();
        _ftp.Dispose();
        ((IDisposable)_http).Dispose();
        Directory.Delete(_memory, recursive: true);
    }

    private IResult SnapshotPart(string part) => Snapshot is not { } shot
        ? Refuse("no snapshot has been taken")
        : part switch
        {
            "screen" => Results.Bytes(shot.Image, "image/png"),
            "waveform" => Json(new
            {
                interval = shot.Interval,
                channels = shot.Traces.Select(trace => new { name = trace.Channel, unit = trace.Unit, samples = trace.Samples }),
            }),
            "setup" => Json(shot.Setup.ToDictionary(setting => setting.Name, setting => setting.Value)),
            "readings" => Json(new { readings = shot.Readings.Select(Reading) }),
            _ => Refuse("input correct command"),
        };

    private IResult Trigger()
    {
        if (Busy)
        {
            return Json(new { accepted = false, clock = Stamp(Clock) });
        }

        var taken = Clock;
        Snapshot = Screen;
        return Json(new { accepted = true, timestamp = Stamp(taken), clock = Stamp(Clock) });
    }

    /// <summary>Channel B's readings only while B is on.</summary>
    private IEnumerable<ScopeReading> Shown() => Screen.Readings.Where(reading => ChannelBOn || reading.Channel != "B");

    private void WriteIndex()
    {
        Directory.CreateDirectory(Path.Combine(_memory, "internal"));
        File.WriteAllText(Path.Combine(_memory, "internal", "index.csv"), "slot,name,kind,channels\n" + string.Concat(_recordings.Values.Select(
            recording => $"{recording.Slot},{recording.Name},{(recording.Meter ? "meter" : "scope")},{string.Join(' ', recording.Channels.Select(channel => channel.Channel))}\n")));
    }

    private static object Reading(ScopeReading reading) =>
        new { channel = reading.Channel, function = reading.Function, value = reading.Value, unit = reading.Unit };

    private static string Stamp(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");

    private static IResult Refuse(string description) => Results.Text(
        JsonSerializer.Serialize(new Dictionary<string, string> { ["error description"] = description }), "application/json", statusCode: 500);
}
