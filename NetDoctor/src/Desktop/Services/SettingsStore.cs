/*
 * Reads and writes desktop settings as JSON at one path, returning defaults or false instead of
 * throwing on I/O, permission, security or parse errors. Both directions pass values through
 * Sanitize. Save writes a sibling temp file and then moves it over the target. Before writing, it
 * uses IsSafeToWrite to refuse paths whose file or parent folders are reparse points.
 */
using System.IO;
using System.Security;
using System.Text.Json;

namespace NetDoctor.Desktop.Services;

/// <summary>Corrupt, unavailable, or unwritable settings must not block scanning.</summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalteNex", "NetDoctor", "Desktop", "settings.json");

    public string FilePath => _path;

    public DesktopSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
                return DesktopSettings.Default;

            var loaded = JsonSerializer.Deserialize<DesktopSettings>(
                File.ReadAllText(_path), SettingsJsonContext.Default.DesktopSettings);
            // A document that is just the JSON literal null deserializes to null and yields the
            // defaults.
            return loaded is null ? DesktopSettings.Default : Sanitize(loaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or SecurityException)
        {
            return DesktopSettings.Default;
        }
    }

    public bool Save(DesktopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            // The temp file sits in the same folder as the target, so the move never crosses
            // folders.
            var temp = _path + ".tmp";
            // Both the folder chain and the temp file are checked, because the temp file is the
            // one actually opened for writing.
            if (!PrepareFolder(_path) || !IsSafeToWrite(temp))
                return false;

            File.WriteAllText(temp,
                JsonSerializer.Serialize(Sanitize(settings), SettingsJsonContext.Default.DesktopSettings));
            // Atomic replacement; readers see either the previous file or the complete new one.
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or SecurityException)
        {
            return false;
        }
    }

    internal static bool PrepareFolder(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!IsSafeToWrite(filePath)) return false;
        // The check repeats after CreateDirectory so that the folder chain is judged as it exists
        // once created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        return IsSafeToWrite(filePath);
    }

    /// <summary>
    /// Rejects a reparse/symlink file and reparse/symlink folders below the trusted root before the app creates or replaces files.
    /// </summary>
    internal static bool IsSafeToWrite(string filePath, string? trustedRoot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        try
        {
            var fullPath = Path.GetFullPath(filePath);
            var file = new FileInfo(fullPath);
            if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                trustedRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            // The appended separator stops a sibling such as a root name followed by extra letters
            // from counting as inside the root.
            var hasRoot = root.Length > 0
                && fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            // Inside the root, the walk checks each parent folder and stops at the root itself.
            // Outside it, every ancestor is checked except the top-level root, whose Parent is
            // null.
            for (var directory = file.Directory; directory?.Parent is not null; directory = directory.Parent)
            {
                if (hasRoot && string.Equals(
                        Path.TrimEndingDirectorySeparator(directory.FullName), root,
                        StringComparison.OrdinalIgnoreCase))
                    break;
                if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    internal static DesktopSettings Sanitize(DesktopSettings settings)
    {
        var placement = settings.Window;
        // Width must be 200 to 30000 and height 150 to 30000, inclusive. A width of 199 discards
        // the whole placement, not just the width.
        if (placement is not null &&
            (placement.Width < 200 || placement.Height < 150 || placement.Width > 30000 || placement.Height > 30000))
        {
            placement = null; // unusable/unsafe geometry falls back to the default window placement
        }
        // A theme outside the enum's defined members becomes System. A NaN or infinite zoom
        // becomes null.
        return settings with
        {
            Theme = Enum.IsDefined(settings.Theme) ? settings.Theme : ThemePreference.System,
            // A corrupted stored zoom snaps to the nearest supported step.
            Zoom = settings.Zoom is { } z && double.IsFinite(z) ? ZoomLevels.Nearest(z) : null,
            Window = placement,
        };
    }
}
