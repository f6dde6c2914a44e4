/*
 * Kinds of instrument the downloader can hold or pick from.
 */
namespace DataDownloader.Models;

public enum DeviceType
{
    MultiMeter,
    Calibrator,
    Gauge,
    Thermometer,
    PowerSupply,
    Oscilloscope,
    FunctionGenerator,
    VibrationAnalyzer,
    Other
}
