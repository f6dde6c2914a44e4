using System.Globalization;
using System.Linq;

namespace IxveTec.Smft1000.Misc.Common
{
    /// <summary>
    /// Turns decimal text as the instrument shows it into the invariant form stored in a database.
    /// </summary>
    public static class NumberParsing
    {
        /// <summary>
        /// Drops everything but digits, the sign and the separator and reads a comma as the decimal
        /// point: "1,25" gives "1.25" and "&gt; 40" gives "40". Text with no number, such as "---",
        /// comes back unchanged.
        /// </summary>
        public static string ConvertDecimalStringWithSpecialCharactersToDbString(string text)
        {
            string kept = new string(text.Where(c => char.IsDigit(c) || c == '-' || c == '.' || c == ',').ToArray()).Replace(',', '.');
            if (decimal.TryParse(kept, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
                return value.ToString(CultureInfo.InvariantCulture);
            return text;
        }
    }
}
