using System.Globalization;
using System.Xml.Linq;
using IxveTec.Common;

namespace IxveTec.VibGuard;

/// <summary>
/// Reads the trend values of a VIBGUARD trend export.
///
/// No trend export is at hand, so its shape is taken as the plainest one that fits the signal
/// documents the exporter reads: the same <c>config</c> element with a <c>task_id</c>, and
/// <c>resultlist</c> elements with a <c>time</c> in the form <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>, each
/// holding <c>result</c> elements with a <c>res_id</c> and a single <c>value</c> in place of a
/// signal's samples:
/// <code>
/// &lt;config task_id="3"&gt;
///   &lt;resultlist time="2024-05-01T10:00:00Z"&gt;&lt;result res_id="7" value="1.25"/&gt;&lt;/resultlist&gt;
/// &lt;/config&gt;
/// </code>
/// </summary>
internal static class VibGuardTrendReader
{
    /// <summary>Whether any document holds a trend value, which makes the whole archive a trend export.</summary>
    public static bool IsTrendExport(IEnumerable<XDocument> documents) =>
        documents.Any(document => document.Descendants().Any(IsTrendValue));

    /// <summary>
    /// One row per trend value, in document order: the task, the value's id, the time as
    /// milliseconds since the Unix epoch, and the value as the exporter writes numbers.
    /// </summary>
    public static IEnumerable<string[]> Read(IReadOnlyCollection<XDocument> documents)
    {
        foreach (var document in documents)
        {
            var config = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "config" && e.Attribute("task_id") is not null);
            var taskId = config?.Attribute("task_id")?.Value ?? string.Empty;
            foreach (var result in document.Descendants().Where(IsTrendValue))
            {
                var list = result.Ancestors().FirstOrDefault(e => e.Name.LocalName == "resultlist");
                var text = result.Attribute("value")!.Value;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    throw new VibGuardFormatException(
                        "A trend value in this archive reads \"" + text + "\", which is not a number.");
                }

                yield return
                [
                    taskId,
                    result.Attribute("res_id")?.Value ?? string.Empty,
                    PythonCsv.Number(VibGuardExporter.EpochMilliseconds(list)),
                    PythonNumber.Format(value),
                ];
            }
        }
    }

    private static bool IsTrendValue(XElement element) =>
        element.Name.LocalName == "result" && element.Attribute("value") is not null;
}
