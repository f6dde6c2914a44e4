/*
 * Carries a byte stream to and from a meter over Bluetooth LE: bytes go out as GATT writes without
 * response to one characteristic, and bytes coming back arrive as notifications on another and
 * wait in a shared queue. `Open` connects, finds the data service and both characteristics, and
 * turns notifications on before the transport is built. `Read` and `ReadExact` poll that queue
 * against a deadline. `Write` cuts data into chunks that fit the negotiated PDU. Each asynchronous
 * WinRT call is made blocking through `Run`, which waits up to 20 seconds and turns failures into
 * `TransportException`.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using SeldaLin;
using SeldaLin.Engine;
using SeldaLin.Transport;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace DataDownloader.Communications.Bluetooth;

public sealed class BleByteTransport : IByteTransport
{
    /// <summary>
    /// Nothing in this class checks this prefix; it is public for callers that pick meters by
    /// advertised name.
    /// </summary>
    public const string AdvertisedNamePrefix = "SELMETRA SFT RU";

    /// <summary>
    /// Bytes of ATT header that share the PDU with the payload, so they are taken off the usable
    /// write size.
    /// </summary>
    private const int AttHeaderBytes = 3;
    /// <summary>
    /// Smallest chunk `WriteChunkSize` returns, used when no session PDU size is known.
    /// </summary>
    private const int MinimumWriteChunk = 20;

    public static readonly Guid ServiceUuid = new("569a1101-b87f-490c-92cb-11ba5ea5167c");
    /// <summary>
    /// Outgoing bytes are written to this characteristic.
    /// </summary>
    public static readonly Guid WriteCharacteristicUuid = new("569a2001-b87f-490c-92cb-11ba5ea5167c");
    /// <summary>
    /// Incoming bytes arrive as notifications from this characteristic.
    /// </summary>
    public static readonly Guid NotifyCharacteristicUuid = new("569a2000-b87f-490c-92cb-11ba5ea5167c");

    /// <summary>
    /// `Run` applies this limit to every blocking wait, including each write chunk and the
    /// unsubscribe in `Dispose`, not only to connecting.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(10);

    private readonly BluetoothLEDevice _device;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _write;
    private readonly GattCharacteristic _notify;
    private readonly Pacing _pacing;
    private readonly string _description;
    /// <summary>
    /// Filled by `OnNotified` on a system callback thread and drained by `Read` and `ClearInput`,
    /// so every access locks on the queue itself.
    /// </summary>
    private readonly Queue<byte> _received = new();
    private bool _disposed;

    private BleByteTransport(
        BluetoothLEDevice device,
        GattDeviceService service,
        GattCharacteristic write,
        GattCharacteristic notify,
        Pacing pacing,
        string description)
    {
        _device = device;
        _service = service;
        _write = write;
        _notify = notify;
        _pacing = pacing;
        _description = description;
        // From here on, every notification is appended to `_received`; `Dispose` detaches this
        // handler.
        _notify.ValueChanged += OnNotified;
    }

    public static BleByteTransport Open(ulong address, string name, Pacing pacing) =>
        Run(OpenAsync(address, name, pacing));

    /// <summary>
    /// Returns as soon as at least one byte is queued, copying up to `count` of them. With 5 bytes
    /// queued and `count` 8, it returns 5 at once. It returns 0 when `count` is 0 or when the
    /// deadline passes with nothing queued, and a timeout of 0 or less gives 0 without looking at
    /// the queue.
    /// </summary>
    public int Read(Span<byte> buffer, int offset, int count, int timeoutMilliseconds)
    {
        if (count == 0)
        {
            return 0;
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(timeoutMilliseconds);

        while (DateTime.UtcNow < deadline)
        {
            var copied = 0;

            lock (_received)
            {
                while (copied < count && _received.Count > 0)
                {
                    buffer[offset + copied] = _received.Dequeue();
                    copied++;
                }
            }

            if (copied > 0)
            {
                return copied;
            }

            // Sleeps on the calling thread between polls, so a read can return up to one poll
            // interval after its data arrives.
            Task.Delay(PollInterval).GetAwaiter().GetResult();
        }

        return 0;
    }

    /// <summary>
    /// Fills <paramref name="buffer"/> from the notifications, waiting at most the time the pacing allows for that
    /// many bytes (<see cref="TransportTimeouts.Compute"/>), and otherwise throws
    /// <see cref="TransportTimeoutException"/> with the bytes that did arrive already in the buffer.
    /// </summary>
    public void ReadExact(Span<byte> buffer)
    {
        var deadline = DateTime.UtcNow + TransportTimeouts.Compute(_pacing, buffer.Length);
        var got = 0;

        while (got < buffer.Length)
        {
            // The time left is recomputed each pass, so the whole buffer shares one deadline
            // rather than each partial read getting a fresh one.
            var remaining = deadline - DateTime.UtcNow;
            var read = remaining <= TimeSpan.Zero
                ? 0
                : Read(buffer, got, buffer.Length - got, (int)Math.Ceiling(remaining.TotalMilliseconds));

            if (read == 0)
            {
                throw new TransportTimeoutException(got, buffer.Length);
            }

            got += read;
        }
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // An empty write sends nothing to the device.
        if (bytes.Length == 0)
        {
            return;
        }

        var data = bytes.ToArray();
        // With a 247-byte PDU the chunk is 244 bytes, so 600 bytes go out as 244, 244 and 112.
        var chunk = WriteChunkSize();

        for (var start = 0; start < data.Length;)
        {
            var length = Math.Min(chunk, data.Length - start);
            var part = new byte[length];
            Array.Copy(data, start, part, 0, length);

            var status = Run(WriteChunkAsync(part));

            if (status != GattCommunicationStatus.Success)
            {
                throw new TransportException(
                    $"Failed to send to {_description}: the meter rejected a {length}-byte " +
                    $"write ({status}).");
            }

            // Stepping by the full chunk size is enough, since only the final chunk can be
            // shorter.
            start += chunk;
        }
    }

    public void ClearInput()
    {
        lock (_received)
        {
            _received.Clear();
        }
    }

    /// <summary>
    /// Left empty; the link is GATT writes and notifications, which have no baud rate to set.
    /// </summary>
    public void SetBaud(int baud)
    {
    }

    public string Describe() => _description;

    /// <summary>
    /// Safe to call more than once because of `_disposed`. The handler is detached first so no more
    /// bytes are queued. Turning notifications off may fail on a peripheral that is already gone,
    /// and that failure is ignored so the service and device are still disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _notify.ValueChanged -= OnNotified;

        try
        {
            Run(_notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.None).AsTask());
        }
        catch (Exception exception) when (
            exception is TransportException or InvalidOperationException)
        {
            // The peripheral may already have gone away. Closing the device is what matters.
        }

        _service.Dispose();
        _device.Dispose();
    }

    private void OnNotified(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Copies the notification payload out of the WinRT buffer into a fresh byte array.
        CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out var bytes);

        if (bytes is null || bytes.Length == 0)
        {
            return;
        }

        lock (_received)
        {
            foreach (var value in bytes)
            {
                _received.Enqueue(value);
            }
        }
    }

    private int WriteChunkSize()
    {
        // Null when the service has no session yet.
        var pdu = _write.Service.Session?.MaxPduSize;

        // Examples: a PDU of 247 gives 244; a PDU of 23 gives 20; with no session it gives 20.
        return Math.Max(MinimumWriteChunk, pdu is null ? 0 : pdu.Value - AttHeaderBytes);
    }

    /// <summary>
    /// The buffer is detached from the writer before it is sent, and the writer is disposed whether
    /// the write succeeds or throws.
    /// </summary>
    private async Task<GattCommunicationStatus> WriteChunkAsync(byte[] chunk)
    {
        var writer = new DataWriter();

        try
        {
            writer.WriteBytes(chunk);
            var result = await _write
                .WriteValueWithResultAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse)
                .AsTask()
                .ConfigureAwait(false);
            return result.Status;
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// A blank name leaves only the formatted address in the description. A null device means it
    /// could not be reached. The service and characteristic lookups bypass the system cache so they
    /// ask the device directly. Any failure after the device is obtained disposes the service and
    /// device before rethrowing.
    /// </summary>
    private static async Task<BleByteTransport> OpenAsync(
        ulong address,
        string name,
        Pacing pacing)
    {
        var described = string.IsNullOrWhiteSpace(name)
            ? $"Bluetooth LE {BleDevice.FormatAddress(address)}"
            : $"Bluetooth LE {name} ({BleDevice.FormatAddress(address)})";

        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask().ConfigureAwait(false);

        if (device is null)
        {
            throw new TransportException(
                $"Could not reach {described}. Check that the meter is switched on and " +
                "in range, and that no SMFT-1000 analyzer nearby has claimed it.");
        }

        GattDeviceService? service = null;

        try
        {
            var query = await device
                .GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached)
                .AsTask()
                .ConfigureAwait(false);

            if (query.Status != GattCommunicationStatus.Success || query.Services.Count == 0)
            {
                throw new TransportException(
                    $"{described} answered, but it does not offer the Selmetra data service " +
                    $"({query.Status}). Check that the right device was picked from the list.");
            }

            service = query.Services[0];

            // Only the first matching service is kept, and the extra ones are disposed straight
            // away.
            for (var index = 1; index < query.Services.Count; index++)
            {
                query.Services[index].Dispose();
            }

            var write = await FindCharacteristicAsync(service, WriteCharacteristicUuid, described)
                .ConfigureAwait(false);
            var notify = await FindCharacteristicAsync(service, NotifyCharacteristicUuid, described)
                .ConfigureAwait(false);

            // Turns notifications on at the device; the constructor then attaches the handler that
            // queues them.
            var subscribed = await notify
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify)
                .AsTask()
                .ConfigureAwait(false);

            if (subscribed != GattCommunicationStatus.Success)
            {
                throw new TransportException(
                    $"{described} would not start sending ({subscribed}). Only one connection " +
                    "at a time is allowed, so close anything else that is talking to it.");
            }

            return new BleByteTransport(device, service, write, notify, pacing, described);
        }
        catch
        {
            service?.Dispose();
            device.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the first characteristic with the given UUID. An empty but successful lookup and a
    /// failed lookup raise different messages.
    /// </summary>
    private static async Task<GattCharacteristic> FindCharacteristicAsync(
        GattDeviceService service,
        Guid uuid,
        string described)
    {
        var query = await service
            .GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached)
            .AsTask()
            .ConfigureAwait(false);

        if (query.Status == GattCommunicationStatus.Success && query.Characteristics.Count == 0)
        {
            // The service entry can vanish between GetGattServicesForUuidAsync and this call
            // when the peripheral drops it. The lookup then comes back with no characteristics
            // and no error, and indexing into the empty list would throw ArgumentOutOfRange.
            throw new TransportException(
                $"{described} would not hand over the {uuid} channel. Something still has the " +
                "meter open — close any other app talking to it, and move any SMFT-1000 " +
                "analyzer out of range. Switching the meter off and on again clears it.");
        }

        if (query.Status != GattCommunicationStatus.Success)
        {
            throw new TransportException(
                $"{described} refused the {uuid} channel ({query.Status}), so it cannot be " +
                "talked to.");
        }

        return query.Characteristics[0];
    }

    /// <summary>
    /// Blocks until the task ends or 20 seconds pass. A `TransportException` thrown inside the task
    /// is rethrown unwrapped, and any other failure is wrapped with the inner message.
    /// </summary>
    private static T Run<T>(Task<T> task)
    {
        try
        {
            if (!task.Wait(ConnectTimeout))
            {
                throw new TransportException(
                    "The meter did not respond in time. Check that it is switched on and in range.");
            }

            return task.Result;
        }
        catch (AggregateException exception) when (exception.InnerException is TransportException inner)
        {
            throw inner;
        }
        catch (AggregateException exception)
        {
            throw new TransportException(
                "The Bluetooth connection failed: " + (exception.InnerException?.Message ?? exception.Message),
                exception.InnerException);
        }
    }
}
