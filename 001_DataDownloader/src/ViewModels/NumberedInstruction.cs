namespace DataDownloader.ViewModels
{
    /// <summary>
    /// A step of the guidance paired with its position in the list,
    /// counted from 1.
    /// </summary>
    public sealed class NumberedInstruction
    {
        public NumberedInstruction(int number, string text)
        {
            Number = number;
            Text = text;
        }

        public int Number { get; }

        public string Text { get; }

        public static IReadOnlyList<NumberedInstruction> FromSteps(IEnumerable<string> steps)
        {
            // Numbers start at 1. For example, steps ["Plug in", "Press send"] become 1 and 2.
            return steps.Select((step, index) => new NumberedInstruction(index + 1, step)).ToList();
        }
    }
}
