/*
 * The desktop's settings file through SettingsStore in a temporary folder: saved settings load
 * back, an unreadable file gives the defaults and a folder linked elsewhere is refused, neither
 * by throwing, and Sanitize drops or snaps the values the window cannot use.
 */
using NetDoctor.Desktop.Services;

namespace NetDoctor.Tests.Desktop;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("netdoctor-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SavedSettingsLoadBackWithThemeZoomAndPlacement()
    {
        var store = new SettingsStore(Path.Combine(_folder, "Desktop", "settings.json"));
        Assert.Same(DesktopSettings.Default, store.Load());

        var saved = new DesktopSettings { Theme = ThemePreference.System, Zoom = 125, Window = new WindowPlacement(10, 20, 1210, 820, true) };
        Assert.True(store.Save(saved));

        Assert.Equal(saved, store.Load());
        Assert.Contains("\"placement\"", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void UnreadableOrUnsafeFilesFallBackInsteadOfThrowing()
    {
        var path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, "{ not json");
        Assert.Same(DesktopSettings.Default, new SettingsStore(path).Load());

        File.WriteAllText(path, "null");
        Assert.Same(DesktopSettings.Default, new SettingsStore(path).Load());

        // A folder that is a link elsewhere is refused before anything is written through it.
        var target = Directory.CreateDirectory(Path.Combine(_folder, "elsewhere")).FullName;
        var link = Path.Combine(_folder, "linked");
        Directory.CreateSymbolicLink(link, target);
        Assert.False(new SettingsStore(Path.Combine(link, "settings.json")).Save(DesktopSettings.Default));
        Assert.Empty(Directory.GetFiles(target));
    }

    [Fact]
    public void SanitizeRejectsWhatTheWindowCannotUse()
    {
        var sanitized = SettingsStore.Sanitize(new DesktopSettings
        {
            Theme = (ThemePreference)7,
            Zoom = 133,
            Window = new WindowPlacement(0, 0, 199, 600, false),
        });

        Assert.Equal(ThemePreference.System, sanitized.Theme);
        Assert.Equal(125, sanitized.Zoom);
        Assert.Null(sanitized.Window);
        Assert.Null(SettingsStore.Sanitize(new DesktopSettings { Zoom = double.NaN }).Zoom);
        Assert.NotNull(SettingsStore.Sanitize(new DesktopSettings { Window = new WindowPlacement(0, 0, 200, 150, false) }).Window);
    }
}
