namespace SeldaLin.Drivers.Irr2;

/// <summary>The two ways of getting readings from an Irr2 meter.</summary>
public enum Irr2Download
{
    /// <summary>The readings the meter holds, found by the time they were taken.</summary>
    LoggedData,

    /// <summary>Readings taken now, about one every five seconds, until Stop.</summary>
    LiveReadings,
}
