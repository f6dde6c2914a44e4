using System.Text.Json.Serialization;

namespace DataDownloader.Models;

/// <summary>
/// A titled list of steps shown when there is no software to drive an instrument from.
/// </summary>
public class InstructionSet
{
    /// <summary>
    /// The heading shown above the steps, or empty when there is none.
    /// </summary>
    public string InstructionTitle { get; set; } = string.Empty;

    /// The steps, in order.
    public List<string> Steps { get; set; } = new();

    /// <summary>
    /// A title alone, or steps alone, is enough to count as having instructions.
    /// </summary>
    [JsonIgnore]
    public bool HasInstructions => !string.IsNullOrWhiteSpace(InstructionTitle) || Steps.Count > 0;
}
