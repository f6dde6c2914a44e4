using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Json;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V
{
    /// <summary>
    /// Converts an SMFT-1000 record file, an image of the instrument's memory, into one JSON file
    /// of its records and PV module entries. Where things lie in the image comes from the record
    /// layout of the file's protocol version.
    /// </summary>
    public class Smft1000JsonExporter
    {
        private const int NewestProtocolVersion = 12;

        /// <exception cref="FileNotFoundException">The source file does not exist.</exception>
        /// <exception cref="UnsupportedSmftProtocolException">The file's protocol version is newer than 12.</exception>
        /// <exception cref="InvalidDataException">The file's protocol version is older than 10.</exception>
        public void ExportToJsonFile(string sourcePath, string destinationPath)
        {
            byte[] image = File.ReadAllBytes(sourcePath);
            Solar1000VParse parser = new Solar1000VParse();
            // Every layout keeps the protocol version at the same address, so the newest one finds it.
            // Load_SFT_Json answers whether it knows the version; a layout that did not load leaves Sft_record null.
            if (!parser.Load_SFT_Json(NewestProtocolVersion) || parser.Sft_record is null)
                throw new InvalidOperationException("The SMFT-1000 record layouts are missing from IxveTec.");
            int version = image[Address(parser.Sft_record.protocolVersion_address)];
            if (version > NewestProtocolVersion)
                throw new UnsupportedSmftProtocolException(version);
            if (!parser.Load_SFT_Json(version))
                throw new InvalidDataException("SMFT-1000 protocol version " + version + " has no record layout; this is not a record file of the SMFT-1000.");
            SFT_JsonInputFormat layout = parser.Sft_record;

            // A record that Get_Values cannot decode stays in the list as null, so the others keep
            // their places.
            List<SFT_TestNodeModel?> records = new List<SFT_TestNodeModel?>();
            int recordCount = BitConverter.ToUInt16(image, Address(layout.totalRecNumAddress));
            for (int i = 0; i < recordCount; i++)
            {
                parser.Clear_Values();
                parser.Set_Values(Slice(image, Address(layout.firstAddress) + i * layout.recordOffset, layout.recordOffset));
                records.Add(parser.Get_Values());
            }
            List<SFT1000V_PvData> pvModules = new List<SFT1000V_PvData>();
            for (int i = 0; i < layout.pvModules_number; i++)
            {
                parser.Clear_PvData_Values();
                parser.Set_PvData_Values(Slice(image, Address(layout.pvModules_address) + i * layout.pvModules_offset, layout.pvData_size));
                pvModules.Add(parser.Get_PvData_Values());
            }

            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() }, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All), WriteIndented = true };
            File.WriteAllText(destinationPath, JsonSerializer.Serialize(new { ProtocolVersion = version, Records = records, PvModules = pvModules }, options));
        }

        /// <summary>Layout addresses are hexadecimal text, such as "1000".</summary>
        private static int Address(string hexAddress) => Convert.ToInt32(hexAddress, 16);

        private static byte[] Slice(byte[] image, int start, int length) => image[start..(start + length)];
    }
}
