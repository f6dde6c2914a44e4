namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One measured value of a test step, with its verdict.
    /// </summary>
    public class SubResultModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public SftEval Passed { get; set; }
    }
}
