namespace OpenMu.Launcher.Shared.Models;

/// <summary>
/// The launcher-settings.json beside the executable: where the feed, the game server and the
/// project's website are.
/// </summary>
public sealed class LauncherSettings
{
    public string ManifestUrl { get; set; } = string.Empty;

    public string GameHost { get; set; } = string.Empty;

    public int GamePort { get; set; }

    public string PortalUrl { get; set; } = string.Empty;

    /// <summary>
    /// The values written on the first start, when no settings file exists yet; the portal address
    /// is the one the window falls back to while no settings are loaded.
    /// </summary>
    public static LauncherSettings CreateDefault()
    {
        return new LauncherSettings
        {
            ManifestUrl = "https://portal.example/launcher/manifest.json",
            GameHost = "localhost",
            GamePort = 44405,
            PortalUrl = "https://portal.example/"
        };
    }
}
