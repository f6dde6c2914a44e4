namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One setting of a test step, or one datasheet value of a PV module.
    /// </summary>
    public class ParameterModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
    }
}
