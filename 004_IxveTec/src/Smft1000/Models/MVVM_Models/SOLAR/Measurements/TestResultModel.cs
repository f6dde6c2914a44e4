namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One test step of a record: its main result, limit and verdict, the other measured values,
    /// its settings and any I-V curves.
    /// </summary>
    public class TestResultModel
    {
        public string Function { get; set; }
        public string Subfunction { get; set; }
        public string ResultName { get; set; }
        public string Result { get; set; }
        public string Unit { get; set; }
        public string Limit { get; set; }
        public string LimitUnit { get; set; }
        public SftEval Passed { get; set; }
        public List<SubResultModel> Subresults { get; set; } = new List<SubResultModel>();
        public List<ParameterModel> Parameters { get; set; } = new List<ParameterModel>();
        public List<IVCurveModel> IvCurvePointsMeas { get; set; } = new List<IVCurveModel>();
        public List<IVCurveModel> IvCurvePointsNomMin { get; set; } = new List<IVCurveModel>();
        public List<IVCurveModel> IvCurvePointsNomMax { get; set; } = new List<IVCurveModel>();
        public List<IVCurveModel> IvCurvePointsStc { get; set; } = new List<IVCurveModel>();
    }
}
