using System.Windows.Forms;

namespace MTFnKeyMapper2026;

internal static class Program
{
    [STAThread]
    internal static void Main(string[] args)
    {
        var options = StartupOptions.Parse(args);
        // Read before MarkRunning, which writes the marker this run leaves behind if it dies.
        var unclean = SafeStartService.WasPreviousRunUnclean();
        if (unclean) AppLogger.Warn("The previous run did not exit cleanly.");
        SafeStartService.MarkRunning();
        Application.EnableVisualStyles();
        Application.Run(new MainForm(options, unclean));
        SafeStartService.MarkCleanExit();
    }
}
