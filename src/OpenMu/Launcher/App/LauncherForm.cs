/*
 * Builds the launcher window and, once it is shown, fills it from local files and a remote feed,
 * then starts the game client or opens the website on request. The value labels and news box are
 * fields so LoadStateAsync can update them after the constructor has laid out the controls.
 * PlayGame and OpenWebsite read the settings and installed manifest stored by that load, so they
 * refuse or fall back while it has not finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenMu.Launcher.Shared.Infrastructure;
using OpenMu.Launcher.Shared.Models;

namespace OpenMu.Launcher.App;

public sealed class LauncherForm : Form
{
    /// <summary>
    /// Value labels for the three info rows; their text starts empty and is set by LoadStateAsync.
    /// </summary>
    private readonly Label _localVersionValue;
    private readonly Label _remoteVersionValue;
    private readonly Label _statusValue;
    private readonly RichTextBox _newsBox;
    /// <summary>
    /// Both stay null until LoadStateAsync sets them, and the local manifest also stays null when
    /// its load returns null; PlayGame checks both before starting anything.
    /// </summary>
    private LauncherFeedManifest? _localManifest;
    private LauncherSettings? _settings;

    public LauncherForm()
    {
        _localVersionValue = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _remoteVersionValue = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _statusValue = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _newsBox = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(14, 25, 38),
            ForeColor = Color.WhiteSmoke,
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Dock = DockStyle.Fill
        };

        Text = "OpenMU Launcher";
        MinimumSize = new Size(880, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 17, 28);
        ForeColor = Color.WhiteSmoke;

        // The grid has two columns split 58/42 and three rows, where the header and button rows
        // size to their content and the middle row takes all remaining height.
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24) };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var header = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(0, 0, 0, 12) };
        var title = new Label
        {
            Text = "OPENMU LAUNCHER",
            Font = new Font("Segoe UI", 24f, FontStyle.Bold),
            ForeColor = Color.FromArgb(116, 240, 196),
            AutoSize = true
        };
        var subtitle = new Label
        {
            Text = "Manifest-based patching for launcher and client files.",
            Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            ForeColor = Color.FromArgb(154, 183, 204),
            AutoSize = true,
            Top = 56
        };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        Panel infoPanel = BuildInfoPanel();
        Panel newsPanel = BuildNewsPanel();
        FlowLayoutPanel actionPanel = BuildActionPanel();

        // Header and action bar span both columns; the info and news panels share the middle row
        // side by side.
        layout.Controls.Add(header, 0, 0);
        layout.SetColumnSpan(header, 2);
        layout.Controls.Add(infoPanel, 0, 1);
        layout.Controls.Add(newsPanel, 1, 1);
        layout.Controls.Add(actionPanel, 0, 2);
        layout.SetColumnSpan(actionPanel, 2);

        root.Controls.Add(layout);
        Controls.Add(root);
    }

    /// <summary>
    /// Loading starts only after the window is visible, so the placeholder texts appear first; the
    /// await resumes on the UI thread, which lets LoadStateAsync set control text directly.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await LoadStateAsync();
    }

    private Panel BuildInfoPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            BackColor = Color.FromArgb(10, 21, 34)
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));

        AddInfoRow(grid, 0, "Installed Version", _localVersionValue);
        AddInfoRow(grid, 1, "Remote Version", _remoteVersionValue);
        AddInfoRow(grid, 2, "Status", _statusValue);

        panel.Controls.Add(grid);
        return panel;
    }

    private Panel BuildNewsPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            BackColor = Color.FromArgb(10, 21, 34)
        };

        var title = new Label
        {
            Text = "Patch Notes",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 0, 0, 12)
        };

        // The box is added before the title because docking handles later-added controls first:
        // the title docks to the top and the box then fills the space below it.
        panel.Controls.Add(_newsBox);
        panel.Controls.Add(title);
        return panel;
    }

    private FlowLayoutPanel BuildActionPanel()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            Padding = new Padding(0, 18, 0, 0)
        };

        var playButton = BuildButton("Play", Color.FromArgb(116, 240, 196), Color.FromArgb(5, 16, 23));
        playButton.Click += (_, _) => PlayGame();

        var websiteButton = BuildButton("Website", Color.FromArgb(212, 255, 107), Color.FromArgb(5, 16, 23));
        websiteButton.Click += (_, _) => OpenWebsite();

        panel.Controls.Add(playButton);
        panel.Controls.Add(websiteButton);
        return panel;
    }

    private static Button BuildButton(string text, Color backColor, Color foreColor)
    {
        return new Button
        {
            Text = text,
            Width = 150,
            Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Margin = new Padding(0, 0, 12, 0)
        };
    }

    /// <summary>
    /// Each call appends an auto-sized row style, and it overwrites the value control's padding so
    /// both cells share the same 16-pixel bottom gap.
    /// </summary>
    private static void AddInfoRow(TableLayoutPanel grid, int rowIndex, string labelText, Control valueControl)
    {
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var label = new Label
        {
            Text = labelText,
            AutoSize = true,
            ForeColor = Color.FromArgb(154, 183, 204),
            Padding = new Padding(0, 0, 12, 16)
        };

        valueControl.Padding = new Padding(0, 0, 0, 16);
        grid.Controls.Add(label, 0, rowIndex);
        grid.Controls.Add(valueControl, 1, rowIndex);
    }

    /// <summary>
    /// Settings and the installed manifest are read from under the application directory before any
    /// network call, because the feed URL comes from the settings and the installed version should
    /// show even when the feed fails.
    /// </summary>
    private async Task LoadStateAsync()
    {
        string baseDirectory = AppContext.BaseDirectory;
        string settingsPath = Path.Combine(baseDirectory, "launcher-settings.json");
        string manifestPath = Path.Combine(baseDirectory, "LauncherData", "installed-manifest.json");

        _settings = await ManifestStore.LoadOrCreateAsync(settingsPath, LauncherSettings.CreateDefault);
        _localManifest = await ManifestStore.LoadAsync<LauncherFeedManifest>(manifestPath);
        _localVersionValue.Text = _localManifest?.Version ?? "Not installed yet";
        _statusValue.Text = "Checking remote feed";
        _newsBox.Text = "Loading release notes...";

        // Any failure in this block, such as the 20-second timeout, an unsuccessful HTTP status or
        // an empty response, lands in the catch, which marks the feed unavailable and shows the
        // exception message in the news box.
        try
        {
            using var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OpenMuLauncherApp", "0.1"));

            using Stream stream = await httpClient.GetStreamAsync(_settings.ManifestUrl);
            // A JSON body of null deserializes to null, which is turned into an exception so the
            // catch handles it like any other failure.
            LauncherFeedManifest remoteManifest = await System.Text.Json.JsonSerializer.DeserializeAsync<LauncherFeedManifest>(
                stream,
                ManifestStore.JsonOptions)
                ?? throw new InvalidOperationException("The remote launcher feed returned no data.");

            _remoteVersionValue.Text = remoteManifest.Version;
            _statusValue.Text = "Ready";
            // Each note becomes one line; an empty list shows a single placeholder line instead of
            // a blank box.
            _newsBox.Lines = remoteManifest.Notes.Count > 0
                ? remoteManifest.Notes.ToArray()
                : new[] { "No release notes published yet." };
        }
        catch (Exception ex)
        {
            _remoteVersionValue.Text = "Unavailable";
            _statusValue.Text = "Feed unavailable";
            _newsBox.Text = "Could not load remote feed." + Environment.NewLine + Environment.NewLine + ex.Message;
        }
    }

    /// <summary>
    /// Checks run in order: installed manifest, settings, executable path, file existence, host;
    /// the first failure shows a message box and returns, so the client starts only when all pass.
    /// </summary>
    private void PlayGame()
    {
        if (_localManifest is null)
        {
            MessageBox.Show("No installed manifest was found yet. Start the launcher through OpenMu.Start.exe first.", "OpenMU Launcher");
            return;
        }

        if (_settings is null)
        {
            MessageBox.Show("Launcher settings are missing. Start the launcher through OpenMu.Start.exe first.", "OpenMU Launcher");
            return;
        }

        string executablePath;
        try
        {
            // The manifest's entry executable is resolved against the application directory; any
            // exception raised here becomes the message box text.
            executablePath = PathUtility.ResolveInsideRoot(AppContext.BaseDirectory, _localManifest.Game.EntryExecutable);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "OpenMU Launcher");
            return;
        }

        if (!File.Exists(executablePath))
        {
            MessageBox.Show("The configured game executable was not found. Run the updater again after the client files are published.", "OpenMU Launcher");
            return;
        }

        string? resolvedHost = ResolveHost(_settings.GameHost);

        if (string.IsNullOrWhiteSpace(resolvedHost))
        {
            MessageBox.Show($"Could not resolve the game host '{_settings.GameHost}' to an IPv4 address.", "OpenMU Launcher");
            return;
        }

        // Host and port go to the client as arguments, so a resolved host H and port 44405 give
        // "connect /uH /p44405"; the client runs from its own folder.
        Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
            UseShellExecute = true,
            Arguments = $"connect /u{resolvedHost} /p{_settings.GamePort}"
        });
    }

    /// <summary>
    /// Shell execution opens the URL with the system's default handler; before settings load, the
    /// built-in address is used.
    /// </summary>
    private void OpenWebsite()
    {
        string websiteUrl = _settings?.PortalUrl ?? "https://portal.example/";
        Process.Start(new ProcessStartInfo
        {
            FileName = websiteUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Literal addresses, IPv6 included, return unchanged; a host name is looked up and the first
    /// IPv4 result taken, giving null when the lookup throws a socket error or yields no IPv4
    /// address.
    /// </summary>
    private static string? ResolveHost(string hostAddress)
    {
        if (IPAddress.TryParse(hostAddress, out _))
        {
            return hostAddress;
        }

        IPAddress? ipv4Address;
        try
        {
            ipv4Address = Dns.GetHostEntry(hostAddress)
                .AddressList
                .FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }
        catch (System.Net.Sockets.SocketException)
        {
            return null;
        }

        return ipv4Address?.ToString() is "127.0.0.1"
            ? "127.127.127.127"
            : ipv4Address?.ToString();
    }
}
