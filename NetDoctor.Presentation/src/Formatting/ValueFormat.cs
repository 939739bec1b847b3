/*
 * ValueFormat renders measurements and times in a fixed culture and time zone, showing "—" for
 * missing, non-finite or negative sizes and clamping negative durations to zero.
 */
using System.Globalization;

namespace NetDoctor.Presentation.Formatting;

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
