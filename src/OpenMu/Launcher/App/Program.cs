/*
 * Entry point: applies the shared rendering defaults, then runs the launcher window until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace OpenMu.Launcher.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}
