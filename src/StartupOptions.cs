/*
 * Registers the program to run at user sign-in and reads back the flags that launch passes in.
 * SetEnabled writes a per-user Run registry value holding the quoted executable path plus an
 * optional mode flag and profile argument. Parse turns those same flags into StartupOptions.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MTFnKeyMapper2026;

public sealed class StartupOptions
{
    public bool StartMinimized { get; private set; }
    public bool StartHiddenToTray { get; private set; }
    public string? ProfileName { get; private set; }

    public static StartupOptions Parse(string[] args)
    {
        var options = new StartupOptions
        {
            StartMinimized    = args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)),
            StartHiddenToTray = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase))
        };

        // Only the first --profile= argument is used; later ones are ignored.
        var profileArg = args.FirstOrDefault(a => a.StartsWith("--profile=", StringComparison.OrdinalIgnoreCase));
        // --profile="Work" becomes Work after spaces and quotes are trimmed.
        if (profileArg is not null) options.ProfileName = profileArg.Substring("--profile=".Length).Trim().Trim('"');
        return options;
    }
}

internal static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "MTFnKeyMapper2026";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a non-string value or a read error all count as disabled.
            return key?.GetValue(Name) is string;
        }
        catch { return false; }
    }

    public static string? GetCommand()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) as string;
        }
        catch { return null; }
    }

    public static void SetEnabled(bool enabled, StartupMode mode, string? profileName)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (!enabled)
        {
            // Passing false means no exception when the value is already absent.
            key.DeleteValue(Name, false);
            return;
        }
        var modeArg = mode switch { StartupMode.Minimized => " --minimized", StartupMode.HiddenToTray => " --tray", _ => string.Empty };
        // Quotes are removed from the profile name so it cannot close the quoted argument early.
        var profileArg = string.IsNullOrWhiteSpace(profileName) ? string.Empty : " --profile=\"" + profileName.Replace("\"", string.Empty) + "\"";
        key.SetValue(Name, $"\"{Application.ExecutablePath}\"{modeArg}{profileArg}");
    }
}

internal static class KeyCatalog
{
}
