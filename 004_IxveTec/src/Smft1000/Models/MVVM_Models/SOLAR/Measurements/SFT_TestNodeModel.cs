namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One record of the instrument: where and when it was measured, and its test steps.
    /// </summary>
    public class SFT_TestNodeModel
    {
        public int RecordNumber { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string TestEngineerCode { get; set; }
        public string ClientCode { get; set; }
        public string SiteCode { get; set; }
        public string DistributionBoardCode { get; set; }
        public string InverterCode { get; set; }
        public string CombinerBoxCode { get; set; }
        public string StringCode { get; set; }
        public string ModuleCode { get; set; }
        public string GroupType { get; set; }
        public string GroupMark { get; set; }
        public List<TestResultModel> TestStepGroup { get; set; }
    }
}
