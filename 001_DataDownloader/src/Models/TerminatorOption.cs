/*
 * Line endings that can end each command or reply.
 */
using System.ComponentModel;

namespace DataDownloader.Models;

public enum TerminatorOption
{
    [Description("LF")]
    LF,
    [Description("CR")]
    CR,
    [Description("CR/LF")]
    CRLF
}
