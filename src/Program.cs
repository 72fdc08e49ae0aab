/*
 * Enables visual styles and loads the launcher settings. If loading fails, the program shows the
 * message in an error box and exits; otherwise it runs the launcher form on the STA thread until
 * the form closes.
 */
using VelnoBex.Launcher.Configuration;

namespace VelnoBex.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        LauncherSettings settings;
        try
        {
            settings = LauncherSettings.Load();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "VelnoBex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Application.Run(new LauncherForm(settings));
    }
}
