using System.IO;
using System.IO.Ports;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DataDownloader.Communications.Serial;

/// <summary>
/// Lists this computer's serial ports. On Windows each port is matched to its Plug and Play device in the registry
/// (the device whose <c>Device Parameters\PortName</c> names it), which gives its friendly name and the instance id
/// <see cref="SerialPortInfo.Describe"/> reads the bus and cable from; elsewhere only the names are known.
/// </summary>
public sealed class SerialPortEnumerator : ISerialPortEnumerator
{
    private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";

    public IReadOnlyList<SerialPortInfo> List()
    {
        var devices = OperatingSystem.IsWindows()
            ? PlugAndPlayPorts()
            : new Dictionary<string, (string FriendlyName, string InstanceId)>();

        return SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => devices.TryGetValue(name, out var device)
                ? SerialPortInfo.Describe(name, device.FriendlyName, device.InstanceId)
                : SerialPortInfo.Describe(name, name, string.Empty))
            .ToList();
    }

    /// <summary>
    /// Every device under <c>Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;</c> that names a port, by port name. A key
    /// that cannot be read is passed over, so the list is never lost for one device.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Dictionary<string, (string FriendlyName, string InstanceId)> PlugAndPlayPorts()
    {
        var ports = new Dictionary<string, (string FriendlyName, string InstanceId)>(StringComparer.OrdinalIgnoreCase);
        using var root = Open(Registry.LocalMachine, EnumKey);

        foreach (var bus in SubKeys(root))
        {
            using var busKey = Open(root!, bus);
            foreach (var device in SubKeys(busKey))
            {
                using var deviceKey = Open(busKey!, device);
                foreach (var instance in SubKeys(deviceKey))
                {
                    using var instanceKey = Open(deviceKey!, instance);
                    using var parameters = instanceKey is null ? null : Open(instanceKey, "Device Parameters");
                    if (parameters?.GetValue("PortName") is string portName && portName.Length > 0)
                    {
                        var friendly = instanceKey!.GetValue("FriendlyName") as string ?? portName;
                        ports[portName] = (friendly, $@"{bus}\{device}\{instance}");
                    }
                }
            }
        }

        return ports;
    }

    [SupportedOSPlatform("windows")]
    private static RegistryKey? Open(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string[] SubKeys(RegistryKey? key)
    {
        try
        {
            return key?.GetSubKeyNames() ?? [];
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }
}
