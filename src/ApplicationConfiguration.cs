using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created. Afterwards, the rendering defaults can no
    /// longer be changed.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
