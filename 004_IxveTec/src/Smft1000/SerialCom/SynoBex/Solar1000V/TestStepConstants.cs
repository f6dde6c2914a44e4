using System.Collections.ObjectModel;
using System.Linq;
using IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V;

/// <summary>
/// A static-only holder: every constant, field and method is static, and the nested
/// RloCableMaterial and RloCrossSection types back the shared collections at the end of the class.
/// </summary>
public class TestStepConstants
{
    /// <summary>
    /// The FUNCTION_ strings name the top-level test functions. Several have the same text as a
    /// SUBFUNCTION_ or ResultName_ constant ("Diode", "RINS (II)", "Functional Tests"), so a plain
    /// string compare cannot tell which group a value came from.
    /// </summary>
    public const string FUNCTION_Visual = "Visual Inspection";
    public const string FUNCTION_RLO = "RLO";
    public const string FUNCTION_Polarity = "Polarity";
    public const string FUNCTION_VOCISC = "VOC/ISC";
    public const string FUNCTION_FunctionalTests = "Functional Tests";
    public const string FUNCTION_Power = "Power";
    public const string FUNCTION_RINSII = "RINS (II)";
    public const string FUNCTION_RINSI = "RINS (I)";
    public const string FUNCTION_IVCurve = "I-V Curve";
    public const string FUNCTION_Diode = "Diode";
    public const string FUNCTION_SPD = "SPD";
    public const string FUNCTION_AutoTest = "Auto Test";
    public const string FUNCTION_WetInsulation = "Wet Insulation";

    /// <summary>
    /// SUBFUNCTION_ values name the variants under a function. The RLO continuity and lightning
    /// ones differ only by their "Lightning Protection - " prefix, and "Voc"/"Isc" here have the
    /// same text as PM_DefaultNameVOC and PM_DefaultNameISC.
    /// </summary>
    public const string SUBFUNCTION_NA = "N/A";
    public const string SUBFUNCTION_OneShot = "One Shot";
    public const string SUBFUNCTION_ContPlus = "Cont. +";
    public const string SUBFUNCTION_ContMinus = "Cont. -";
    public const string SUBFUNCTION_LightningOneShot = "Lightning Protection - One Shot";
    public const string SUBFUNCTION_LightningContPlus = "Lightning Protection - Cont. +";
    public const string SUBFUNCTION_LightningContMinus = "Lightning Protection - Cont. -";
    public const string SUBFUNCTION_Voc = "Voc";
    public const string SUBFUNCTION_Isc = "Isc";
    public const string SUBFUNCTION_Irradiation = "Irradiation";
    public const string SUBFUNCTION_Temperature = "Temperature";
    public const string SUBFUNCTION_SinglePhasePowerMode = "Single-Phase Power Mode";
    public const string SUBFUNCTION_ThreePhasePowerMode = "3-Phase Power Mode";
    public const string SUBFUNCTION_PowerAC = "Power AC";
    public const string SUBFUNCTION_PowerDC = "Power DC";
    public const string SUBFUNCTION_VoltageAC = "Voltage AC";
    public const string SUBFUNCTION_VoltageDC = "Voltage DC";
    public const string SUBFUNCTION_CurrentAC = "Current AC";
    public const string SUBFUNCTION_CurrentDC = "Current DC";

    public const string SUBFUNCTION_Single = "Single";
    public const string SUBFUNCTION_Wet = "Wet";
    public const string SUBFUNCTION_Bypass = "Bypass";
    public const string SUBFUNCTION_Blocking = "Blocking";
    public const string SUBFUNCTION_Diode = "Diode";

    /// <summary>
    /// Eight numbered auto sequences, S01 to S08. Each has a matching ResultName_ATS and
    /// GROUP_MARK_Auto constant with the same number.
    /// </summary>
    public const string SUBFUNCTION_AutoS01 = "Auto #S01";
    public const string SUBFUNCTION_AutoS02 = "Auto #S02";
    public const string SUBFUNCTION_AutoS03 = "Auto #S03";
    public const string SUBFUNCTION_AutoS04 = "Auto #S04";
    public const string SUBFUNCTION_AutoS05 = "Auto #S05";
    public const string SUBFUNCTION_AutoS06 = "Auto #S06";
    public const string SUBFUNCTION_AutoS07 = "Auto #S07";
    public const string SUBFUNCTION_AutoS08 = "Auto #S08";
    public const string SUBFUNCTION_RINSII = "RINS (II)";
    public const string SUBFUNCTION_RINSI = "RINS (I)";
    public const string SUBFUNCTION_Ioper = "Ioper";


    /// <summary>
    /// ResultName_ strings are the display names of individual results. The RLO and
    /// lightning-protection names differ only in the bracketed "+", "-" or nothing, which matches
    /// the One Shot / Cont. + / Cont. - subfunctions.
    /// </summary>
    public const string ResultName_Visual = "Visual Inspection";
    public const string ResultName_RloOneShot = "Equipotential Bonding (RLO)";
    public const string ResultName_RloContPlus = "Equipotential Bonding (RLO +)";
    public const string ResultName_RloContMinus = "Equipotential Bonding (RLO -)";
    public const string ResultName_LightningProtectionRlo = "Continuity of Lightning Protection Conductors (RLO)";
    public const string ResultName_LightningProtectionRloPlus = "Continuity of Lightning Protection Conductors (RLO +)";
    public const string ResultName_LightningProtectionRloMinus = "Continuity of Lightning Protection Conductors (RLO -)";
    public const string ResultName_Polarity = "Polarity Check";
    public const string ResultName_VocIsc_Voc = "Open Circuit Voltage (Voc)";
    public const string ResultName_VocIsc_Isc = "Short-Circuit Current (Isc)";
    public const string ResultName_VocIsc_Irradiation = "Actual Irradiation";
    public const string ResultName_VocIsc_Temp = "Cell Temperature";
    public const string ResultName_Functional = "Functional Tests";
    /// <summary>
    /// ResultName_PowerSinglePhase and ResultName_PowerThreePhase hold identical text, so a result
    /// found by this name cannot show which power mode produced it.
    /// </summary>
    public const string ResultName_PowerSinglePhase = "Power Efficiency Ratio";
    public const string ResultName_PowerThreePhase = "Power Efficiency Ratio";
    public const string ResultName_PowerPowerAC = "Power AC";
    public const string ResultName_PowerPowerDC = "Power DC";
    public const string ResultName_PowerVoltageAC = "Voltage (AC)";
    public const string ResultName_PowerVoltageDC = "Voltage (DC)";
    public const string ResultName_PowerCurrentAC = "Current (AC)";
    public const string ResultName_PowerCurrentDC = "Current (DC)";
    public const string ResultName_RinsII = "Insulation Resistance (Rins II)";
    public const string ResultName_RinsI_OneShot = "Insulation Resistance (Rins I)";
    public const string ResultName_RinsI_ContPlus = "Continuous Insulation Resistance (Rins I)";
    public const string ResultName_RinsI_ContMinus = "Continuous Insulation Resistance (Rins I)";
    public const string ResultName_WetRinsI = "Wet Insulation Resistance (Rins I)";
    public const string ResultName_WetRinsII = "Wet Insulation Resistance (Rins II)";
    public const string ResultName_IVcurve = "I-V Curve";
    public const string ResultName_DiodeBypass = "Bypass Diode";
    public const string ResultName_DiodeBlocking = "Blocking Diode";
    public const string ResultName_DiodeDiode = "Continuous Diode";
    public const string ResultName_Spd = "Surge Protection Device (SPD)";
    public const string ResultName_ATS01 = "Auto Test Sequence (#S01)";
    public const string ResultName_ATS02 = "Auto Test Sequence (#S02)";
    public const string ResultName_ATS03 = "Auto Test Sequence (#S03)";
    public const string ResultName_ATS04 = "Auto Test Sequence (#S04)";
    public const string ResultName_ATS05 = "Auto Test Sequence (#S05)";
    public const string ResultName_ATS06 = "Auto Test Sequence (#S06)";
    public const string ResultName_ATS07 = "Auto Test Sequence (#S07)";
    public const string ResultName_ATS08 = "Auto Test Sequence (#S08)";
    public const string ResultName_VocIsc_Ioper = "Operational Current (I)";

    /// <summary>
    /// Three test group labels; TESTGROUP_SINGLE has the same text as SUBFUNCTION_Single.
    /// </summary>
    public const string TESTGROUP_SINGLE = "Single";
    public const string TESTGROUP_MULTI = "Multi";
    public const string TESTGROUP_AUTO = "Auto";

    /// <summary>
    /// ResultType_ strings group result names into kinds; for example
    /// ResultType_EquipotentialBonding is the shared prefix of the three ResultName_Rlo texts, and
    /// ResultType_Rins is only "Rins".
    /// </summary>
    public const string ResultType_Visual = "Visual Inspection";
    public const string ResultType_EquipotentialBonding = "Equipotential Bonding";
    public const string ResultType_ContinuityLightningProtection = "Continuity of Lightning Protection Conductors";
    public const string ResultType_PolarityCheck = "Polarity Check";
    public const string ResultType_OpenCircuitVoltage = "Open Circuit Voltage (Voc)";
    public const string ResultType_ShortCircuitCurrent = "Short-Circuit Current (Isc)";
    public const string ResultType_ActualIrradiation = "Actual Irradiation";
    public const string ResultType_CellTemperature = "Cell Temperature";
    public const string ResultType_FunctionalTests = "Functional Tests";
    public const string ResultType_PowerEfficiencyRatio = "Power Efficiency Ratio";
    public const string ResultType_PowerAC = "Power AC";
    public const string ResultType_PowerDC = "Power DC";
    public const string ResultType_VoltageAC = "Voltage (AC)";
    public const string ResultType_VoltageDC = "Voltage (DC)";
    public const string ResultType_CurrentAC = "Current (AC)";
    public const string ResultType_CurrentDC = "Current (DC)";
    public const string ResultType_Rins = "Rins";
    public const string ResultType_WetInsulationResistance = "Wet Insulation Resistance Test";
    public const string ResultType_IVCurve = "I-V Curve";
    public const string ResultType_BypassDiode = "Bypass Diode";
    public const string ResultType_BlockingDiode = "Blocking Diode";
    public const string ResultType_ContinuousDiode = "Continuous Diode";
    public const string ResultType_Spd = "Surge Protection Device (SPD)";
    public const string ResultType_OperationalCurrent = "Operational Current";


    /// <summary>
    /// SR_ names are the Name keys of SubResultModel entries. The methods below read "VOC MEAS" and
    /// "ISC MEAS" and write the six "STC" entries. All lookups use FirstOrDefault, so only the
    /// first entry with a given name is ever read or written.
    /// </summary>
    public const string SR_DefaultNameRloPlus = "Rlo +";
    public const string SR_DefaultNameRloMinus = "Rlo -";
    public const string SR_DefaultNameRlo = "Rlo";
    public const string SR_DefaultNameRinsIPlus = "Rins +";
    public const string SR_DefaultNameRinsIMinus = "Rins -";
    public const string SR_DefaultNameRinsII = "Rins(II)";
    public const string SR_DefaultNameVoltage = "Voltage";
    public const string SR_DefaultNamePolarity = "Polarity";
    public const string SR_DefaultNameOverall = "Overall";
    public const string SR_DefaultNameVoc = "VOC";
    public const string SR_DefaultNameIsc = "ISC";
    /// <summary>
    /// These two have the same text as PM_DefaultNameSolarIrradiance and PM_DefaultNameTemperature.
    /// TranslateMeasToStcIVCurve searches Parameters with these SR_ constants, so it finds the same
    /// parameter a PM_ lookup would.
    /// </summary>
    public const string SR_DefaultNameSolarIrradiance = "Solar Irradiance";
    public const string SR_DefaultNameTemperature = "Temperature";
    public const string SR_DefaultNameVdc = "Vdc";
    public const string SR_DefaultNameIdc = "Idc";
    public const string SR_DefaultNamePdc = "Pdc";
    public const string SR_DefaultNameVac = "Vac";
    public const string SR_DefaultNameIac = "Iac";
    public const string SR_DefaultNamePac = "Pac";
    public const string SR_DefaultNameEfficiencyFactor = "Efficiency Factor";
    public const string SR_DefaultNameVacL1 = "Vac(L1)";
    public const string SR_DefaultNameIacL1 = "Iac(L1)";
    public const string SR_DefaultNamePacL1 = "Pac(L1)";
    public const string SR_DefaultNameVacL2 = "Vac(L2)";
    public const string SR_DefaultNameIacL2 = "Iac(L2)";
    public const string SR_DefaultNamePacL2 = "Pac(L2)";
    public const string SR_DefaultNameVacL3 = "Vac(L3)";
    public const string SR_DefaultNameIacL3 = "Iac(L3)";
    public const string SR_DefaultNamePacL3 = "Pac(L3)";
    public const string SR_DefaultNameV = "V";
    public const string SR_DefaultNameI = "I";
    /// <summary>
    /// Six MEAS names pair with six STC names. RecalculateIVCurve fills the STC entries from the
    /// translated curve; of the MEAS entries, only VOC MEAS and ISC MEAS are read here.
    /// </summary>
    public const string SR_DefaultNameVocMeas = "VOC MEAS";
    public const string SR_DefaultNameIscMeas = "ISC MEAS";
    public const string SR_DefaultNameVmppMeas = "Vmpp MEAS";
    public const string SR_DefaultNameImppMeas = "Impp MEAS";
    public const string SR_DefaultNamePmppMeas = "Pmpp MEAS";
    public const string SR_DefaultNameFFMeas = "FF MEAS";
    public const string SR_DefaultNameVocStc = "VOC STC";
    public const string SR_DefaultNameIscStc = "ISC STC";
    public const string SR_DefaultNameVmppStc = "Vmpp STC";
    public const string SR_DefaultNameImppStc = "Impp STC";
    public const string SR_DefaultNamePmppStc = "Pmpp STC";
    public const string SR_DefaultNameFFStc = "FF STC";
    /// <summary>
    /// All three diode voltage names are the same "Vd" text, so a name lookup returns whichever of
    /// those subresults comes first.
    /// </summary>
    public const string SR_DefaultNameVdBypass = "Vd";
    public const string SR_DefaultNameVdBlock = "Vd";
    public const string SR_DefaultNameVdiode = "Vd";
    public const string SR_DefaultNameVspd = "Vspd";
    public const string SR_DefaultNameIrlo = "Irlo";
    public const string SR_DefaultNameVinsPlus = "Vins +";
    public const string SR_DefaultNameVinsMinus = "Vins -";
    public const string SR_DefaultNameVins = "Vins";
    public const string SR_DefaultNameId = "Id";
    /// <summary>
    /// A plain "Eval" followed by Eval0 to Eval66, 67 numbered names with consecutive suffixes.
    /// </summary>
    public const string SR_DefaultNameEval = "Eval";
    public const string SR_DefaultNameEval0 = "Eval0";
    public const string SR_DefaultNameEval1 = "Eval1";
    public const string SR_DefaultNameEval2 = "Eval2";
    public const string SR_DefaultNameEval3 = "Eval3";
    public const string SR_DefaultNameEval4 = "Eval4";
    public const string SR_DefaultNameEval5 = "Eval5";
    public const string SR_DefaultNameEval6 = "Eval6";
    public const string SR_DefaultNameEval7 = "Eval7";
    public const string SR_DefaultNameEval8 = "Eval8";
    public const string SR_DefaultNameEval9 = "Eval9";
    public const string SR_DefaultNameEval10 = "Eval10";
    public const string SR_DefaultNameEval11 = "Eval11";
    public const string SR_DefaultNameEval12 = "Eval12";
    public const string SR_DefaultNameEval13 = "Eval13";
    public const string SR_DefaultNameEval14 = "Eval14";
    public const string SR_DefaultNameEval15 = "Eval15";
    public const string SR_DefaultNameEval16 = "Eval16";
    public const string SR_DefaultNameEval17 = "Eval17";
    public const string SR_DefaultNameEval18 = "Eval18";
    public const string SR_DefaultNameEval19 = "Eval19";
    public const string SR_DefaultNameEval20 = "Eval20";
    public const string SR_DefaultNameEval21 = "Eval21";
    public const string SR_DefaultNameEval22 = "Eval22";
    public const string SR_DefaultNameEval23 = "Eval23";
    public const string SR_DefaultNameEval24 = "Eval24";
    public const string SR_DefaultNameEval25 = "Eval25";
    public const string SR_DefaultNameEval26 = "Eval26";
    public const string SR_DefaultNameEval27 = "Eval27";
    public const string SR_DefaultNameEval28 = "Eval28";
    public const string SR_DefaultNameEval29 = "Eval29";
    public const string SR_DefaultNameEval30 = "Eval30";
    public const string SR_DefaultNameEval31 = "Eval31";
    public const string SR_DefaultNameEval32 = "Eval32";
    public const string SR_DefaultNameEval33 = "Eval33";
    public const string SR_DefaultNameEval34 = "Eval34";
    public const string SR_DefaultNameEval35 = "Eval35";
    public const string SR_DefaultNameEval36 = "Eval36";
    public const string SR_DefaultNameEval37 = "Eval37";
    public const string SR_DefaultNameEval38 = "Eval38";
    public const string SR_DefaultNameEval39 = "Eval39";
    public const string SR_DefaultNameEval40 = "Eval40";
    public const string SR_DefaultNameEval41 = "Eval41";
    public const string SR_DefaultNameEval42 = "Eval42";
    public const string SR_DefaultNameEval43 = "Eval43";
    public const string SR_DefaultNameEval44 = "Eval44";
    public const string SR_DefaultNameEval45 = "Eval45";
    public const string SR_DefaultNameEval46 = "Eval46";
    public const string SR_DefaultNameEval47 = "Eval47";
    public const string SR_DefaultNameEval48 = "Eval48";
    public const string SR_DefaultNameEval49 = "Eval49";
    public const string SR_DefaultNameEval50 = "Eval50";
    public const string SR_DefaultNameEval51 = "Eval51";
    public const string SR_DefaultNameEval52 = "Eval52";
    public const string SR_DefaultNameEval53 = "Eval53";
    public const string SR_DefaultNameEval54 = "Eval54";
    public const string SR_DefaultNameEval55 = "Eval55";
    public const string SR_DefaultNameEval56 = "Eval56";
    public const string SR_DefaultNameEval57 = "Eval57";
    public const string SR_DefaultNameEval58 = "Eval58";
    public const string SR_DefaultNameEval59 = "Eval59";
    public const string SR_DefaultNameEval60 = "Eval60";
    public const string SR_DefaultNameEval61 = "Eval61";
    public const string SR_DefaultNameEval62 = "Eval62";
    public const string SR_DefaultNameEval63 = "Eval63";
    public const string SR_DefaultNameEval64 = "Eval64";
    public const string SR_DefaultNameEval65 = "Eval65";
    public const string SR_DefaultNameEval66 = "Eval66";

    /// <summary>
    /// A plain "FuncEval" followed by three numbered names, one for each of the three functional
    /// subresults that CalcFunctionalTestResult and MergeFunctionalTestSubresults expect.
    /// </summary>
    public const string SR_DefaultNameFuncEval = "FuncEval";
    public const string SR_DefaultNameFuncEval0 = "FuncEval0";
    public const string SR_DefaultNameFuncEval1 = "FuncEval1";
    public const string SR_DefaultNameFuncEval2 = "FuncEval2";
    public const string SR_DefaultNameIoper = "Ioper";

    /// <summary>
    /// PM_ names are the Name keys of ParameterModel entries. Lookups compare with ==, an exact
    /// case-sensitive match, so changing any text here changes which stored parameters the
    /// calculations below can find.
    /// </summary>
    public const string PM_DefaultNameManualLimit = "Manual Limit";
    public const string PM_DefaultNameCalculatedLimit = "Calculated Limit";
    public const string PM_DefaultNameCableLength = "Cable Length";
    public const string PM_DefaultNameCrossSection = "Cross Section";
    public const string PM_DefaultNameCableMaterial = "Cable Material";
    public const string PM_DefaultNameIrlo = "Irlo";
    public const string PM_DefaultNameVn = "Vn";
    public const string PM_DefaultNameLimit = "Limit";
    public const string PM_DefaultNameVinsPlus = "Vins +";
    public const string PM_DefaultNameVinsMinus = "Vins -";
    public const string PM_DefaultNameVins = "Vins";
    public const string PM_DefaultNameSolarIrradiance = "Solar Irradiance";
    public const string PM_DefaultNameTemperature = "Temperature";
    public const string PM_DefaultNameManufacturer = "Manufacturer";
    public const string PM_DefaultNameModel = "Model";
    public const string PM_DefaultNameCellType = "Cell Type";
    public const string PM_DefaultNameDataBaseID = "Data Base ID";
    /// <summary>
    /// Voc through FF are the figures read by the limit and I-V curve methods. Their values are
    /// kept as strings and parsed every time they are used.
    /// </summary>
    public const string PM_DefaultNameVOC = "Voc";
    public const string PM_DefaultNameISC = "Isc";
    public const string PM_DefaultNameVmpp = "Vmpp";
    public const string PM_DefaultNameImpp = "Impp";
    public const string PM_DefaultNamePmpp = "Pmpp";
    public const string PM_DefaultNameFF = "FF";
    /// <summary>
    /// The three temperature coefficients are used as percent per degree: the code divides them by
    /// 100 and multiplies by (25 - temperature).
    /// </summary>
    public const string PM_DefaultNameISCTempCoefficient = "ISC Temp Coefficient";
    public const string PM_DefaultNameVOCTempCoefficient = "VOC Temp Coefficient";
    public const string PM_DefaultNamePmaxTempCoefficient = "Pmax Temp Coefficient";
    public const string PM_DefaultNameNumberOfModulesInString = "Number of Modules in String";
    public const string PM_DefaultNameNumberOfStringsInParallel = "Number of Strings in Parallel";
    public const string PM_DefaultNameEfficiencyFactorLimit = "Efficiency Factor Limit";
    /// <summary>
    /// Read by TranslateMeasToStcIVCurve as a percentage: each STC figure passes when it lies
    /// within ±PassCriteria percent of its nominal value.
    /// </summary>
    public const string PM_DefaultNamePassCriteria = "Pass Criteria";
    public const string PM_DefaultNameBypassDiodeLimit = "Bypass Diode Limit";
    public const string PM_DefaultNameBlockingDiodeLimit = "Blocking Diode Limit";
    public const string PM_DefaultNameDiodeLimit = "Diode Limit";
    public const string PM_DefaultNameId = "Id";
    public const string PM_DefaultNameMinLimit = "MIN Limit";
    public const string PM_DefaultNameMaxLimit = "MAX Limit";
    public const string PM_DefaultNameNumberOfBypassDiodes = "Number of Bypass Diodes";

    //Marks for GUI_Models

    public const string GROUP_MARK_VisualInspection = "Visual Inspection";
    /// <summary>
    /// Most group marks join a FUNCTION_ text, a hyphen and a variant text; for example "RLO-One
    /// Shot" is FUNCTION_RLO, "-" and SUBFUNCTION_OneShot. Some, such as the VOC/ISC and
    /// Power-Voltage marks, use texts not found among the SUBFUNCTION_ values.
    /// </summary>
    public const string GROUP_MARK_RLOOneShot = "RLO-One Shot";
    public const string GROUP_MARK_RLOContPlus = "RLO-Cont. +";
    public const string GROUP_MARK_RLOContMinus = "RLO-Cont. -";
    public const string GROUP_MARK_Polarity = "Polarity";
    public const string GROUP_MARK_VOCISC = "VOC/ISC-Voc/Isc";
    public const string GROUP_MARK_VOCIOPER = "VOC/ISC-Voc/Oper. Current";
    public const string GROUP_MARK_FunctionalTests = "Functional Tests";
    public const string GROUP_MARK_PowerSinglePhase = "Power-Single-Phase Power Mode";
    public const string GROUP_MARK_PowerThreePhase = "Power-3-Phase Power Mode";
    public const string GROUP_MARK_PowerVoltage = "Power-Voltage";
    public const string GROUP_MARK_PowerCurrent = "Power-Current";
    /// <summary>
    /// The RINS (II) mark carries no variant part, while the RINS (I) marks add Single, Cont. + or
    /// Cont. -, and the wet mark uses "RINS-Wet".
    /// </summary>
    public const string GROUP_MARK_RINSII = "RINS (II)";
    public const string GROUP_MARK_RINSISingle = "RINS (I)-Single";
    public const string GROUP_MARK_RINSIContPlus = "RINS (I)-Cont. +";
    public const string GROUP_MARK_RINSIContMinus = "RINS (I)-Cont. -";
    public const string GROUP_MARK_RINSWet = "RINS-Wet";

    public const string GROUP_MARK_IVCurve = "I-V Curve";

    public const string GROUP_MARK_DiodeBypass = "Diode-Bypass";
    public const string GROUP_MARK_DiodeBlocking = "Diode-Blocking";
    public const string GROUP_MARK_DiodeDiode = "Diode-Diode";

    public const string GROUP_MARK_SPD = "SPD";

    /// <summary>
    /// The auto marks are FUNCTION_AutoTest, "-" and the matching SUBFUNCTION_AutoSxx text.
    /// </summary>
    public const string GROUP_MARK_AutoS01 = "Auto Test-Auto #S01";
    public const string GROUP_MARK_AutoS02 = "Auto Test-Auto #S02";
    public const string GROUP_MARK_AutoS03 = "Auto Test-Auto #S03";
    public const string GROUP_MARK_AutoS04 = "Auto Test-Auto #S04";
    public const string GROUP_MARK_AutoS05 = "Auto Test-Auto #S05";
    public const string GROUP_MARK_AutoS06 = "Auto Test-Auto #S06";
    public const string GROUP_MARK_AutoS07 = "Auto Test-Auto #S07";
    public const string GROUP_MARK_AutoS08 = "Auto Test-Auto #S08";


    /// <summary>
    /// Computes the minimum Voc for the whole string as "&gt;" plus a number. It reads Voc, the Voc
    /// temperature coefficient, temperature and module count from the step's parameters, adjusts
    /// Voc for the cell temperature relative to 25 °C, multiplies by the module count and takes 95
    /// %. A missing parameter makes FirstOrDefault return null. Dereferencing it throws, and the
    /// catch-all turns that, or any parse error, into "---".
    /// </summary>
    public static string GetVocLimit(TestResultModel vocTestStep)
    {
        try
        {
            // Each lookup takes the first parameter with that name; duplicates after it are
            // ignored.
            double voc = Convert.ToDouble(vocTestStep.Parameters.Where(o => o.Name == PM_DefaultNameVOC).FirstOrDefault().Value);
            double beta = Convert.ToDouble(vocTestStep.Parameters.Where(o => o.Name == PM_DefaultNameVOCTempCoefficient)
                .FirstOrDefault().Value);
            double tcell = Convert.ToDouble(
                vocTestStep.Parameters.Where(o => o.Name == PM_DefaultNameTemperature).FirstOrDefault().Value);
            double numberOfPanelsInString =
                Convert.ToDouble(vocTestStep.Parameters.Where(o => o.Name == PM_DefaultNameNumberOfModulesInString)
                    .FirstOrDefault().Value);
            // Example: Voc 40, beta -0.3, tcell 45 gives 1 + (-0.003)(-20) = 1.06, so 40 / 1.06 =
            // 37.74. Times 20 modules that is 754.7, and the next line makes it 717.0.
            double result = voc / (1 + beta / 100 * (25 - tcell)) * numberOfPanelsInString;
            result *= 0.95;
            // Results below 100 keep one decimal, larger ones none: 76.0 stays "76.0", and 716.98
            // becomes "717".
            int decimals = result < 100 ? 1 : 0;

            // The ">" marks the value as a lower bound. The "F" format with the same decimal count
            // keeps a trailing ".0" that Round alone would not show.
            return ">" + System.Math.Round(result, decimals).ToString("F" + decimals.ToString());
        }
        catch
        {
            // A bare catch makes every failure, whether missing parameter, bad number or anything
            // else, look the same to the caller.
            return "---";
        }
    }

    /// <summary>
    /// Same Voc formula as the model overload, but from four separate strings. It returns the bare
    /// number without the "&gt;" prefix, and "---" on failure.
    /// </summary>
    public static string GetVocLimit(string voc, string beta, string tcell, string numberOfPanelsInString)
    {
        try
        {
            double dvoc = Convert.ToDouble(voc);
            double dbeta = Convert.ToDouble(beta);
            double dtcell = Convert.ToDouble(tcell);
            double dnumberOfPanelsInString = Convert.ToDouble(numberOfPanelsInString);
            double result = dvoc / (1 + dbeta / 100 * (25 - dtcell)) * dnumberOfPanelsInString;
            result *= 0.95;
            int decimals = result < 100 ? 1 : 0;

            // Rounding follows the same below-100 rule as the model overload, so 76 prints "76.0"
            // and 717 prints "717".
            return System.Math.Round(result, decimals).ToString("F" + decimals.ToString());
        }
        catch
        {
            return "---";
        }
    }

    /// <summary>
    /// Computes the minimum Isc for the array as "&gt;" plus a one-decimal number. It reads Isc,
    /// its temperature coefficient, temperature, irradiance and the parallel string count, scales
    /// Isc by irradiance over 1000 and by temperature, multiplies by the strings and takes 95 %.
    /// Any missing or unparsable parameter yields "---".
    /// </summary>
    public static string GetIscLimit(TestResultModel iscTestStep)
    {
        try
        {
            // Irradiance is read from the same "Solar Irradiance" parameter that
            // TranslateMeasToStcIVCurve later treats as the measured value.
            double isc = Convert.ToDouble(iscTestStep.Parameters.Where(o => o.Name == PM_DefaultNameISC).FirstOrDefault()
                .Value);
            double alpha = Convert.ToDouble(iscTestStep.Parameters
                .Where(o => o.Name == PM_DefaultNameISCTempCoefficient).FirstOrDefault().Value);
            double tcell = Convert.ToDouble(iscTestStep.Parameters.Where(o => o.Name == PM_DefaultNameTemperature)
                .FirstOrDefault().Value);
            double irradiance = Convert.ToDouble(
                iscTestStep.Parameters.Where(o => o.Name == PM_DefaultNameSolarIrradiance)
                    .FirstOrDefault().Value);
            double numberOfStringsInParallel =
                Convert.ToDouble(iscTestStep.Parameters.Where(o => o.Name == PM_DefaultNameNumberOfStringsInParallel)
                    .FirstOrDefault().Value);
            // Isc limit: datasheet Isc scaled by measured irradiance over 1000 W/m² and by
            // temperature, times parallel strings, minus 5%. Example: 9 A at 800 W/m², alpha 0.05,
            // 45 °C, 2 strings gives 9 * 0.8 / 0.99 * 2 * 0.95 ≈ 13.8 A.
            double result = isc * irradiance / 1000 / (1 + alpha / 100 * (25 - tcell)) * numberOfStringsInParallel;
            result *= 0.95;
            // Unlike GetVocLimit, Isc always keeps exactly one decimal, whatever its size.
            return ">" + System.Math.Round(result, 1).ToString("F1");
        }
        catch
        {
            return "---";
        }
    }

    /// <summary>
    /// Computes the minimum operating current from Impp, irradiance and the parallel string count,
    /// with no temperature term. It returns "&gt;" plus one decimal, or "---" on any failure.
    /// </summary>
    public static string GetIopLimit(TestResultModel iopTestStep)
    {
        try
        {
            double impp = Convert.ToDouble(iopTestStep.Parameters.Where(o => o.Name == PM_DefaultNameImpp)
                .FirstOrDefault().Value);
            double irradiance = Convert.ToDouble(
                iopTestStep.Parameters.Where(o => o.Name == PM_DefaultNameSolarIrradiance)
                    .FirstOrDefault().Value);
            double numberOfStringsInParallel =
                Convert.ToDouble(iopTestStep.Parameters.Where(o => o.Name == PM_DefaultNameNumberOfStringsInParallel)
                    .FirstOrDefault().Value);
            // Example: Impp 8.5 A at 600 W/m² over 3 strings gives 8.5 × 0.6 × 3 = 15.3. After the
            // 95 % line that is 14.535, printed ">14.5".
            double result = impp * (irradiance / 1000) * numberOfStringsInParallel;
            result *= 0.95;
            return ">" + System.Math.Round(result, 1).ToString("F1");
        }
        catch
        {
            return "---";
        }
    }

    /// <summary>
    /// String form of GetIscLimit using the same formula. It returns the bare one-decimal number,
    /// or "---".
    /// </summary>
    public static string GetIscLimit(string isc, string alpha, string tcell, string irradiance,
        string numberOfStringsInParallel)
    {
        try
        {
            double dIsc = Convert.ToDouble(isc);
            double dalpha = Convert.ToDouble(alpha);
            double dtcell = Convert.ToDouble(tcell);
            double dirradiance = Convert.ToDouble(irradiance);
            double dnumberOfStringsInParallel = Convert.ToDouble(numberOfStringsInParallel);
            // Example: "9", "0.05", "45", "800", "2" gives 9 × 0.8 / 0.99 × 2 = 14.55, then 13.82
            // after 95 %, printed "13.8".
            double result = dIsc * dirradiance / 1000 / (1 + dalpha / 100 * (25 - dtcell)) * dnumberOfStringsInParallel;
            result *= 0.95;
            return System.Math.Round(result, 1).ToString("F1");
        }
        catch
        {
            return "---";
        }
    }

    /// <summary>
    /// String form of GetIopLimit; returns the bare one-decimal number, or "---".
    /// </summary>
    public static string GetIopLimit(string impp, string irradiance,
        string numberOfStringsInParallel)
    {
        try
        {
            double dImpp = Convert.ToDouble(impp);
            double dirradiance = Convert.ToDouble(irradiance);
            double dnumberOfStringsInParallel = Convert.ToDouble(numberOfStringsInParallel);
            double result = dImpp * (dirradiance / 1000) * dnumberOfStringsInParallel;
            result *= 0.95;
            return System.Math.Round(result, 1).ToString("F1");
        }
        catch
        {
            return "---";
        }
    }


    /// <summary>
    /// Builds the nominal array figures from the module parameters by scaling voltages by modules
    /// per string, currents by parallel strings, and power by both. It has two failure signals:
    /// null when a needed parameter is absent, and an empty IVCurveResultModel when one is present
    /// but does not parse. TranslateMeasToStcIVCurve calls it only after it has itself found and
    /// parsed the same parameters, so it then always gets a filled result.
    /// </summary>
    public static IVCurveResultModel CalculateNomIVCurveMeasurement(TestResultModel testResult)
    {
        var resultModel = new IVCurveResultModel();

        ParameterModel panelString = testResult.Parameters
            .FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfModulesInString);
        // Missing parameters return null, while the unparsable cases below return resultModel with
        // no fields set. Callers that need to know the difference must check both.
        if (panelString == null)
        {
            return null;
        }

        ParameterModel stringsInParallel =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfStringsInParallel);
        if (stringsInParallel == null)
        {
            return null;
        }

        double nPanelStrings;
        if (!double.TryParse(panelString.Value, out nPanelStrings))
        {
            return resultModel;
        }

        // A count of 0 is treated as 1 rather than rejected, so the nominal figures fall back to
        // those of a single module.
        if (nPanelStrings == 0)
        {
            nPanelStrings = 1;
        }

        double nParallelStrings;
        if (!double.TryParse(stringsInParallel.Value, out nParallelStrings))
        {
            return resultModel;
        }

        if (nParallelStrings == 0)
        {
            nParallelStrings = 1;
        }

        // The irradiance factor is fixed at 1, so every multiplication by it below leaves the
        // value unchanged, and the FF term (irradiance - 1) × 100 is 0.
        double irradiance = 1;

        ParameterModel vmppParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVmpp);
        if (vmppParameter == null)
        {
            return null;
        }

        double vmppLoc;
        if (!double.TryParse(vmppParameter.Value, out vmppLoc))
        {
            return resultModel;
        }

        ParameterModel vocParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVOC);
        if (vocParameter == null)
        {
            return null;
        }

        double vocLoc;
        if (!double.TryParse(vocParameter.Value, out vocLoc))
        {
            return resultModel;
        }

        ParameterModel imppParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameImpp);
        if (imppParameter == null)
        {
            return null;
        }

        double imppLoc;
        if (!double.TryParse(imppParameter.Value, out imppLoc))
        {
            return resultModel;
        }

        ParameterModel iscParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameISC);
        if (iscParameter == null)
        {
            return null;
        }

        double iscLoc;
        if (!double.TryParse(iscParameter.Value, out iscLoc))
        {
            return resultModel;
        }

        ParameterModel pmppParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNamePmpp);
        if (pmppParameter == null)
        {
            return null;
        }

        double pmppLoc;
        if (!double.TryParse(pmppParameter.Value, out pmppLoc))
        {
            return resultModel;
        }

        ParameterModel ffParameter = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameFF);
        if (ffParameter == null)
        {
            return null;
        }

        double ffLoc;
        if (!double.TryParse(ffParameter.Value, out ffLoc))
        {
            return resultModel;
        }

        // Example: module Voc 40 in strings of 20 gives 800. Module Isc 9 with 2 parallel strings
        // gives 18.
        double voc = vocLoc * nPanelStrings * irradiance;

        double isc = iscLoc * nParallelStrings * irradiance;

        double vmpp = vmppLoc * nPanelStrings * irradiance;

        double impp = imppLoc * nParallelStrings * irradiance;

        // Pmpp scales with both counts: 300 W × 20 × 2 = 12000.
        double pmpp = pmppLoc * nPanelStrings * nParallelStrings * irradiance * irradiance;

        // With irradiance 1, FF equals the stored FF parameter unchanged.
        double ff = ffLoc + (irradiance - 1) * 100;


        // Values are rounded to two decimals and formatted with the default ToString, so the
        // decimal separator follows the current culture, and CalculateStatus parses them back the
        // same way.
        resultModel.Voc = System.Math.Round(voc, 2).ToString();
        resultModel.Isc = System.Math.Round(isc, 2).ToString();
        resultModel.Vmpp = System.Math.Round(vmpp, 2).ToString();
        resultModel.Impp = System.Math.Round(impp, 2).ToString();
        resultModel.Pmpp = System.Math.Round(pmpp, 2).ToString();
        resultModel.FF = System.Math.Round(ff, 2).ToString();

        return resultModel;
    }

    /// <summary>
    /// Builds a nominal I-V curve as 128 points from 0 V to Voc, scaled by modules per string,
    /// parallel strings and a multiplier parsed from factor. Any missing or unparsable input
    /// returns an empty list rather than null. The curve is a single exponential fitted to pass
    /// through (Vmpp, Impp) and reach zero current at Voc.
    /// </summary>
    public static List<IVCurveModel> CreateNomIVCurvePoints(TestResultModel testResult, string factor)
    {
        List<IVCurveModel> ivCurveData = new List<IVCurveModel>();
        // 128 points are the same maximum that TranslateMeasToStcIVCurve accepts for a measured
        // curve.
        int nPoints = 128;

        ParameterModel panelString = testResult.Parameters
            .FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfModulesInString);
        if (panelString == null)
        {
            return ivCurveData;
        }

        ParameterModel stringsInParallel =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfStringsInParallel);
        if (stringsInParallel == null)
        {
            return ivCurveData;
        }

        double nPanelStrings;
        if (!double.TryParse(panelString.Value, out nPanelStrings))
        {
            return ivCurveData;
        }

        if (nPanelStrings == 0)
        {
            nPanelStrings = 1;
        }

        double nParallelStrings;
        if (!double.TryParse(stringsInParallel.Value, out nParallelStrings))
        {
            return ivCurveData;
        }

        if (nParallelStrings == 0)
        {
            nParallelStrings = 1;
        }

        double irradiance;
        // factor scales both voltage and current of every point. "1" gives the nominal curve,
        // "0.5" halves both axes.
        if (!double.TryParse(factor, out irradiance))
        {
            return ivCurveData;
        }

        double vmpp;
        // A missing Vmpp, Voc, Impp or Isc parameter reads as null, which does not parse.
        if (!double.TryParse(
                testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVmpp)?.Value,
                out vmpp))
        {
            return ivCurveData;
        }

        double voc;
        if (!double.TryParse(testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVOC)?.Value,
                out voc))
        {
            return ivCurveData;
        }

        double impp;
        if (!double.TryParse(testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameImpp)?.Value,
                out impp))
        {
            return ivCurveData;
        }

        double isc;
        if (!double.TryParse(testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameISC)?.Value,
                out isc))
        {
            return ivCurveData;
        }

        // Setting I(Vmpp) = Impp in I = Isc(1 - e^(a(u - Voc))) solves to a = ln((Isc -
        // Impp)/Isc)/(Vmpp - Voc). Example: Voc 40, Isc 9, Vmpp 32, Impp 8.5 give ln(0.0556)/(-8)
        // ≈ 0.361. Vmpp equal to Voc, or Impp equal to Isc, makes a infinite and returns the empty
        // list.
        double aVoc = 1 / (vmpp - voc) * System.Math.Log((isc - impp) / isc);
        if (double.IsInfinity(aVoc))
        {
            return ivCurveData;
        }

        // Dividing by nPoints - 1 makes the last point land exactly on Voc: i = 127 gives u = Voc
        // and therefore I = 0.
        double stepVoc = voc / (nPoints - 1);

        for (int i = 0; i < nPoints; i++)
        {
            double u = i * stepVoc;
            // At u = 0 with the example above, e^(0.361 × -40) ≈ 5e-7, so the first point's
            // current is essentially Isc.
            double I0 = isc * (1 - System.Math.Exp(aVoc * (u - voc)));
            // Module voltage and current are scaled to the array: with 20 modules and factor 1, u
            // = 40 V becomes U = 800 V.
            double U = nPanelStrings * u * irradiance;
            double I = nParallelStrings * I0 * irradiance;
            // Points are stored as one-decimal strings formatted with the current culture.
            ivCurveData.Add(new IVCurveModel()
            {
                U = System.Math.Round(U, 1).ToString(),
                I = System.Math.Round(I, 1).ToString()
            });
        }

        return ivCurveData;
    }


    /// <summary>
    /// Moves a measured array I-V curve to 25 °C and 1000 W/m², takes Voc, Isc, Vmpp, Impp, Pmpp
    /// and FF from the moved points, and judges each against the nominal figures within
    /// ±PassCriteria %. Every required parameter and the VOC MEAS and ISC MEAS subresults must be
    /// present and parse, the counts and irradiance must be positive, and the curve may hold at
    /// most 128 points. Otherwise it returns null, which RecalculateIVCurve treats as "leave the
    /// result unchanged".
    /// </summary>
    public static IVCurveResultModel TranslateMeasToStcIVCurve(TestResultModel testResult)
    {
        int nPoints = 128;
        // The count check runs before anything else, so IvCurvePointsMeas must not be null.
        if (testResult.IvCurvePointsMeas.Count > nPoints)
        {
            // Error - too many points
            return null;
        }

        IVCurveResultModel iVCurveResultModel = new IVCurveResultModel();

        ParameterModel panelString = testResult.Parameters
            .FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfModulesInString);
        if (panelString == null)
        {
            return null;
        }

        ParameterModel paramStringsInParallel =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameNumberOfStringsInParallel);
        if (paramStringsInParallel == null)
        {
            return null;
        }

        ParameterModel paramPassCriteria =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNamePassCriteria);
        if (paramPassCriteria == null)
        {
            return null;
        }

        ParameterModel paramVoc = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVOC);
        if (paramVoc == null)
        {
            return null;
        }

        ParameterModel paramIsc = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameISC);
        if (paramIsc == null)
        {
            return null;
        }

        ParameterModel paramVmpp = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVmpp);
        if (paramVmpp == null)
        {
            return null;
        }

        ParameterModel paramImpp = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameImpp);
        if (paramImpp == null)
        {
            return null;
        }

        ParameterModel paramPmpp = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNamePmpp);
        if (paramPmpp == null)
        {
            return null;
        }

        ParameterModel paramFF = testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameFF);
        if (paramFF == null)
        {
            return null;
        }


        // Measured irradiance and temperature are taken from Parameters, not from Subresults, even
        // though SR_ names are used for the lookup.
        ParameterModel paramIrradiance =
            testResult.Parameters.FirstOrDefault(o => o.Name == SR_DefaultNameSolarIrradiance);
        if (paramIrradiance == null)
        {
            return null;
        }

        ParameterModel paramMeasTemp = testResult.Parameters.FirstOrDefault(o => o.Name == SR_DefaultNameTemperature);
        if (paramMeasTemp == null)
        {
            return null;
        }

        ParameterModel paramISCTempCoeff =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameISCTempCoefficient);
        if (paramISCTempCoeff == null)
        {
            return null;
        }

        ParameterModel paramVOCTempCoeff =
            testResult.Parameters.FirstOrDefault(o => o.Name == PM_DefaultNameVOCTempCoefficient);
        if (paramVOCTempCoeff == null)
        {
            return null;
        }

        // Only VOC MEAS and ISC MEAS are required; ISC MEAS feeds the irradiance correction below.
        // The other MEAS subresults are not read.
        SubResultModel subResultVocMeas =
            testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameVocMeas);
        if (subResultVocMeas == null)
        {
            return null;
        }

        SubResultModel subResultIscMeas =
            testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameIscMeas);
        if (subResultIscMeas == null)
        {
            return null;
        }


        double nPanelStrings;
        if (!double.TryParse(panelString.Value, out nPanelStrings))
        {
            return null;
        }

        // Unlike CalculateNomIVCurveMeasurement, which maps 0 to 1, here a zero or negative count
        // rejects the whole calculation.
        if (nPanelStrings <= 0)
        {
            return null;
        }

        double nParallelStrings;
        if (!double.TryParse(paramStringsInParallel.Value, out nParallelStrings))
        {
            return null;
        }

        if (nParallelStrings <= 0)
        {
            return null;
        }

        double passCriteria;
        if (!double.TryParse(paramPassCriteria.Value, out passCriteria))
        {
            return null;
        }

        double voc;
        if (!double.TryParse(paramVoc.Value, out voc))
        {
            return null;
        }

        double isc;
        if (!double.TryParse(paramIsc.Value, out isc))
        {
            return null;
        }

        double vmpp;
        if (!double.TryParse(paramVmpp.Value, out vmpp))
        {
            return null;
        }

        double impp;
        if (!double.TryParse(paramImpp.Value, out impp))
        {
            return null;
        }

        double pmpp;
        if (!double.TryParse(paramPmpp.Value, out pmpp))
        {
            return null;
        }

        double ff;
        if (!double.TryParse(paramFF.Value, out ff))
        {
            return null;
        }

        double irradiance;
        if (!double.TryParse(paramIrradiance.Value, out irradiance))
        {
            return null;
        }

        // A positive irradiance keeps 1000 / irradiance finite in the current correction below.
        if (irradiance <= 0)
        {
            return null;
        }

        double tMeas;
        if (!double.TryParse(paramMeasTemp.Value, out tMeas))
        {
            return null;
        }

        double alpha;
        if (!double.TryParse(paramISCTempCoeff.Value, out alpha))
        {
            return null;
        }

        double beta;
        if (!double.TryParse(paramVOCTempCoeff.Value, out beta))
        {
            return null;
        }

        double vocMeas;
        if (!double.TryParse(subResultVocMeas.Value, out vocMeas))
        {
            return null;
        }

        double iscMeas;
        if (!double.TryParse(subResultIscMeas.Value, out iscMeas))
        {
            return null;
        }


        // Pmpp reads "0" until a point sets it; maxPower keeps the unrounded power it was set from.
        iVCurveResultModel.Pmpp = "0";
        double maxPower = double.MinValue;
        // The loop both builds the STC point list and tracks the maximum-power point. With no
        // measured points, Voc, Isc, Vmpp and Impp stay unset.
        for (int i = 0; i < testResult.IvCurvePointsMeas.Count; i++)
        {
            // Each point's current gets the same offset: ISC MEAS × (1000/irradiance - 1), plus
            // the Isc temperature term for all parallel strings. Example: ISC MEAS 7.2 A at 800
            // W/m² adds 1.8, and 2 × 9 × 0.0005 × (-20) adds -0.18, so 5.00 A becomes 6.62 A.
            double curr = Convert.ToDouble(testResult.IvCurvePointsMeas[i].I) +
                          iscMeas * (1000 / irradiance - 1) +
                          nParallelStrings * isc * (alpha / 100) * (25 - tMeas);
            // Two roundings are kept: two decimals for the reported Isc, Impp, Vmpp and Voc
            // figures, and one decimal for the plotted point and the power.
            var roundedParameterCurr = System.Math.Round(curr, 2);
            var roundedCurr = System.Math.Round(curr, 1);
            // Voltage is shifted only by the Voc temperature term for the whole string; irradiance
            // does not change the voltage here. Example: 20 modules, Voc 40, beta -0.3, tMeas 45
            // gives 20 * 40 * -0.003 * -20 = +48 V.
            double volt = Convert.ToDouble(testResult.IvCurvePointsMeas[i].U) + nPanelStrings * voc * (beta / 100) * (25 - tMeas);
            var roundedParameterVolt = System.Math.Round(volt, 2);
            var roundedVolt = System.Math.Round(volt, 1);
            iVCurveResultModel.IVCurveStcPoints.Add(new IVCurveModel()
                { U = roundedVolt.ToString(), I = roundedCurr.ToString() });
            // Power comes from the one-decimal voltage and current. Example: 640.3 V × 17.1 A =
            // 10949.13, which becomes 10949.1.
            double p = System.Math.Round(roundedVolt * roundedCurr, 1);

            // The first measured point supplies Isc, so the measured list is expected to start at
            // the low-voltage end.
            if (i == 0)
            {
                iVCurveResultModel.Isc = roundedParameterCurr.ToString();
                iVCurveResultModel.Pmpp = (p).ToString("F0");
                iVCurveResultModel.Vmpp = roundedParameterVolt.ToString();
                iVCurveResultModel.Impp = roundedParameterCurr.ToString();
            }

            // The last measured point supplies Voc, the high-voltage end of the same ordering.
            if (i == testResult.IvCurvePointsMeas.Count - 1)
            {
                iVCurveResultModel.Voc = roundedParameterVolt.ToString();
            }

            // Pmpp is stored as an "F0" string, so the comparison runs against the unrounded
            // maximum kept beside it rather than its whole-number spelling.
            if (p > maxPower)
            {
                maxPower = p;
                iVCurveResultModel.Pmpp = (p).ToString("F0");
                iVCurveResultModel.Vmpp = roundedParameterVolt.ToString();
                iVCurveResultModel.Impp = roundedParameterCurr.ToString();
            }
        }

        // FF = 100 × Vmpp × Impp / (Voc × Isc), computed from the two-decimal strings just set.
        // Example: 640 × 17 / (800 × 18) = 0.7556, stored as "75.6".
        double ffl = 100 * Convert.ToDouble(iVCurveResultModel.Vmpp) * Convert.ToDouble(iVCurveResultModel.Impp)
                     / (Convert.ToDouble(iVCurveResultModel.Voc) * Convert.ToDouble(iVCurveResultModel.Isc));
        iVCurveResultModel.FF = System.Math.Round(ffl, 1).ToString();

        // All parameters used by the nominal calculation have been found and parsed above, so
        // nomIVCurve is non-null with every field filled.
        IVCurveResultModel nomIVCurve = CalculateNomIVCurveMeasurement(testResult);
        // Each figure gets its own status; Pmpp is compared as the whole-number "F0" string
        // against a two-decimal nominal value.
        iVCurveResultModel.VocStatus = CalculateStatus(iVCurveResultModel.Voc, nomIVCurve.Voc, passCriteria);
        iVCurveResultModel.IscStatus = CalculateStatus(iVCurveResultModel.Isc, nomIVCurve.Isc, passCriteria);
        iVCurveResultModel.VmppStatus = CalculateStatus(iVCurveResultModel.Vmpp, nomIVCurve.Vmpp, passCriteria);
        iVCurveResultModel.ImppStatus = CalculateStatus(iVCurveResultModel.Impp, nomIVCurve.Impp, passCriteria);
        iVCurveResultModel.PmppStatus = CalculateStatus(iVCurveResultModel.Pmpp, nomIVCurve.Pmpp, passCriteria);
        iVCurveResultModel.FFStatus = CalculateStatus(iVCurveResultModel.FF, nomIVCurve.FF, passCriteria);

        return iVCurveResultModel;
    }


    /// <summary>
    /// Judges a measured string against a nominal string within ±passCriteria percent, inclusive at
    /// both ends. Either string failing to parse yields NOTVALID.
    /// </summary>
    private static SftEval CalculateStatus(string result, string nominalValue, double passCriteria)
    {
        SftEval retValue = SftEval.NOTVALID;
        double nomValue;
        if (!double.TryParse(nominalValue, out nomValue))
        {
            return retValue;
        }

        // Example: nominal 800 and passCriteria 5 give a band of 760 to 840, so 790 passes and 850
        // fails. A negative nominal value gives criteriaMin above criteriaMax, and then no value
        // can pass.
        double criteriaMin = nomValue * (1 - passCriteria / 100);
        double criteriaMax = nomValue * (1 + passCriteria / 100);

        double measValue;
        if (!double.TryParse(result, out measValue))
        {
            return retValue;
        }

        // The else-if is the exact opposite of this test for ordinary numbers, so a parsed result
        // ends PASS or FAIL. It stays NOTVALID only when a NaN makes both comparisons false.
        if (criteriaMin <= measValue && measValue <= criteriaMax)
        {
            retValue = SftEval.PASS;
        }
        else if (criteriaMin > measValue || measValue > criteriaMax)
        {
            retValue = SftEval.FAIL;
        }

        return retValue;
    }

    /// <summary>
    /// Recomputes the STC figures for an I-V curve result in place and returns the same object.
    /// When TranslateMeasToStcIVCurve returns null, nothing is changed.
    /// </summary>
    public static TestResultModel RecalculateIVCurve(TestResultModel testResult)
    {
        IVCurveResultModel resultModel = TranslateMeasToStcIVCurve(testResult);

        if (resultModel != null)
        {
            // Each STC subresult must already exist: FirstOrDefault returns null for a missing
            // name, and the next line then throws.
            SubResultModel subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameVocStc);
            subresult.Value = resultModel.Voc;
            subresult.Passed = resultModel.VocStatus;

            subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameIscStc);
            subresult.Value = resultModel.Isc;
            subresult.Passed = resultModel.IscStatus;

            subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameVmppStc);
            subresult.Value = resultModel.Vmpp;
            subresult.Passed = resultModel.VmppStatus;

            subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameImppStc);
            subresult.Value = resultModel.Impp;
            subresult.Passed = resultModel.ImppStatus;

            subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNamePmppStc);
            subresult.Value = resultModel.Pmpp;
            subresult.Passed = resultModel.PmppStatus;

            subresult = testResult.Subresults.FirstOrDefault(o => o.Name == SR_DefaultNameFFStc);
            subresult.Value = resultModel.FF;
            subresult.Passed = resultModel.FFStatus;

            // The overall verdict covers every subresult, not just the six STC ones. The first
            // FAIL wins and stops the loop; otherwise any PASS gives PASS; if neither is found it
            // stays NOT_JUDGED.
            testResult.Passed = SftEval.NOT_JUDGED;
            foreach (var res in testResult.Subresults)
            {
                if (res.Passed == SftEval.FAIL)
                {
                    testResult.Passed = SftEval.FAIL;
                    break;
                }

                if (res.Passed == SftEval.PASS)
                {
                    testResult.Passed = SftEval.PASS;
                }
            }

            // The STC point list is replaced with the newly built list, not merged with the old
            // one.
            testResult.IvCurvePointsStc = resultModel.IVCurveStcPoints;
        }

        return testResult;
    }

    /// <summary>
    /// Visual inspection subresults are laid out as 43 IEC points at indexes 0 to 42, then 20
    /// safety points at 43 to 62, then the IEC overall at 63 and the safety overall at 64. These
    /// are mutable statics, and the parameterless overloads below read them.
    /// </summary>
    public static int IecOverallIndex = 63;
    public static int SafetyOverallIndex = 64;

    /// <summary>
    /// 43 + 20 = 63, which equals IecOverallIndex and TotalNumberOfVisualSubresultsWithoutOverall,
    /// so the overall entries follow directly after the points.
    /// </summary>
    public static int NumberOfIecPoints = 43;
    public static int NumberOfSafetyPoints = 20;
    /// <summary>
    /// 63 points plus the two overall entries give 65 subresults in total.
    /// </summary>
    public static int TotalNumberOfVisualSubresults = 65;
    public static int TotalNumberOfVisualSubresultsWithoutOverall = 63;
    public static int VisualPointWhichIsRemoved = 34;

    /// <summary>
    /// Ascending positions inside the 0 to 62 point range.
    /// </summary>
    public static int VisualGeneralIndex = 0;
    public static int VisualDCSystemGeneralIndex = 1;
    public static int VisualDCSystemProtectionAgainstElectricShockIndex = 5;
    public static int VisualDCSystemProtectionAgainstTheEffectsIndex = 8;
    public static int VisualDCSystemProtectionAgainstOvercurrentIndex = 12;
    public static int VisualDCSystemEarthingAndBondingIndex = 16;
    public static int VisualDCSystemProtectionAgainstTheEffectsOfLightingIndex = 20;
    public static int VisualDCSystemSelectionIndex = 23;
    public static int VisualACSystemIndex = 30;
    public static int VisualLabellingAndIdentificationIndex = 34;
    public static int VisualDCSystemOfThePVInstallationIndex = 43;
    public static int VisualProtectionAgainstOvervoltageIndex = 52;
    public static int VisualInscriptionsAndLabellingIndex = 54;

    /// <summary>
    /// Runs the IEC overall with the default layout of 43 points and the overall at index 63.
    /// </summary>
    public static void CalcIECOverall(TestResultModel visualTestResult)
    {
        CalcIECOverall(visualTestResult, NumberOfIecPoints, IecOverallIndex);
    }

    /// <summary>
    /// Writes a verdict into the overall subresult from the first numberOfIecPoints entries. Any
    /// FAIL gives FAIL. PASS needs at least one PASS and every point PASS or NOT_JUDGED. Anything
    /// else, including all points NOT_JUDGED or any NOTVALID point, gives NOT_JUDGED. The list must
    /// have at least max(numberOfIecPoints, iecOverallIndex + 1) entries.
    /// </summary>
    public static void CalcIECOverall(TestResultModel visualTestResult, int numberOfIecPoints, int iecOverallIndex)
    {
        // Resetting first stops a verdict from an earlier run leaking through when no point
        // changes it.
        visualTestResult.Subresults[iecOverallIndex].Passed = SftEval.NOT_JUDGED;
        int nPass = 0;
        int nNotJudged = 0;
        int nShown = 0;
        for (int i = 0; i < numberOfIecPoints; i++)
        {
            // Breaking on the first FAIL leaves the counters partial, which is why the final check
            // only overrides when the verdict is not FAIL.
            if (visualTestResult.Subresults[i].Passed == SftEval.FAIL)
            {
                visualTestResult.Subresults[iecOverallIndex].Passed = SftEval.FAIL;
                break;
            }

            if (visualTestResult.Subresults[i].Passed == SftEval.PASS)
            {
                visualTestResult.Subresults[iecOverallIndex].Passed = SftEval.PASS;
                nPass++;
            }
            else if (visualTestResult.Subresults[i].Passed == SftEval.NOT_JUDGED)
            {
                nNotJudged++;
            }
            else if (visualTestResult.Subresults[i].Passed == SftEval.NOTVALID)
            {
                nShown++;
            }
        }

        // Example with 43 points: 40 PASS and 3 NOT_JUDGED sum to 43, so PASS stands. 42 PASS and
        // 1 NOTVALID sum to 42, so the verdict falls back to NOT_JUDGED.
        if ((nPass + nNotJudged < numberOfIecPoints && visualTestResult.Subresults[iecOverallIndex].Passed !=
                SftEval.FAIL) || nNotJudged == numberOfIecPoints)
        {
            visualTestResult.Subresults[iecOverallIndex].Passed = SftEval.NOT_JUDGED;
        }
    }

    /// <summary>
    /// Runs the safety overall with the default layout: points 43 to 62, overall at index 64.
    /// </summary>
    public static void CalcSafetyOverall(TestResultModel visualTestResult)
    {
        CalcSafetyOverall(visualTestResult, NumberOfIecPoints, NumberOfSafetyPoints, SafetyOverallIndex);
    }

    /// <summary>
    /// Same rule as CalcIECOverall, applied to the numberOfSafetyPoints entries that start right
    /// after the IEC points.
    /// </summary>
    public static void CalcSafetyOverall(TestResultModel visualTestResult, int numberOfIecPoints,
        int numberOfSafetyPoints, int safetyOverallIndex)
    {
        visualTestResult.Subresults[safetyOverallIndex].Passed = SftEval.NOT_JUDGED;
        int nPass = 0;
        int nNotJudged = 0;
        int nShown = 0;
        // With the defaults this walks indexes 43 through 62, so the IEC and safety ranges never
        // overlap.
        for (int i = numberOfIecPoints; i < numberOfIecPoints + numberOfSafetyPoints; i++)
        {
            if (visualTestResult.Subresults[i].Passed == SftEval.FAIL)
            {
                visualTestResult.Subresults[safetyOverallIndex].Passed = SftEval.FAIL;
                break;
            }

            if (visualTestResult.Subresults[i].Passed == SftEval.PASS)
            {
                visualTestResult.Subresults[safetyOverallIndex].Passed = SftEval.PASS;
                nPass++;
            }
            else if (visualTestResult.Subresults[i].Passed == SftEval.NOT_JUDGED)
            {
                nNotJudged++;
            }
            else if (visualTestResult.Subresults[i].Passed == SftEval.NOTVALID)
            {
                nShown++;
            }
        }

        if ((nPass + nNotJudged < numberOfSafetyPoints && visualTestResult.Subresults[safetyOverallIndex].Passed !=
                SftEval.FAIL) || nNotJudged == numberOfSafetyPoints)
        {
            visualTestResult.Subresults[safetyOverallIndex].Passed = SftEval.NOT_JUDGED;
        }
    }

    /// <summary>
    /// Combines the two overall subresults at their default indexes 63 and 64.
    /// </summary>
    public static void CalcVisualTestResultStatus(TestResultModel visualTestResult)
    {
        CalcVisualTestResultStatus(visualTestResult, IecOverallIndex, SafetyOverallIndex);
    }

    /// <summary>
    /// Reads only the two overall entries, so CalcIECOverall and CalcSafetyOverall must run first.
    /// FAIL in either gives FAIL; otherwise PASS in either gives PASS. The Result text is updated
    /// only in those two cases.
    /// </summary>
    public static void CalcVisualTestResultStatus(TestResultModel visualTestResult, int iecOverallIndex, int safetyOverallIndex)
    {
        // When neither overall entry is FAIL or PASS, Passed stays NOTVALID and Result keeps
        // whatever text it had before.
        visualTestResult.Passed = SftEval.NOTVALID;

        // A FAIL in one section outweighs a PASS in the other.
        if (visualTestResult.Subresults[iecOverallIndex].Passed == SftEval.FAIL ||
            visualTestResult.Subresults[safetyOverallIndex].Passed == SftEval.FAIL)
        {
            visualTestResult.Passed = SftEval.FAIL;
            TestStepConstants.SetPassFailStringForTestResultEval(visualTestResult);
        }
        else if (visualTestResult.Subresults[iecOverallIndex].Passed == SftEval.PASS ||
                 visualTestResult.Subresults[safetyOverallIndex].Passed == SftEval.PASS)
        {
            visualTestResult.Passed = SftEval.PASS;
            TestStepConstants.SetPassFailStringForTestResultEval(visualTestResult);
        }
    }

    /// <summary>
    /// Applies the same rule as CalcIECOverall to all functional subresults, but the final check
    /// uses a fixed count of 3. PASS therefore needs the three entries to be PASS or NOT_JUDGED
    /// with at least one PASS.
    /// </summary>
    public static void CalcFunctionalTestResult(TestResultModel functionalTestResults)
    {
        int nPass = 0;
        int nNotJudged = 0;
        functionalTestResults.Passed = SftEval.NOT_JUDGED;
        for (int i = 0; i < functionalTestResults.Subresults.Count; i++)
        {
            if (functionalTestResults.Subresults[i].Passed == SftEval.FAIL)
            {
                functionalTestResults.Passed = SftEval.FAIL;
                break;
            }

            if (functionalTestResults.Subresults[i].Passed == SftEval.PASS)
            {
                functionalTestResults.Passed = SftEval.PASS;
                nPass++;
            }
            else if (functionalTestResults.Subresults[i].Passed == SftEval.NOT_JUDGED)
            {
                nNotJudged++;
            }
        }

        // Example: PASS, PASS, NOT_JUDGED sum to 3, so PASS stands. PASS, NOTVALID, NOTVALID sum
        // to 1, so the verdict becomes NOT_JUDGED.
        if ((nPass + nNotJudged < 3 && functionalTestResults.Passed != SftEval.FAIL) || nNotJudged == 3)
        {
            functionalTestResults.Passed = SftEval.NOT_JUDGED;
        }
    }

    /// <summary>
    /// Copies the per-point visual evaluations from a new result into an old one for indexes 0 to
    /// 62. A NOTVALID entry in the new result means "no new value", and the old one is kept. The
    /// overall entries at 63 and 64 are not copied, so the overall calculations must be rerun
    /// afterwards.
    /// </summary>
    public static void MergeVisualTestSubresults(TestResultModel oldVisualResult, TestResultModel newVisualResult)
    {
        for (int i = 0; i < IecOverallIndex; i++)
        {
            // Both lists need at least IecOverallIndex entries, or indexing throws.
            if (newVisualResult.Subresults[i].Passed != SftEval.NOTVALID)
            {
                oldVisualResult.Subresults[i].Passed = newVisualResult.Subresults[i].Passed;
            }
        }
    }

    /// <summary>
    /// Same merge for the first three functional subresults; NOTVALID in the new result keeps the
    /// old evaluation. Both lists need at least three entries.
    /// </summary>
    public static void MergeFunctionalTestSubresults(TestResultModel oldVisualResult, TestResultModel newVisualResult)
    {
        for (int i = 0; i < 3; i++)
        {
            if (newVisualResult.Subresults[i].Passed != SftEval.NOTVALID)
            {
                oldVisualResult.Subresults[i].Passed = newVisualResult.Subresults[i].Passed;
            }
        }
    }

    /// <summary>
    /// Turns "a.b.c" into the number a × 1000000 + b × 1000 + c; for example "2.15.7" gives 2000000
    /// + 15000 + 7 = 2015007. Text after a third dot is ignored. Fewer than two dots makes
    /// Substring throw. Parts of 1000 or more spill into the next field ("1.2000.3" gives 3000003),
    /// and a first part above 4294 makes Convert.ToUInt32 throw OverflowException.
    /// </summary>
    public static uint GetFWNumberFromString(string inputFwVersion)
    {
        int indexFirstPoint = GetNthIndex(inputFwVersion, '.', 1);
        int indexSecondPoint = GetNthIndex(inputFwVersion, '.', 2);
        int indexThirdPoint = GetNthIndex(inputFwVersion, '.', 3);
        // Without a third dot, the third part runs to the end of the string.
        if (indexThirdPoint == -1)
        {
            indexThirdPoint = inputFwVersion.Length;
        }


        string firstNumber = inputFwVersion.Substring(0, indexFirstPoint);
        string secondNumber =
            inputFwVersion.Substring(indexFirstPoint + 1, (indexSecondPoint) - indexFirstPoint - 1);
        string thirdNumber =
            inputFwVersion.Substring(indexSecondPoint + 1, (indexThirdPoint) - indexSecondPoint - 1);

        // Appending zeros as text multiplies by 10^6 and 10^3 before parsing, so the first part
        // must be plain digits for the padded text to parse.
        string result = firstNumber + "000000";
        secondNumber = secondNumber + "000";
        return Convert.ToUInt32(result) + Convert.ToUInt32(secondNumber) + Convert.ToUInt32(thirdNumber);
    }

    /// <summary>
    /// Returns the index of the n-th occurrence of t, counting from 1, or -1 if there are fewer
    /// than n. An n of 0 or less never matches and also gives -1.
    /// </summary>
    public static int GetNthIndex(string s, char t, int n)
    {
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == t)
            {
                count++;
                if (count == n)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Writes "Fail", "Pass" or "NA" into the subresult's Value to match its evaluation. Any other
    /// evaluation, such as NOTVALID, leaves Value untouched.
    /// </summary>
    public static void SetPassFailStringForSubresEval(SubResultModel subresult)
    {
        switch (subresult.Passed)
        {
            case SftEval.FAIL:
                subresult.Value = "Fail";
                break;
            case SftEval.PASS:
                subresult.Value = "Pass";
                break;
            case SftEval.NOT_JUDGED:
                subresult.Value = "NA";
                break;
        }
    }

    /// <summary>
    /// Same mapping as the subresult version, written to Result; NOTVALID leaves Result as it was.
    /// </summary>
    public static void SetPassFailStringForTestResultEval(TestResultModel result)
    {
        switch (result.Passed)
        {
            case SftEval.FAIL:
                result.Result = "Fail";
                break;
            case SftEval.PASS:
                result.Result = "Pass";
                break;
            case SftEval.NOT_JUDGED:
                result.Result = "NA";
                break;
        }
    }

    /// <summary>
    /// Returns its input unchanged.
    /// </summary>
    public static string SetResultDescription(string eval)
    {
        return eval;
    }

    /// <summary>
    /// A cable material selected by Name. GetSpecificValue picks a per-material, per-cross-section
    /// number; only "Copper" and "Aluminum" have their own tables.
    /// </summary>
    public class RloCableMaterial
    {
        public string Name { get; set; }

        public RloCableMaterial(string name)
        {
            Name = name;
        }

        public double GetSpecificValue(double crossSection)
        {
            switch (Name)
            {
                case "Copper":
                {
                    // The switch compares doubles for exact equality, so only cross-sections equal
                    // to one of the listed literals, such as those in
                    // RloCopperCrossSectionCollection, hit their own case. A value like 1.5000001
                    // falls to the default.
                    switch (crossSection)
                    {
                        case 1.5:
                            return 18.15e-3;
                        case 2.5:
                            return 18.525e-3;
                        case 4.0:
                            return 18.44e-3;
                        case 6.0:
                            return 18.48e-3;
                        case 10.0:
                            return 18.30e-3;
                        case 16.0:
                            return 18.40e-3;
                        case 25.0:
                            return 18.175e-3;
                        case 35.0:
                            return 18.34e-3;
                        case 50.0:
                            return 19.35e-3;
                        default:
                            // A copper cross-section that is not listed gets the same value as 1.5
                            // mm².
                            return 18.15e-3;
                    }
                }
                case "Aluminum":
                {
                    switch (crossSection)
                    {
                        case 10:
                            return 30.80e-3;
                        case 16.0:
                            return 30.56e-3;
                        case 25:
                            return 30.00e-3;
                        case 35:
                            return 30.38e-3;
                        case 50:
                            return 32.05e-3;
                        default:
                            // An aluminum cross-section that is not listed gets the same value as
                            // 10 mm².
                            return 30.80e-3;
                    }
                }
                default:
                {
                    // Any other Name, including an empty one, gets a single fixed value whatever
                    // the cross-section.
                    return 97.1e-3;
                }
            }
        }
    }

    /// <summary>
    /// A cross-section entry for selection lists; Value is the number matched by GetSpecificValue.
    /// </summary>
    public class RloCrossSection
    {
        public string Display { get; set; }
        public string Unit { get; set; }
        public double Value { get; set; }

        public RloCrossSection(double value)
        {
            Value = value;
            Unit = "mm²";
            // Display is built once here with the current culture, for example "1.5 mm²" or "1,5
            // mm²". Changing Value or Unit later does not update it.
            Display = Value.ToString() + " " + Unit;
        }
    }

    /// <summary>
    /// A shared static list of the two materials. Their names match the two tables in
    /// GetSpecificValue exactly.
    /// </summary>
    public static ObservableCollection<RloCableMaterial> RloCableMaterialCollection =
        new ObservableCollection<RloCableMaterial>()
        {
            new RloCableMaterial("Copper"),
            new RloCableMaterial("Aluminum"),
        };

    /// <summary>
    /// The nine copper sizes listed here are exactly the copper cases in GetSpecificValue.
    /// </summary>
    public static ObservableCollection<RloCrossSection> RloCopperCrossSectionCollection =
        new ObservableCollection<RloCrossSection>()
        {
            new RloCrossSection(1.5),
            new RloCrossSection(2.5),
            new RloCrossSection(4.0),
            new RloCrossSection(6.0),
            new RloCrossSection(10.0),
            new RloCrossSection(16.0),
            new RloCrossSection(25.0),
            new RloCrossSection(35.0),
            new RloCrossSection(50.0),
        };

    /// <summary>
    /// The five aluminum sizes listed here are exactly the aluminum cases in GetSpecificValue. Like
    /// the other collections, this list is a single mutable static instance shared by all users.
    /// </summary>
    public static ObservableCollection<RloCrossSection> RloAluminumCrossSectionCollection =
        new ObservableCollection<RloCrossSection>()
        {
            new RloCrossSection(10.0),
            new RloCrossSection(16.0),
            new RloCrossSection(25.0),
            new RloCrossSection(35.0),
            new RloCrossSection(50.0),
        };
}
