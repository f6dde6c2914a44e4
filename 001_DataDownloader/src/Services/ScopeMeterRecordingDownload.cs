using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DataDownloader.Communications.Network;
using SeldaLin;
using SeldaLin.Decode;
using SeldaLin.Dump;
using SeldaLin.Drivers;
using SeldaLin.Drivers.F125B;
using SeldaLin.Output;
using SeldaLin.Transport;
using DataDownloader.Services.Logging;
using DataDownloader.Utilities;

namespace DataDownloader.Services;

/// <summary>
/// Downloads every recording a 123B/124B/125B ScopeMeter holds in its memory
/// locations over its WiFi file transfer, and writes the decoded channels as CSV
/// together with a memory index and the download's metadata.
/// </summary>
public static class ScopeMeterRecordingDownload
{
    /// <summary>The FTP client's timeout, in milliseconds.</summary>
    private const int TimeoutMs = 30000;

    /// <param name="host">The instrument's address on the network.</param>
    /// <param name="onProgress">
    /// Reports (finished, total, description) as the instrument is read. <c>total</c> is
    /// <see cref="ScopeMeterRecordings.ChannelsToRead"/>, and <c>finished</c> moves once
    /// for every channel that is read.
    /// </param>
    /// <exception cref="ProtoException">The instrument has nothing stored.</exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="token"/> was cancelled before any recording was read. A download
    /// stopped after that writes what was read, and
    /// <see cref="RecordingDownloadResult"/> records that it stopped.
    /// </exception>
    public static RecordingDownloadResult Run(
        string host, string destinationFolder, string instrumentName,
        SessionLog? log, CancellationToken token,
        Action<int, int, string>? onProgress = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(host);
        ArgumentException.ThrowIfNullOrEmpty(destinationFolder);

        MeterId instrument = Identify(host, log, token);

        log?.Line($"Connecting to {host} to list the instrument's memory.");
        // The connection is disposed when Run returns or throws, so the index and every recording
        // are read over this one connection.
        using var connection = ScopeMeterFtpClient.Connect(host, TimeoutMs, token, 21);

        // What the instrument holds, in the index's own order.
        IReadOnlyList<ScopeMeterMemorySlot> slots = ScopeMeterRecordings.ReadIndex(connection);
        log?.Line(slots.Count + " memory location(s) in use: " +
            string.Join(", ", slots.Select(s => $"{s.Slot} {s.Name} ({s.Kind})")));

        if (slots.Count == 0)
        {
            throw ProtoException.Malformed(
                "The " + instrumentName + " has nothing stored in its memory locations. " +
                "Record something on the instrument first, then download it here.");
        }

        // A recording that will not decode is noted and the others are still read.
        var decodedFiles = new List<DecodedSession>();
        var failures = new List<RecordingFailure>();
        var notReached = new List<int>();
        int downloaded = 0;
        bool stopped = false;

        // The total counts channels, not slots, so the bar moves once per channel and a slot with
        // several channels moves it several times.
        int total = ScopeMeterRecordings.ChannelsToRead(slots);
        int done = 0;
        onProgress?.Invoke(0, total, "Reading the instrument's memory...");

        foreach (ScopeMeterMemorySlot slot in slots)
        {
            // A request to stop is checked between recordings: the slots not reached
            // are noted, and everything already read is still written below.
            if (stopped || token.IsCancellationRequested)
            {
                stopped = true;
                // Once stopped, every later slot takes this branch, so each slot not read appears
                // exactly once in notReached.
                notReached.Add(slot.Slot);
                continue;
            }

            log?.Line($"Reading memory location {slot.Slot} ({slot.Name}).");
            onProgress?.Invoke(done, total, $"Reading {slot.Name} from memory location {slot.Slot}...");

            try
            {
                IReadOnlyList<DecodedSession> recording = ScopeMeterRecordings.ReadRecording(
                    connection, slot,
                    onChannelReadStarted: channel =>
                    {
                        // Counted when a channel's read starts, so done can reach total while the
                        // last channel is still being read.
                        done++;
                        onProgress?.Invoke(done, total,
                            $"Read {slot.Name} channel {channel} " +
                            $"({done.ToString(CultureInfo.InvariantCulture)} of {total.ToString(CultureInfo.InvariantCulture)}).");
                    },
                    // Parts are only reported for a channel read in more than one.
                    onPartStarted: (channel, part, parts) =>
                    {
                        if (parts > 1)
                        {
                            onProgress?.Invoke(done, total,
                                $"Reading {slot.Name} channel {channel}, part " +
                                $"{part.ToString(CultureInfo.InvariantCulture)} of {parts.ToString(CultureInfo.InvariantCulture)}...");
                        }
                    });
                decodedFiles.AddRange(recording);
                downloaded++;
            }
            catch (ProtoException pe)
            {
                // One recording that will not decode is written off on its own; the
                // recordings around it are not lost to it.
                log?.Line($"Memory location {slot.Slot} could not be read: {pe.Message}");
                // Only ProtoException is written off here; any other exception from the read ends
                // the whole download.
                failures.Add(new RecordingFailure(slot.Slot, slot.Name, pe.Message));
            }
            catch (OperationCanceledException)
            {
                // Stopped in the middle of this recording. It is noted as not read
                // and the ones already decoded are still written below.
                stopped = true;
                notReached.Add(slot.Slot);
                log?.Line(
                    $"Stopped while reading memory location {slot.Slot} ({slot.Name}). " +
                    "Recordings already read are being written.");
            }
        }

        var outcome = new RecordingOutcome(downloaded, failures, notReached, stopped);
        // A stop after a recording was read does not throw; the files already read are written and
        // the result records the stop.
        if (stopped && downloaded == 0)
        {
            // Nothing had been read, so there is nothing to write.
            log?.Line("Stopped before any recording was read; nothing to write.");
            // Failures alone with no stop fall through, so a run where every recording failed
            // still writes the index and metadata.
            throw new OperationCanceledException(token);
        }

        // The index goes first, with the slots that were not decoded marked.
        decodedFiles.Insert(0, ScopeMeterRecordings.Index(slots, outcome.Missing));

        onProgress?.Invoke(done, total, "Writing the CSV files...");
        // Local time, to the second; the same stamp names the output and is recorded as DumpedAt,
        // so the two always agree.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        DumpOutputWriter writer = DumpOutputWriter.Create(destinationFolder, instrument, stamp);
        writer.WriteSessions(decodedFiles, replace: false);
        writer.WriteMetadata(new DumpMetadata
        {
            ToolVersion = AppVersion.Display,
            Port = host + " (WiFi, file transfer)",
            Family = "f125b",
            FamilyName = "Selmetra 123B/124B/125B ScopeMeter",
            Model = instrument.Model,
            Firmware = instrument.Firmware,
            Serial = instrument.Serial,
            RawId = instrument.Raw,
            DumpedAt = stamp,
            Steps = Steps(slots, outcome),
        });

        return new RecordingDownloadResult(writer.Directory, Summary(slots, outcome), Detail(slots, outcome));
    }

    /// <summary>
    /// What the instrument identifies itself as. Never fails on an instrument that
    /// will not answer: its recordings are still given a chance.
    /// </summary>
    private static MeterId Identify(string host, SessionLog? log, CancellationToken token)
    {
        var driver = new F125BDriver();
        // Identity failures return this placeholder, so the metadata's model, serial and firmware
        // describe the placeholder rather than the instrument.
        var fallback = MeterId.ForModel("SELMETRA 12XB");
        try
        {
            using IByteTransport port = HttpByteTransport.Open(host, driver.Ident.Network!.Port, driver.Ident.Pacing);
            IClock clock = new RealClock(token);
            var id = InstrumentIdentifier.TryIdentify(driver, port, clock);
            if (id == null)
            {
                log?.Line($"{host} answered but did not identify as a ScopeMeter. Reading its recordings anyway.");
                return fallback;
            }
            log?.Line(
                $"Identified {id.Model}" +
                (id.Serial.Length > 0 ? $", serial {id.Serial}" : "") +
                (id.Firmware.Length > 0 ? $", firmware {id.Firmware}" : "") + ".");
            return id;
        }
        catch (Exception ex) when (ex is TransportException or ProtoException)
        {
            // The instrument can be on the network and not answer the identity
            // request. The recordings are worth trying to read regardless.
            log?.Line($"Could not read the instrument's identity ({ex.Message}). Reading its recordings anyway.");
            return fallback;
        }
    }

    /// <summary>One row per memory slot, in the order the instrument lists them in.</summary>
    public static IReadOnlyList<StepSummary> Steps(
        IReadOnlyList<ScopeMeterMemorySlot> slots, RecordingOutcome outcome) =>
        slots.Select(slot => new StepSummary
        {
            Label = "memory_location_" + slot.Slot.ToString("00", CultureInfo.InvariantCulture),
            Command = "RETR " + "/internal" + "/" + slot.Slot + "/*",
            Records = slot.Channels.Count,
            DecodeOk = !outcome.Missing.Contains(slot.Slot),
            Error = outcome.Failures.FirstOrDefault(f => f.Slot == slot.Slot)?.Reason
                    ?? (outcome.NotReached.Contains(slot.Slot)
                        ? "The download was stopped before this recording was read."
                        : null),
            Note = slot.Kind == ScopeMeterRecordingKind.Meter
                ? "A meter recording: the reading logged on a timed interval, so its CSV carries a reading, a minimum and a maximum per interval."
                : "A scope recording: an envelope of the waveform, so its CSV carries a minimum and a maximum sample per point.",
        }).ToArray();

    /// <summary>The download's one-line result.</summary>
    public static string Summary(IReadOnlyList<ScopeMeterMemorySlot> slots, RecordingOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(slots);
        ArgumentNullException.ThrowIfNull(outcome);

        string got = outcome.Downloaded.ToString(CultureInfo.InvariantCulture) + " of the " +
            slots.Count.ToString(CultureInfo.InvariantCulture) +
            (slots.Count == 1 ? " recording" : " recordings") + " on the instrument";
        string status = outcome.Stopped
            ? "Stopped after " + got + ". " + (outcome.Downloaded == 1 ? "That is complete" : "Those are complete")
            : "Downloaded " + got;

        if (outcome.Failures.Count == 0)
        {
            return status + ".";
        }

        return status + " (" + outcome.Failures.Count.ToString(CultureInfo.InvariantCulture) +
               " could not be read: " + string.Join(", ", outcome.Failures) + ").";
    }

    /// <summary>What to say below the confirmation, in the download dialog.</summary>
    public static string Detail(IReadOnlyList<ScopeMeterMemorySlot> slots, RecordingOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(slots);
        ArgumentNullException.ThrowIfNull(outcome);

        var lines = new List<string>
        {
            "One CSV per recorded channel, named for the memory location and the name on the " +
            "instrument. memory_index.csv lists everything the instrument holds.",
        };

        if (slots.Any(slot => slot.Kind == ScopeMeterRecordingKind.Meter))
        {
            lines.Add("Meter recordings hold a reading, a minimum and a maximum for each interval " +
                "the recorder logged, rather than waveform sample points, so their columns differ " +
                "from the scope recordings'.");
        }

        if (outcome.NotReached.Count > 0)
        {
            // Listed in the instrument's slot order, not the order the slots were noted as not
            // reached.
            IEnumerable<string> untouched = slots
                .Where(s => outcome.NotReached.Contains(s.Slot))
                .Select(s => s.Slot.ToString(CultureInfo.InvariantCulture) + " " + s.Name);
            lines.Add("Stopped before reading: " + string.Join(", ", untouched) +
                      ". Those are still on the instrument and can be downloaded again.");
        }

        foreach (RecordingFailure failure in outcome.Failures)
        {
            lines.Add($"Could not read {failure} - {failure.Reason}");
        }

        // A blank line between paragraphs, so each note stands apart in the dialog.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }
}
