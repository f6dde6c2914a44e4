/*
 * Listens to BLE advertisements for a set time, keeping devices whose local name starts with a
 * prefix (case-insensitive). Entries are keyed by address, so a repeated advertisement replaces
 * the earlier entry with its latest name and signal strength. The list comes back strongest signal
 * first, then by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;

namespace DataDownloader.Communications.Bluetooth;

public interface IBleDeviceScanner
{
    Task<IReadOnlyList<BleDevice>> ScanAsync(string namePrefix, TimeSpan duration, CancellationToken cancellationToken);
}

public sealed class BleDeviceScanner : IBleDeviceScanner
{
    public async Task<IReadOnlyList<BleDevice>> ScanAsync(
        string namePrefix,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        var seen = new Dictionary<ulong, BleDevice>();
        // Active mode also asks devices for scan responses, which can carry the local name the
        // filter checks.
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };

        void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            var name = args.Advertisement.LocalName;

            // An empty prefix lets every named device through; devices with no name are always
            // skipped.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The handler runs on other threads, so the dictionary is locked both here and when
            // results are read.
            lock (seen)
            {
                seen[args.BluetoothAddress] = new BleDevice(args.BluetoothAddress, name, args.RawSignalStrengthInDBm);
            }
        }

        watcher.Received += OnReceived;

        try
        {
            watcher.Start();
            // If the scan is cancelled it ends early, and whatever has been heard is still
            // returned.
            await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // Fall through with whatever has been heard so far.
        }
        finally
        {
            watcher.Received -= OnReceived;
            watcher.Stop();
        }

        lock (seen)
        {
            return seen.Values
                .OrderByDescending(device => device.SignalStrength)
                .ThenBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
