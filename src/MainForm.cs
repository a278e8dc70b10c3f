using System.Drawing;
using System.Windows.Forms;

namespace MTFnKeyMapper2026;

internal sealed class MainForm : Form
{
    private readonly RawInputService rawInput = new();
    private readonly StartupOptions options;
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "MTFnKeyMapper2026" };
    private bool startHidden;
    internal readonly ListBox InputList = new() { Dock = DockStyle.Fill };
    internal readonly CheckBox StartWithWindows = new() { Text = "Start with Windows", AutoSize = true };
    internal readonly ComboBox Mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly Label Command = new() { AutoSize = true };

    public MainForm(StartupOptions options, bool previousRunUnclean)
    {
        this.options = options;
        Text = string.IsNullOrEmpty(options.ProfileName) ? "MTFnKeyMapper2026" : "MTFnKeyMapper2026 - " + options.ProfileName;
        Size = new Size(640, 400);
        if (previousRunUnclean) InputList.Items.Add("The last run did not exit cleanly.");
        Mode.Items.AddRange(Enum.GetValues(typeof(StartupMode)).Cast<object>().ToArray());
        Mode.SelectedItem = options.StartHiddenToTray ? StartupMode.HiddenToTray : options.StartMinimized ? StartupMode.Minimized : StartupMode.Normal;
        StartWithWindows.Checked = StartupService.IsEnabled();
        Command.Text = StartupService.GetCommand();
        // Handlers come last so that opening the window writes nothing to the Run entry.
        StartWithWindows.CheckedChanged += (_, _) => ApplyStartup();
        Mode.SelectedIndexChanged += (_, _) => ApplyStartup();
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange(new Control[] { StartWithWindows, Mode, Command });
        Controls.Add(InputList);
        Controls.Add(bar);
        if (options.StartMinimized) WindowState = FormWindowState.Minimized;
        startHidden = tray.Visible = options.StartHiddenToTray;
        tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    private void ApplyStartup()
    {
        StartupService.SetEnabled(StartWithWindows.Checked, (StartupMode)Mode.SelectedItem, options.ProfileName);
        Command.Text = StartupService.GetCommand();
    }

    protected override void SetVisibleCore(bool value)
    {
        // Hidden to the tray: the first show only creates the handle, so input is still read.
        if (startHidden)
        {
            startHidden = false;
            CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        rawInput.Register(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == RawInputService.WM_INPUT && rawInput.Read(m.LParam) is { } input) InputList.Items.Add(Describe(input));
        base.WndProc(ref m);
    }

    private static string Describe(RawInputService.RawInputEventArgs e) => e.IsKeyboard
        ? $"{e.DeviceName}: {(Keys)e.VirtualKey} make 0x{e.MakeCode:X2} {(e.IsBreak ? "up" : "down")}{(e.IsExtended ? " extended" : "")}"
        : $"{e.DeviceName}: report {e.HidHex} ({e.HidReportSize} bytes x {e.HidReportCount})";

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        tray.Dispose();
        base.OnFormClosed(e);
    }
}
