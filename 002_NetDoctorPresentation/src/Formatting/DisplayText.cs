/*
 * DisplayText rewrites untrusted strings for display, truncating them to a length limit and
 * replacing each invisible or unpaired character with a visible ⟨U+XXXX⟩ marker. Reveal walks
 * UTF-16 units, treating a valid surrogate pair as one code point and a lone surrogate as hidden;
 * ContainsHidden applies the same test without building output. IsHidden combines fixed code point
 * ranges with the Unicode Format category. ValueFormat renders measurements and times in a fixed
 * culture and time zone, showing "—" for missing, non-finite or negative sizes and clamping
 * negative durations to zero.
 */
using System.Globalization;
using System.Text;

namespace NetDoctor.Presentation.Formatting;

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

/// <summary>
/// Culture-aware value formatting. Millisecond values render with one decimal
/// below 10 and as whole numbers at and above; missing or non-finite data
/// renders as "—" rather than zero.
/// </summary>
public sealed record ValueFormat(CultureInfo Culture, TimeZoneInfo TimeZone)
{
    /// <summary>
    /// Captures the current culture and the provider's local zone once; later changes to
    /// CurrentCulture do not affect an existing instance.
    /// </summary>
    public static ValueFormat Current(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        return new ValueFormat(CultureInfo.CurrentCulture, time.LocalTimeZone);
    }

    public string Milliseconds(double? value)
    {
        if (value is null || !double.IsFinite(value.Value)) return "—";
        var number = value.Value;
        // The format is chosen before rounding, so 9.96 shows "10.0 ms" while 10.4 shows "10 ms".
        return $"{number.ToString(number < 10 ? "0.0" : "0", Culture)} ms";
    }

    public string Percent(double value) =>
        double.IsFinite(value) ? $"{value.ToString("0.0", Culture)} %" : "—";

    public string Bytes(long bytes)
    {
        // Units step by 1,000, not 1,024, and the unit is chosen before rounding. Example: 1,536
        // gives "1.5 KB", while 999,999 gives "1000 KB".
        if (bytes < 0) return "—";
        if (bytes < 1_000) return bytes == 1 ? "1 byte" : $"{bytes.ToString("N0", Culture)} bytes";
        if (bytes < 1_000_000) return $"{(bytes / 1_000d).ToString("0.#", Culture)} KB";
        if (bytes < 1_000_000_000) return $"{(bytes / 1_000_000d).ToString("0.#", Culture)} MB";
        return $"{(bytes / 1_000_000_000d).ToString("0.##", Culture)} GB";
    }

    public string Megabits(double? value) =>
        value is { } rate && double.IsFinite(rate)
            ? $"{rate.ToString(rate < 10 ? "0.0" : "0", Culture)} Mbit/s"
            : "—";

    public string Seconds(TimeSpan value) =>
        $"{Math.Max(0, value.TotalSeconds).ToString("0.#", Culture)} s";

    public string Interval(TimeSpan value) =>
        $"{Math.Max(0, value.TotalMilliseconds).ToString("N0", Culture)} ms";

    /// <summary>Elapsed time; negative values show as zero.</summary>
    public string Duration(TimeSpan value)
    {
        // Example: 9.96 s shows "10.0 s", 59.9 s is truncated to "59 s", and 125 s shows "2 min 05
        // s".
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        if (value.TotalSeconds < 10) return $"{value.TotalSeconds.ToString("0.0", Culture)} s";
        if (value.TotalMinutes < 1) return $"{((int)value.TotalSeconds).ToString(Culture)} s";
        return $"{((int)value.TotalMinutes).ToString(Culture)} min {value.Seconds.ToString("00", Culture)} s";
    }

    public string Timestamp(DateTimeOffset value)
    {
        var local = TimeZoneInfo.ConvertTime(value, TimeZone);
        // The hh\:mm TimeSpan format prints no sign, so the sign is added by hand, giving for
        // example "UTC-08:00" or "UTC+05:30".
        var offset = local.Offset == TimeSpan.Zero ? "UTC" : $"UTC{(local.Offset < TimeSpan.Zero ? "-" : "+")}{local.Offset:hh\\:mm}";
        return local.ToString("d MMM yyyy HH:mm:ss", Culture) + " (" + offset + ")";
    }

    public string ClockTime(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, TimeZone).ToString("HH:mm", Culture);

    /// <summary>
    /// Only exactly 1 uses the singular; 0 and negative values use the plural.
    /// </summary>
    public string Count(long value, string singular, string plural) =>
        value == 1 ? "1 " + singular : Number(value) + " " + plural;

    public string Number(long value) => value.ToString("N0", Culture);

    /// <summary>The invariant UTC form.</summary>
    public static string TimestampUtc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
