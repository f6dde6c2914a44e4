/*
 * Serial handshaking choices; each `Description` gives the text shown for it.
 */
using System.ComponentModel;

namespace DataDownloader.Models;

public enum HandshakeOption
{
    [Description("None")]
    None,
    [Description("XOn/XOff")]
    XOnXOff,
    [Description("Request to Send")]
    RequestToSend,
    [Description("Request to Send / XOn/XOff")]
    RequestToSendXOnXOff
}
