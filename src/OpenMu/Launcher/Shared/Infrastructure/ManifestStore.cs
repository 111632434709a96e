using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace OpenMu.Launcher.Shared.Infrastructure;

/// <summary>
/// Reads and writes the launcher's JSON files: the settings and the installed manifest.
/// </summary>
public static class ManifestStore
{
    /// <summary>
    /// camelCase names, matched without regard to case. The remote feed parses with the same
    /// options, so it and the local files read alike.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Returns null when the file is absent, so a caller can tell "not there yet" from a file.
    /// </summary>
    public static async Task<T?> LoadAsync<T>(string path)
        where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using FileStream stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions);
    }

    /// <summary>
    /// Reads the file, or writes the factory's value there when it is absent, so the next start
    /// reads the same values and a user can edit them.
    /// </summary>
    public static async Task<T> LoadOrCreateAsync<T>(string path, Func<T> factory)
        where T : class
    {
        if (await LoadAsync<T>(path) is T existing)
        {
            return existing;
        }

        T created = factory();
        using FileStream stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, created, JsonOptions);
        return created;
    }
}
