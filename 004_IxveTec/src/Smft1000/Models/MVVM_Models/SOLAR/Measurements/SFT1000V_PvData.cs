namespace IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements
{
    /// <summary>
    /// One PV module entry of the instrument's module list. Only Valid is set when the entry is
    /// not valid.
    /// </summary>
    public class SFT1000V_PvData
    {
        public string Valid { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string CellType { get; set; }
        public int DataBaseID { get; set; }
        public ParameterModel Voc { get; set; }
        public ParameterModel Isc { get; set; }
        public ParameterModel Vmpp { get; set; }
        public ParameterModel Impp { get; set; }
        public ParameterModel Pmpp { get; set; }
        public ParameterModel FF { get; set; }
        public ParameterModel alpha { get; set; }
        public ParameterModel beta { get; set; }
        public ParameterModel gamma { get; set; }
    }
}
