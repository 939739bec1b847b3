/*
 * DisplayText rewrites untrusted strings for display, truncating them to a length limit and
 * replacing each invisible or unpaired character with a visible ⟨U+XXXX⟩ marker. Reveal walks
 * UTF-16 units, treating a valid surrogate pair as one code point and a lone surrogate as hidden;
 * ContainsHidden applies the same test without building output. IsHidden combines fixed code point
 * ranges with the Unicode Format category. Escape is Reveal for text that must be shown as a
 * string, and TestName shows a DNS test name.
 */
using System.Globalization;
using System.Text;

namespace NetDoctor.Core;

/// <summary>
/// Makes untrusted strings safe and unambiguous to display.
/// Bidi, zero-width, control and other invisible characters are revealed with
/// an explicit marker because hiding or deleting them would mislead.
/// Newlines are accepted only where a detail body is explicitly multi-line.
/// </summary>
public static class DisplayText
{
    public const int DefaultMaximumLength = 4096;
    public const int NameMaximumLength = 300;

    public static string? Reveal(string? value, int maximumLength = DefaultMaximumLength, bool allowLineBreaks = false)
    {
        if (value is null) return null;
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumLength, 1);

        // The limit counts input UTF-16 units, and each marker adds several characters, so the
        // output can be longer than the limit. Example: 5,000 units with the default limit keep
        // 4,096 and append "904 more"; if unit 4,095 is a high surrogate, 4,095 are kept and the
        // note says 905.
        var take = Math.Min(value.Length, maximumLength);
        // Never split one source surrogate pair at the cut.
        if (take < value.Length && take > 0 && char.IsHighSurrogate(value[take - 1])) take--;
        var builder = new StringBuilder(take + 16);
        for (var index = 0; index < take; index++)
        {
            var current = value[index];
            // A high surrogate followed by its low surrogate inside the kept range is judged as
            // one code point; any other surrogate is unpaired and gets its own marker.
            if (char.IsSurrogate(current))
            {
                if (char.IsHighSurrogate(current) &&
                    index + 1 < take &&
                    char.IsLowSurrogate(value[index + 1]))
                {
                    var codePoint = char.ConvertToUtf32(current, value[index + 1]);
                    if (IsHidden(codePoint)) AppendMarker(builder, codePoint);
                    else builder.Append(current).Append(value[index + 1]);
                    // Skips the low surrogate that has already been consumed with its pair.
                    index++;
                }
                else AppendMarker(builder, current);
                continue;
            }
            // With allowLineBreaks, LF is kept, and CR is kept only when LF follows within the
            // kept range. A lone CR still gets a marker because it is below 32.
            if (allowLineBreaks && (current == '\n' || (current == '\r' && index + 1 < take && value[index + 1] == '\n')))
            {
                builder.Append(current);
                continue;
            }
            if (IsHidden(current)) AppendMarker(builder, current);
            else builder.Append(current);
        }

        // The note counts dropped UTF-16 units, formatted invariantly with group separators.
        if (take < value.Length)
            builder.Append(CultureInfo.InvariantCulture, $"… ({value.Length - take:N0} more characters not shown)");
        return builder.ToString();
    }

    /// <summary>Reveal with an explicit limit; null comes back as an empty string.</summary>
    public static string Escape(string? value, int maximumLength) => Reveal(value, maximumLength) ?? string.Empty;

    /// <summary>A DNS test name, at most as long as a DNS name can be.</summary>
    public static string TestName(string name) => Escape(name, 253);

    public static bool ContainsHidden(string? value)
    {
        // Scans the whole string with no length limit, so it can report hidden characters that
        // Reveal's truncation would never show.
        if (string.IsNullOrEmpty(value)) return false;
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsHighSurrogate(current) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
            {
                var codePoint = char.ConvertToUtf32(current, value[index + 1]);
                if (IsHidden(codePoint)) return true;
                index++;
                continue;
            }
            // A surrogate reaching this point has no partner and counts as hidden, matching
            // Reveal.
            if (char.IsSurrogate(current) || IsHidden(current)) return true;
        }
        return false;
    }

    /// <summary>
    /// A code point is hidden if it matches any of the fixed ranges in the pattern, lies above the
    /// Unicode maximum, or falls in the Format category.
    /// </summary>
    internal static bool IsHidden(int codePoint) =>
        codePoint is < 32 or 127 or (>= 128 and <= 159) or 160 or (>= 6155 and <= 6159)
               or (>= 8192 and <= 8207) or 8232 or 8233 or (>= 8234 and <= 8239)
               or (>= 8287 and <= 8303) or 65279 or (>= 65520 and <= 65531)
               or 65440 or 12644 or (>= 65024 and <= 65039)
               or 847 or (>= 4447 and <= 4448) or (>= 6068 and <= 6069)
               or 1564 or 173 or 10240
               or (>= 119155 and <= 119162) or (>= 917504 and <= 921599) or > 1114111
               || CharUnicodeInfo.GetUnicodeCategory(codePoint) == UnicodeCategory.Format;

    private static void AppendMarker(StringBuilder builder, int codePoint)
    {
        // X4 pads to at least four hex digits, so a supplementary code point prints five or six.
        builder.Append(CultureInfo.InvariantCulture, $"⟨U+{codePoint:X4}⟩");
    }
}
