/*
 * Checks that ResolveInsideRoot returns normalised paths under the root and throws for paths that
 * leave it.
 */
using System;
using System.IO;
using OpenMu.Launcher.Shared.Infrastructure;
using Xunit;

namespace OpenMu.Launcher.Tests;

public sealed class PathUtilityTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "launcher");

    [Fact]
    public void ResolveInsideRootReturnsTheFullPathUnderTheRoot()
    {
        Assert.Equal(Path.Combine(Root, "Client", "main.exe"), PathUtility.ResolveInsideRoot(Root, "Client/../Client/main.exe"));
    }

    /// <summary>
    /// "../launcher-old" shares the text prefix "launcher" with the root; it is still refused
    /// because the root is compared with a trailing separator.
    /// </summary>
    [Theory]
    [InlineData("../outside.exe")]
    [InlineData("../launcher-old/main.exe")]
    public void ResolveInsideRootRefusesAPathThatLeavesTheRoot(string relativePath)
    {
        Assert.Throws<InvalidOperationException>(() => PathUtility.ResolveInsideRoot(Root, relativePath));
    }
}
