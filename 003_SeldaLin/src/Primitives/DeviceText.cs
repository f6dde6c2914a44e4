using System.Globalization;
using System.Text;

namespace SeldaLin.Primitives;

/// <summary>
/// Decodes Selmetra's device text.
/// </summary>
/// <remarks>
/// <para>
/// UTF-8 when it is valid, Latin-1 when it is not. Control characters other than tab, line feed
/// and carriage return are dropped, so device text cannot carry them into the output.
/// </para>
/// <para>
/// Detecting the encoding first rather than relying on .NET's replacement behaviour is what
/// preserves a degree sign (0xB0).
/// </para>
/// </remarks>
public static class DeviceText
{
    /// <summary>Strict UTF-8: an invalid sequence throws rather than substituting U+FFFD.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Selmetra's sweep-direction arrows live in the Private Use Area.</summary>
    private const char RisingSweep = '\uE08C';
    private const char FallingSweep = '\uE08D';

    public static string Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        string text;
        try
        {
            // A byte of 0xB0 on its own is invalid UTF-8, so the Latin-1 fallback turns it into a
            // degree sign rather than U+FFFD.
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a char, so this fallback cannot throw.
            text = Encoding.Latin1.GetString(bytes);
        }

        var safe = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            switch (ch)
            {
                case RisingSweep:
                    safe.Append('↑');
                    break;
                case FallingSweep:
                    safe.Append('↓');
                    break;
                default:
                    // The sweep arrows are matched before this range test, which would otherwise
                    // escape them too.
                    if (ch is >= '\uE000' and <= '\uF8FF')
                    {
                        // Other private-use glyphs have no portable rendering, so they are shown as escapes.
                        safe.Append("\\u").Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                        break;
                    }

                    // DEL is treated as a control along with everything below space.
                    if (ch is < ' ' or '\u007f')
                    {
                        if (ch is '\t' or '\n' or '\r')
                        {
                            safe.Append(ch);
                        }

                        // Remaining controls are dropped rather than printed, because Selmetra
                        // text is displayed and an escape sequence could drive the terminal.
                        break;
                    }

                    safe.Append(ch);
                    break;
            }
        }

        return safe.ToString();
    }
}
