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
    public ThemePreference Theme { get; init; } = ThemePreference.Auto;

    /// <summary>The zoom percentage, or null to let the window choose.</summary>
    public double? Zoom { get; init; }

    /// <summary>The window placement, or null to let the window choose.</summary>
    [JsonPropertyName("placement")]
    public WindowPlacement? Window { get; init; }
}
