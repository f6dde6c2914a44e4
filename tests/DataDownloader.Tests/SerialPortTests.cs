/*
 * Checks how PortRanker orders and labels serial ports for one device against the catalogue. Also
 * checks how SerialSettingsMapper turns SerialSettings into a System.IO.Ports.SerialPort and into
 * terminator strings.
 */
using System.IO.Ports;
using DataDownloader.Communications.Serial;
using DataDownloader.Models;

namespace DataDownloader.Tests;

public sealed class SerialPortTests
{
    [Fact]
    public void Ports_rank_by_what_their_hardware_says_then_by_number()
    {
        var meter = new Device { Name = "Logger", UsbIds = ["0403:6001"] };
        // This id is padded and lowercase, while the port's hardware id reads VID_067B, so
        // matching is expected to trim and ignore case.
        var other = new Device { Name = "Other", UsbIds = [" 067b:2303 "] };
        SerialPortInfo[] ports =
        [
            SerialPortInfo.Describe("COM9", "Standard Serial over Bluetooth link (COM9)",
                @"BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&2B3F2D5E&0&001122AABBCC_C00000000"),
            SerialPortInfo.Describe("COM8", "Standard Serial over Bluetooth link (COM8)",
                @"BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0000\7&2B3F2D5E&0&000000000000_00000000"),
            SerialPortInfo.Describe("COM1", "Communications Port (COM1)", @"ACPI\PNP0501\0"),
            SerialPortInfo.Describe("COM12", "USB-SERIAL CH340 (COM12)", @"USB\VID_1A86&PID_7523\5&1A2B3C&0&2"),
            SerialPortInfo.Describe("COM4", "USB-SERIAL CH340 (COM4)", @"USB\VID_1A86&PID_7523\5&1A2B3C&0&1"),
            SerialPortInfo.Describe("COM7", "Prolific USB-to-Serial Comm Port (COM7)", @"USB\VID_067B&PID_2303\6&3C4D&0&3"),
            SerialPortInfo.Describe("COM5", "USB Serial Port (COM5)", @"FTDIBUS\VID_0403+PID_6001+A50285BIA\0000"),
        ];

        // meter is the device being searched for; the catalogue list lets another device's adapter
        // rank as KnownAdapter.
        var ranked = PortRanker.Rank(ports, meter, [meter, other]);

        // USB serial ports order by number, COM4 before COM12 rather than by text. The Bluetooth
        // device port COM9 ranks above the incoming port COM8 despite its higher number.
        Assert.Equal(["COM5", "COM7", "COM4", "COM12", "COM1", "COM9", "COM8"], ranked.Select(c => c.Port.PortName));
        Assert.Equal(
            [PortConfidence.ThisInstrument, PortConfidence.KnownAdapter, PortConfidence.UsbSerial, PortConfidence.UsbSerial,
             PortConfidence.Onboard, PortConfidence.Bluetooth, PortConfidence.Bluetooth],
            ranked.Select(c => c.Confidence));
        Assert.Equal("COM4 — USB-SERIAL CH340", ranked[2].Display);
        // The Bluetooth address shown is taken from the port's hardware id; such ports are listed
        // but not probed.
        Assert.Equal("COM9 — Bluetooth device 00:11:22:AA:BB:CC (not searched)", ranked[5].Display);
        Assert.Equal("COM8 — Bluetooth: this PC's incoming port, not a device", ranked[6].Display);
        Assert.False(ranked[5].Probeable);
    }

    [Fact]
    public void Serial_settings_map_onto_the_port_and_its_terminators()
    {
        var settings = new SerialSettings
        {
            SerialPort = "COM3", BaudRate = 115200, DataBits = 7, Parity = ParityOption.Mark, StopBits = 1.5,
            Handshake = HandshakeOption.RequestToSendXOnXOff, DtrEnable = true, Timeout = 750,
        };

        using var port = SerialSettingsMapper.CreatePort(settings);

        Assert.Equal(("COM3", 115200, 7, Parity.Mark, StopBits.OnePointFive, Handshake.RequestToSendXOnXOff),
            (port.PortName, port.BaudRate, port.DataBits, port.Parity, port.StopBits, port.Handshake));
        // One Timeout value sets both the read and write timeouts, and RtsEnable stays false even
        // though the handshake includes RTS.
        Assert.Equal((true, false, 750, 750), (port.DtrEnable, port.RtsEnable, port.ReadTimeout, port.WriteTimeout));
        // The terminator enum values, in declaration order, map to line feed, carriage return, and
        // both.
        Assert.Equal(["\n", "\r", "\r\n"], Enum.GetValues<TerminatorOption>().Select(SerialSettingsMapper.ToTerminatorString));
    }
}
