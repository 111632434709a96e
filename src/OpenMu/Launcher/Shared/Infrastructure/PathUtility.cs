using System;
using System.IO;

namespace OpenMu.Launcher.Shared.Infrastructure;

public static class PathUtility
{
    /// <summary>
    /// Returns the full path of relativePath under root. A path that leaves root, through ".." or
    /// as an absolute path, throws, so a manifest can't make the launcher start a file elsewhere.
    /// </summary>
    public static string ResolveInsideRoot(string root, string relativePath)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The game executable '{relativePath}' lies outside the launcher folder.");
        }

        return fullPath;
    }
}
