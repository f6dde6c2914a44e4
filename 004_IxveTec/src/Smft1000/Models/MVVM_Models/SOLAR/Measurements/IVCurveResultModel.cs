namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// The characteristic values of an I-V curve translated to standard test conditions, each
    /// graded against the nominal values, and the translated points.
    /// </summary>
    public class IVCurveResultModel
    {
        public string Voc { get; set; }
        public string Isc { get; set; }
        public string Vmpp { get; set; }
        public string Impp { get; set; }
        public string Pmpp { get; set; }
        public string FF { get; set; }
        public SftEval VocStatus { get; set; }
        public SftEval IscStatus { get; set; }
        public SftEval VmppStatus { get; set; }
        public SftEval ImppStatus { get; set; }
        public SftEval PmppStatus { get; set; }
        public SftEval FFStatus { get; set; }
        public List<IVCurveModel> IVCurveStcPoints { get; set; } = new List<IVCurveModel>();
    }
}
