namespace OpenMu.Launcher.Shared.Models;

/// <summary>
/// The client part of a release manifest: what Play starts.
/// </summary>
public sealed class GameEntry
{
    /// <summary>
    /// The client's executable, relative to the launcher folder; Play refuses a path that leaves it.
    /// </summary>
    public string EntryExecutable { get; set; } = string.Empty;
}
