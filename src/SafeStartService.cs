namespace MTFnKeyMapper2026;

internal static class SafeStartService
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MTFnKeyMapper2026");
    private static readonly string Marker = Path.Combine(Folder, "running.marker");

    /// <summary>
    /// A leftover marker means the last run never reached MarkCleanExit; a file-system error reads
    /// as a clean run.
    /// </summary>
    public static bool WasPreviousRunUnclean()
    {
        try { return File.Exists(Marker); }
        catch { return false; }
    }

    /// <summary>
    /// File errors are swallowed, so a failed write only means the next start cannot detect an
    /// unclean exit.
    /// </summary>
    public static void MarkRunning()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Marker, DateTime.Now.ToString("O"));
        }
        catch { }
    }

    public static void MarkCleanExit()
    {
        try { if (File.Exists(Marker)) File.Delete(Marker); }
        catch { }
    }
}
