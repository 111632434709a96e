/*
 * Checks that LoadOrCreateAsync writes the factory's defaults on the first call and reads the
 * file, including a hand edit, on the next.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OpenMu.Launcher.Shared.Infrastructure;
using OpenMu.Launcher.Shared.Models;
using Xunit;

namespace OpenMu.Launcher.Tests;

public sealed class ManifestStoreTests
{
    [Fact]
    public async Task LoadOrCreateWritesTheDefaultsThenKeepsTheFile()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        LauncherSettings created = await ManifestStore.LoadOrCreateAsync(path, LauncherSettings.CreateDefault);
        // Edits the written file so the second call can only return "game.test" by reading it.
        File.WriteAllText(path, File.ReadAllText(path).Replace("localhost", "game.test"));
        // The throwing factory fails the test if the file is not read.
        LauncherSettings kept = await ManifestStore.LoadOrCreateAsync<LauncherSettings>(path, () => throw new InvalidOperationException("The file should be read."));
        File.Delete(path);

        Assert.Equal("localhost", created.GameHost);
        Assert.Equal("game.test", kept.GameHost);
        Assert.Equal(created.ManifestUrl, kept.ManifestUrl);
        Assert.Equal(created.GamePort, kept.GamePort);
    }
}
