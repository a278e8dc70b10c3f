namespace MTFnKeyMapper2026;

internal static class AppLogger
{
    private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MTFnKeyMapper2026", "app.log");

    /// <summary>
    /// File errors are swallowed, so a failed write only loses the line.
    /// </summary>
    public static void Warn(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"{DateTime.Now:O} WARN {message}{Environment.NewLine}");
        }
        catch { }
    }
}
