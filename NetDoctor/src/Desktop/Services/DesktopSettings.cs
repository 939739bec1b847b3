using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace NetDoctor.Desktop.Services;

/// <summary>Where and how large the window is.</summary>
/// <param name="Left">The left edge of the normal placement.</param>
/// <param name="Top">The top edge of the normal placement.</param>
/// <param name="Right">The right edge of the normal placement.</param>
/// <param name="Bottom">The bottom edge of the normal placement.</param>
/// <param name="Maximized">Whether the window was maximized.</param>
public sealed record WindowPlacement(int Left, int Top, int Right, int Bottom, bool Maximized)
{
    /// <summary>The width of the normal placement.</summary>
    public int Width => Right - Left;

    /// <summary>The height of the normal placement.</summary>
    public int Height => Bottom - Top;
}

/// <summary>The settings NetDoctor remembers between runs.</summary>
public sealed record DesktopSettings
{
    /// <summary>The newest settings format.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The default settings.</summary>
    public static DesktopSettings Default { get; } = new();

    /// <summary>The settings format this record was written in.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>The chosen theme.</summary>
    public ThemePreference Theme { get; init; } = ThemePreference.System;

    /// <summary>The zoom percentage, or null to let the window choose.</summary>
    public double? Zoom { get; init; }

    /// <summary>The window placement, or null to let the window choose.</summary>
    [JsonPropertyName("placement")]
    public WindowPlacement? Window { get; init; }
}

/// <summary>The theme the window uses.</summary>
public enum ThemePreference
{
    /// <summary>Follows the Windows app theme.</summary>
    System,
}

/// <summary>The zoom percentages the window offers.</summary>
internal static class ZoomLevels
{
    /// <summary>The supported steps, in percent, smallest first.</summary>
    internal static IReadOnlyList<double> Steps { get; } = [50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200, 250, 300];

    /// <summary>
    /// The supported step closest to the given percentage; halfway between two steps gives the
    /// smaller, so 105 gives 100 and 400 gives 300.
    /// </summary>
    internal static double Nearest(double zoom) => Steps.MinBy(step => Math.Abs(step - zoom));
}

/// <summary>The source-generated serializer for the settings file, with camel-case names like <c>placement</c>.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DesktopSettings))]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;
