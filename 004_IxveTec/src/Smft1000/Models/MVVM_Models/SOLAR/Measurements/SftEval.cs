namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// A verdict. The values are the two-bit evaluation codes of a record (SFT1000V_Data_RES_EVAL),
    /// so a zeroed evaluation reads as NOTVALID.
    /// </summary>
    public enum SftEval
    {
        NOTVALID = 0,
        PASS = 1,
        FAIL = 2,
        NOT_JUDGED = 3
    }
}
