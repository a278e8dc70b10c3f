using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The window tests share one message loop and the Run entry, so nothing runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MTFnKeyMapper2026;

public sealed class StartupOptionsTests
{
    [Fact]
    public void ParseReadsFlagsAndFirstProfile()
    {
        var options = StartupOptions.Parse(new[] { "--MINIMIZED", "--Tray", "--profile= \"Work\" ", "--profile=Home" });
        Assert.True(options.StartMinimized);
        Assert.True(options.StartHiddenToTray);
        Assert.Equal("Work", options.ProfileName);
        Assert.Equal(string.Empty, StartupOptions.Parse(new[] { "--profile=" }).ProfileName);
        var none = StartupOptions.Parse(new[] { "--minimizedx" });
        Assert.False(none.StartMinimized);
        Assert.Null(none.ProfileName);
    }
}

public sealed class WindowTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly object? savedRunEntry = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("MTFnKeyMapper2026");

    public WindowTests() => Feed(string.Empty);

    // The stand-in reads the feed that RAWINPUT_FEED names when the window registers.
    private static void Feed(string lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, lines);
        Environment.SetEnvironmentVariable("RAWINPUT_FEED", path);
    }

    public void Dispose()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (savedRunEntry is null) key.DeleteValue("MTFnKeyMapper2026", false);
        else key.SetValue("MTFnKeyMapper2026", savedRunEntry);
    }

    [Fact]
    public void WindowListsKeyAndHidInput()
    {
        Feed("key 1E 41 0\nkey 1E 41 1\nnoise\nkey 1D 11 2\nhid 02 CD 00\n");
        using var form = new MainForm(StartupOptions.Parse(new[] { "--profile=Work" }), false);
        form.Show();
        for (var until = DateTime.Now.AddSeconds(10); form.InputList.Items.Count < 4 && DateTime.Now < until;) Application.DoEvents();
        Assert.Equal("MTFnKeyMapper2026 - Work", form.Text);
        Assert.Equal(new[]
        {
            @"\\?\HID#STUB_KEYBOARD: A make 0x1E down",
            @"\\?\HID#STUB_KEYBOARD: A make 0x1E up",
            @"\\?\HID#STUB_KEYBOARD: ControlKey make 0x1D down extended",
            @"\\?\HID#STUB_HID: report 02 CD 00 (3 bytes x 1)"
        }, form.InputList.Items.Cast<string>());
    }

    [Fact]
    public void OnlyARunLeftUncleanIsReportedAtTheNextStart()
    {
        var shown = new List<object>();
        EventHandler close = (_, _) =>
        {
            var form = (MainForm)Application.OpenForms[0];
            shown.AddRange(form.InputList.Items.Cast<object>());
            form.Close();
        };
        Application.Idle += close;
        SafeStartService.MarkRunning();
        try
        {
            foreach (var unclean in new[] { true, false })
            {
                shown.Clear();
                Program.Main(Array.Empty<string>());
                Assert.Equal(unclean, shown.Contains("The last run did not exit cleanly."));
            }
        }
        finally { Application.Idle -= close; }
    }

    [Fact]
    public void StartWithWindowsControlsWriteAndRemoveRunEntry()
    {
        StartupService.SetEnabled(true, StartupMode.Normal, "Home");
        var before = StartupService.GetCommand();
        using var form = new MainForm(StartupOptions.Parse(new[] { "--tray", "--profile=Work" }), false);
        Assert.Equal(before, StartupService.GetCommand());
        Assert.True(form.StartWithWindows.Checked);
        Assert.Equal(StartupMode.HiddenToTray, form.Mode.SelectedItem);
        form.StartWithWindows.Checked = false;
        Assert.Null(StartupService.GetCommand());
        Assert.Equal(string.Empty, form.Command.Text);
        form.StartWithWindows.Checked = true;
        Assert.Equal($"\"{Application.ExecutablePath}\" --tray --profile=\"Work\"", form.Command.Text);
        form.Mode.SelectedItem = StartupMode.Minimized;
        Assert.Equal(StartupService.GetCommand(), form.Command.Text);
        Assert.Contains(" --minimized ", form.Command.Text);
    }

    [Fact]
    public void StartupServiceWritesProfileWithoutQuotesAndOnlyStringsCount()
    {
        StartupService.SetEnabled(true, StartupMode.Normal, "My \"Work\"");
        Assert.Equal($"\"{Application.ExecutablePath}\" --profile=\"My Work\"", StartupService.GetCommand());
        StartupService.SetEnabled(true, StartupMode.Normal, "  ");
        Assert.Equal($"\"{Application.ExecutablePath}\"", StartupService.GetCommand());
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue("MTFnKeyMapper2026", 1);
        Assert.False(StartupService.IsEnabled());
        StartupService.SetEnabled(false, StartupMode.Normal, null);
        StartupService.SetEnabled(false, StartupMode.Normal, null);
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("MTFnKeyMapper2026"));
    }
}
