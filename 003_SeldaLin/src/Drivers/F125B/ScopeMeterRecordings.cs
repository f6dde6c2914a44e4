using System.Globalization;
using System.Text;
using SeldaLin.Decode;

namespace SeldaLin.Drivers.F125B;

/// <summary>What a memory location holds.</summary>
public enum ScopeMeterRecordingKind
{
    /// <summary>A waveform, kept as an envelope: a minimum and a maximum sample per point.</summary>
    Scope,

    /// <summary>A reading logged on a timed interval, with its minimum and maximum over each interval.</summary>
    Meter,
}

/// <summary>A memory location in use, as the instrument's index lists it.</summary>
/// <param name="Slot">The location's number on the instrument.</param>
/// <param name="Name">The name the recording was saved under.</param>
/// <param name="Channels">The channels recorded, each read into a table of its own.</param>
public sealed record ScopeMeterMemorySlot(int Slot, string Name, ScopeMeterRecordingKind Kind, IReadOnlyList<string> Channels);

/// <summary>
/// Reads the recordings in the instrument's memory locations over its file transfer, in the layout
/// <see cref="F125BDriver"/> gives, into one table per channel.
/// </summary>
public static class ScopeMeterRecordings
{
    private const string IndexPath = "/internal/index.csv";

    /// <summary>The most rows a spreadsheet opens, less its header; a longer scope recording puts several points in a row.</summary>
    private const int MaxRows = 1_048_575;

    /// <summary>The locations in use, in the index's order; none when nothing is stored.</summary>
    /// <exception cref="ProtoException">The index cannot be read.</exception>
    public static IReadOnlyList<ScopeMeterMemorySlot> ReadIndex(IScopeMeterFileSource files)
    {
        ArgumentNullException.ThrowIfNull(files);
        string[] lines = Lines(files.ReadFile(IndexPath), IndexPath);
        return lines.Skip(1).Select(line => Slot(line.Split(','), line)).ToArray();
    }

    /// <summary>How many channels the locations hold together, each read on its own.</summary>
    public static int ChannelsToRead(IReadOnlyList<ScopeMeterMemorySlot> slots) => slots.Sum(slot => slot.Channels.Count);

    /// <summary>
    /// One table per channel of <paramref name="slot"/>, named for the location, its name and the
    /// channel. A channel is announced as its read starts, and each of its parts as that part's does.
    /// </summary>
    /// <exception cref="ProtoException">A channel is missing, or a part of it cannot be read or decoded.</exception>
    public static IReadOnlyList<DecodedSession> ReadRecording(
        IScopeMeterFileSource files, ScopeMeterMemorySlot slot,
        Action<string> onChannelReadStarted, Action<string, int, int> onPartStarted)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(slot);
        string folder = "/internal/" + slot.Slot.ToString(CultureInfo.InvariantCulture);
        IReadOnlyList<string> names = files.ListFiles(folder).Select(Path.GetFileName).OfType<string>().ToArray();
        string columns = slot.Kind == ScopeMeterRecordingKind.Meter ? "time,reading,min,max" : "min,max";
        var sessions = new List<DecodedSession>();
        foreach (string channel in slot.Channels)
        {
            onChannelReadStarted(channel);
            string[] parts = Parts(names, channel, folder);
            string settings = string.Empty;
            var rows = new List<string[]>();
            for (int part = 0; part < parts.Length; part++)
            {
                onPartStarted(channel, part + 1, parts.Length);
                string path = folder + "/" + parts[part];
                string[] lines = Lines(files.ReadFile(path), path);
                if (lines.Length < 2 || lines[1] != columns)
                {
                    throw ProtoException.Malformed($"{path} does not hold the columns {columns}");
                }

                // Every part repeats the settings; the first part's are kept.
                settings = part == 0 ? lines[0] : settings;
                rows.AddRange(lines.Skip(2).Select(line => line.Split(',')));
            }

            var table = new Table(slot, channel, folder + "/" + channel, Settings(settings, folder + "/" + parts[0]), rows);
            sessions.Add(slot.Kind == ScopeMeterRecordingKind.Meter ? MeterTable(table) : ScopeTable(table));
        }

        return sessions;
    }

    /// <summary>The table listing every location in use, marking those not downloaded.</summary>
    public static DecodedSession Index(IReadOnlyList<ScopeMeterMemorySlot> slots, IReadOnlyCollection<int> missing) => new()
    {
        Kind = "memory_index",
        Columns = ["slot", "name", "kind", "channels", "downloaded"],
        Rows = slots.Select(slot => (IReadOnlyList<DecodedCell>)[
            new DecodedCell(slot.Slot), new DecodedCell(slot.Name), new DecodedCell(slot.Kind.ToString().ToLowerInvariant()),
            new DecodedCell(string.Join(' ', slot.Channels)), new DecodedCell(missing.Contains(slot.Slot) ? "no" : "yes")]).ToArray(),
    };

    private static ScopeMeterMemorySlot Slot(string[] fields, string line) =>
        fields.Length == 4 && int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out int slot)
            && Enum.TryParse(fields[2], ignoreCase: true, out ScopeMeterRecordingKind kind) && Enum.IsDefined(kind)
            ? new ScopeMeterMemorySlot(slot, fields[1], kind, fields[3].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            : throw ProtoException.Malformed($"the memory index line \"{line}\" is not slot,name,kind,channels");

    /// <summary>The channel's files, part 1 first; every part from 1 on must be there.</summary>
    private static string[] Parts(IReadOnlyList<string> names, string channel, string folder)
    {
        var parts = names
            .Select(name => (Name: name, Number: name.StartsWith(channel + "_", StringComparison.Ordinal) && name.EndsWith(".csv", StringComparison.Ordinal)
                && int.TryParse(name[(channel.Length + 1)..^4], NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? number : 0))
            .Where(part => part.Number > 0)
            .OrderBy(part => part.Number)
            .ToArray();
        if (parts.Length == 0 || parts[^1].Number != parts.Length)
        {
            throw ProtoException.Malformed($"{folder} does not hold every part of channel {channel}");
        }

        return parts.Select(part => part.Name).ToArray();
    }

    private static Dictionary<string, string> Settings(string line, string path)
    {
        var settings = line.Split(';').Select(pair => pair.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
        return settings.ContainsKey("unit") && settings.ContainsKey("interval")
            ? settings
            : throw ProtoException.Malformed($"{path} does not open with unit=...;interval=...");
    }

    /// <summary>The envelope, grouped so the rows fit a spreadsheet: each row keeps its points' lowest minimum and highest maximum.</summary>
    private static DecodedSession ScopeTable(Table table)
    {
        decimal interval = table.Number(table.Settings["interval"]);
        var points = table.Rows.Select(row => table.Fields(row, 2)).Select(row => (Min: table.Number(row[0]), Max: table.Number(row[1]))).ToArray();
        int perRow = Math.Max(1, (points.Length + MaxRows - 1) / MaxRows);
        return table.Session(
            ["time_s", "min", "max"],
            points.Chunk(perRow).Select((group, index) => (IReadOnlyList<DecodedCell>)[
                new DecodedCell(index * perRow * interval), new DecodedCell(group.Min(point => point.Min)), new DecodedCell(group.Max(point => point.Max))]),
            ("points", points.Length), ("points_per_row", perRow));
    }

    private static DecodedSession MeterTable(Table table) => table.Session(
        ["time", "reading", "min", "max"],
        table.Rows.Select(row => table.Fields(row, 4)).Select(row => (IReadOnlyList<DecodedCell>)[
            new DecodedCell(table.Time(row[0])), new DecodedCell(table.Number(row[1])), new DecodedCell(table.Number(row[2])), new DecodedCell(table.Number(row[3]))]),
        ("readings", table.Rows.Count));

    private static string[] Lines(byte[] file, string path)
    {
        string[] lines = Encoding.UTF8.GetString(file).Replace("\r", string.Empty).TrimEnd('\n').Split('\n');
        return lines[0].Length > 0 ? lines : throw ProtoException.Malformed($"{path} is empty");
    }

    /// <summary>One channel's rows as read, and what makes them a table.</summary>
    private sealed record Table(ScopeMeterMemorySlot Slot, string Channel, string Path, Dictionary<string, string> Settings, List<string[]> Rows)
    {
        public string[] Fields(string[] row, int count) =>
            row.Length == count ? row : throw ProtoException.Malformed($"a row of {Path} has {row.Length} fields, not {count}");

        public decimal Number(string text) =>
            decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value)
                ? value
                : throw ProtoException.Malformed($"\"{text}\" in {Path} is not a number");

        public string Time(string text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
                ? time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                : throw ProtoException.Malformed($"\"{text}\" in {Path} is not a time");

        public DecodedSession Session(string[] columns, IEnumerable<IReadOnlyList<DecodedCell>> rows, params (string Name, int Value)[] counts) => new()
        {
            Kind = $"{Slot.Slot:00}_{Slot.Name}_{Channel}",
            Columns = columns,
            Rows = rows.ToArray(),
            Attributes = new Dictionary<string, string>
            {
                ["slot"] = Slot.Slot.ToString(CultureInfo.InvariantCulture),
                ["name"] = Slot.Name,
                ["channel"] = Channel,
                ["unit"] = Settings["unit"],
                ["interval_s"] = Settings["interval"],
            }.Concat(counts.Select(count => KeyValuePair.Create(count.Name, count.Value.ToString(CultureInfo.InvariantCulture)))).ToDictionary(),
        };
    }
}
