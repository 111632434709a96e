/*
 * Drives the real launcher end to end: each test writes launcher-settings.json and, where needed,
 * an installed manifest beside the test executable, optionally serves a one-shot JSON feed, then
 * runs the program's entry point on a shared UI thread. RunLauncher polls the window from the test
 * thread until the feed's state shows, runs the test's action on the UI thread and closes the
 * window. Tests then check control texts or files that scripts write when the launcher starts
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenMu.Launcher.App;
using Xunit;

namespace OpenMu.Launcher.Tests;

/// <summary>
/// Starts the launcher through Program.Main, as a user does, with its files laid beside the test's
/// executable and its feed served on 127.0.0.1.
/// </summary>
public sealed class LauncherFormTests
{
    private static readonly string BaseDirectory = AppContext.BaseDirectory;

    /// <summary>
    /// Mono's Windows Forms shows a second UI thread's window without its Shown event, so every
    /// launcher of the run starts on this one thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        // Runs queued actions one after another in order, so a launcher started by the next test
        // waits until the previous one has returned; STA is the apartment Windows Forms requires,
        // and the background flag keeps the thread from holding the process open.
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public LauncherFormTests()
    {
        // xUnit builds a new instance per test, so this clears an installed manifest left by an
        // earlier test; the settings file needs no cleanup because every test rewrites it.
        if (Directory.Exists(Path.Combine(BaseDirectory, "LauncherData")))
        {
            Directory.Delete(Path.Combine(BaseDirectory, "LauncherData"), true);
        }
    }

    [Fact]
    public void StatusShowsInstalledAndRemoteVersionsWithNotes()
    {
        WriteFile("LauncherData/installed-manifest.json", """{ "version": "1.0.0" }""");
        using HttpListener feed = ServeFeed("""{ "version": "1.0.1", "notes": ["Fixed the map.", "New event."] }""", out string feedUrl);
        WriteSettings(feedUrl, "https://portal.example/");

        string[] texts = RunLauncher(_ => { });

        Assert.Contains("1.0.0", texts);
        Assert.Contains("1.0.1", texts);
        Assert.Contains("Ready", texts);
        // Both notes appear in a single control's text, joined by a newline.
        Assert.Contains("Fixed the map.\nNew event.", texts);
    }

    [Fact]
    public void StatusWithoutInstalledManifestOrNotesShowsPlaceholders()
    {
        using HttpListener feed = ServeFeed("""{ "version": "1.0.1", "notes": [] }""", out string feedUrl);
        WriteSettings(feedUrl, "https://portal.example/");

        string[] texts = RunLauncher(_ => { });

        Assert.Contains("Not installed yet", texts);
        Assert.Contains("No release notes published yet.", texts);
    }

    [Fact]
    public void StatusShowsFeedUnavailableWhenTheFeedCannotBeReached()
    {
        // FreePort releases the port before returning and nothing listens on it afterwards, so the
        // feed request fails.
        WriteSettings($"http://127.0.0.1:{FreePort()}/feed.json", "https://portal.example/");

        string[] texts = RunLauncher(_ => { });

        Assert.Contains("Unavailable", texts);
        Assert.Contains("Feed unavailable", texts);
    }

    [Fact]
    public void WebsiteHandsPortalUrlToTheShell()
    {
        string marker = Path.Combine(BaseDirectory, "portal-opened.txt");
        File.Delete(marker);
        // The portal URL is the script's path, so if the launcher hands it to the shell, the
        // script runs and creates the marker.
        string portal = WriteScript("portal.sh", $"touch '{marker}'");
        WriteSettings($"http://127.0.0.1:{FreePort()}/feed.json", portal);

        RunLauncher(form => Click(form, "Website"));

        Assert.True(WaitFor(() => File.Exists(marker)));
    }

    [Fact]
    public void PlayStartsTheClientInItsFolderWithTheResolvedServer()
    {
        string startedWith = Path.Combine(BaseDirectory, "Client", "started-with.txt");
        File.Delete(startedWith);
        // The script writes its arguments to started-with.txt in its working directory; reading
        // that file from Client/ therefore also checks that the client was started in its own
        // folder.
        WriteScript("Client/main.exe", "echo \"$@\" > started-with.txt");
        WriteFile("LauncherData/installed-manifest.json", """{ "version": "1.0.0", "game": { "entryExecutable": "Client/main.exe" } }""");
        WriteSettings($"http://127.0.0.1:{FreePort()}/feed.json", "https://portal.example/");

        RunLauncher(form => Click(form, "Play"));

        // The shell's redirect creates the file before echo writes to it, so the wait also
        // requires content.
        Assert.True(WaitFor(() => File.Exists(startedWith) && File.ReadAllText(startedWith).Length > 0));
        // echo joins the arguments with spaces and ends the line with a newline.
        Assert.Equal("connect /u127.127.127.127 /p44405\n", File.ReadAllText(startedWith));
    }

    private static void WriteSettings(string manifestUrl, string portalUrl)
    {
        WriteFile("launcher-settings.json", $$"""{ "manifestUrl": "{{manifestUrl}}", "gameHost": "localhost", "gamePort": 44405, "portalUrl": "{{portalUrl}}" }""");
    }

    private static string WriteFile(string relativePath, string content)
    {
        string path = Path.Combine(BaseDirectory, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private static string WriteScript(string relativePath, string command)
    {
        string path = WriteFile(relativePath, "#!/bin/sh\n" + command + "\n");
        // The shebang plus the execute bit let the script be started directly as a program.
        Process.Start("chmod", $"+x '{path}'")!.WaitForExit();
        return path;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port; stopping the probe frees it for the caller to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener ServeFeed(string json, out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Answers only the first request with the JSON and then ends; the caller's using disposes
        // the listener.
        Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        return listener;
    }

    /// <summary>
    /// Runs Program.Main on the UI thread, waits for the feed's state, then acts on the window
    /// and closes it. Returns the text of every control once the state has shown.
    /// </summary>
    private static string[] RunLauncher(Action<LauncherForm> act)
    {
        var done = new ManualResetEventSlim();
        // done is set only once the entry point returns, which the test waits for after closing
        // the window.
        UiThreadWork.Add(() => { typeof(LauncherForm).Assembly.EntryPoint!.Invoke(null, null); done.Set(); });

        LauncherForm? form = null;
        string[] texts = Array.Empty<string>();
        Assert.True(WaitFor(() =>
        {
            form ??= Application.OpenForms.OfType<LauncherForm>().FirstOrDefault();
            // Controls belong to the UI thread, so their texts are read through Invoke; until the
            // form appears the previous snapshot is kept.
            texts = form is null ? texts : (string[])form.Invoke(new Func<string[]>(() => Texts(form).ToArray()));
            // The snapshot that satisfies this check is the one returned, taken before the test's
            // action runs.
            return texts.Contains("Ready") || texts.Contains("Feed unavailable");
        }));

        form!.Invoke(new Action(() => act(form)));
        form.Invoke(new Action(form.Close));
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return texts;
    }

    private static void Click(Control root, string buttonText)
    {
        // Single throws unless exactly one button has that text.
        Descendants(root).OfType<Button>().Single(button => button.Text == buttonText).PerformClick();
    }

    private static IEnumerable<Control> Descendants(Control control)
    {
        // Prepend puts each control before its children, so the walk includes the root itself.
        return control.Controls.Cast<Control>().SelectMany(Descendants).Prepend(control);
    }

    private static IEnumerable<string> Texts(Control root)
    {
        return Descendants(root).Select(control => control.Text);
    }

    /// <summary>
    /// Polls every 50 ms; after 30 seconds it returns false, so the caller's Assert.True fails
    /// instead of hanging.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
            {
                return false;
            }

            Thread.Sleep(50);
        }

        return true;
    }
}
