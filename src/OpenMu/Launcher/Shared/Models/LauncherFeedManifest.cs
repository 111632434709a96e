using System.Collections.Generic;

namespace OpenMu.Launcher.Shared.Models;

/// <summary>
/// One release of the client: the remote feed publishes the newest one, and the updater leaves the
/// installed one in LauncherData, so both parse into this shape.
/// </summary>
public sealed class LauncherFeedManifest
{
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Release notes, one line each. Empty rather than null when the feed has none, so the window
    /// can show its placeholder line.
    /// </summary>
    public List<string> Notes { get; set; } = new();

    public GameEntry Game { get; set; } = new();
}
