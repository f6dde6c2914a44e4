/*
 * Serial parity choices, each with a display label and its one-letter code.
 */
using System.ComponentModel;

namespace DataDownloader.Models;

public enum ParityOption
{
    [Description("None (N)")]
    None,
    [Description("Even (E)")]
    Even,
    [Description("Odd (O)")]
    Odd,
    [Description("Mark (M)")]
    Mark,
    [Description("Space (S)")]
    Space
}
