namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One point of an I-V curve, voltage and current as text.
    /// </summary>
    public class IVCurveModel
    {
        public string U { get; set; }
        public string I { get; set; }
    }
}
