using System.Runtime.InteropServices;
using System.Text;

namespace MTFnKeyMapper2026;

internal sealed class RawInputService
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(nint hRawInput, uint uiCommand, nint pData, ref uint pcbSize, uint cbSizeHeader);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetRawInputDeviceInfo(nint hDevice, uint uiCommand, StringBuilder pData, ref uint pcbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetRawInputDeviceInfo(nint hDevice, uint uiCommand, nint pData, ref uint pcbSize);

    public bool Register(nint hwnd)
    {
        // Registers keyboards, consumer-control media keys and system controls; the input-sink
        // flag delivers input even when the window has no focus.
        var devices = new[]
        {
            new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6, dwFlags = RIDEV_INPUTSINK, hwndTarget = hwnd },
            new RAWINPUTDEVICE { usUsagePage = 0x0C, usUsage = 1, dwFlags = RIDEV_INPUTSINK, hwndTarget = hwnd },
            new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 0x80, dwFlags = RIDEV_INPUTSINK, hwndTarget = hwnd }
        };
        var ok = RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        if (!ok) AppLogger.Warn("RegisterRawInputDevices failed: " + Marshal.GetLastWin32Error());
        return ok;
    }

    public RawInputEventArgs? Read(nint lParam)
    {
        uint size = 0, headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        // The first call passes no buffer so that only the required size is written to size; a
        // nonzero return or zero size means the handle gave nothing to read.
        if (GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref size, headerSize) != 0 || size == 0) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // The second call must copy exactly the size reported above; any other count,
            // including the failure value, drops the message.
            if (GetRawInputData(lParam, RID_INPUT, buffer, ref size, headerSize) != size) return null;
            var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
            var name = GetDeviceName(header.hDevice);
            // The device-specific payload starts right after the header, so the header size is the
            // offset for both keyboard and HID data.
            var dataPtr = IntPtr.Add(buffer, Marshal.SizeOf<RAWINPUTHEADER>());
            if (header.dwType == RIM_TYPEKEYBOARD)
            {
                var keyboard = Marshal.PtrToStructure<RAWKEYBOARD>(dataPtr);
                return new RawInputEventArgs
                {
                    Type = header.dwType,
                    MakeCode = keyboard.MakeCode,
                    Flags = keyboard.Flags,
                    VirtualKey = keyboard.VKey,
                    Message = keyboard.Message,
                    DeviceHandle = header.hDevice,
                    DeviceName = name
                };
            }
            if (header.dwType == RIM_TYPEHID)
            {
                var hid = Marshal.PtrToStructure<RAWHIDHEADER>(dataPtr);
                // Computed in long so that report size times report count cannot overflow uint;
                // for example, 64-byte reports times 3 give 192 bytes.
                var totalLong = (long)hid.dwSizeHid * hid.dwCount;
                // Payloads over 1 MiB are rejected before any managed array is allocated.
                if (totalLong < 0 || totalLong > 1024 * 1024) return null;
                int total = (int)totalLong;
                var bytes = new byte[total];
                // The HID report bytes follow the two-field HID header inside the payload.
                if (total > 0) Marshal.Copy(IntPtr.Add(dataPtr, Marshal.SizeOf<RAWHIDHEADER>()), bytes, 0, total);
                return new RawInputEventArgs { Type = header.dwType, DeviceHandle = header.hDevice, DeviceName = name, HidBytes = bytes, HidReportSize = hid.dwSizeHid, HidReportCount = hid.dwCount };
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static string GetDeviceName(nint device)
    {
        uint size = 0;
        // This call only asks for the name length, measured in characters because of the Unicode
        // import, so its return value is ignored.
        _ = GetRawInputDeviceInfo(device, RIDI_DEVICENAME, IntPtr.Zero, ref size);
        if (size == 0) return "Input device";
        // One extra character leaves room for the terminating null.
        var sb = new StringBuilder((int)size + 1);
        return GetRawInputDeviceInfo(device, RIDI_DEVICENAME, sb, ref size) >= 0 ? sb.ToString() : "Input device";
    }

    public sealed class RawInputEventArgs : EventArgs
    {
        public uint Type { get; init; }
        public ushort MakeCode { get; init; }
        public ushort Flags { get; init; }
        public ushort VirtualKey { get; init; }
        public uint Message { get; init; }
        public nint DeviceHandle { get; init; }
        public string DeviceName { get; init; } = string.Empty;
        public byte[] HidBytes { get; init; } = Array.Empty<byte>();
        public uint HidReportSize { get; init; }
        public uint HidReportCount { get; init; }
        public bool IsKeyboard => Type == RIM_TYPEKEYBOARD;
        public bool IsHid => Type == RIM_TYPEHID;
        /// <summary>
        /// Flag bit 0x01 marks a key release; bits 0x02 and 0x04 mark the two extended-key
        /// prefixes.
        /// </summary>
        public bool IsBreak => IsKeyboard && (Flags & 0x01) != 0;
        public bool IsExtended => IsKeyboard && ((Flags & 0x02) != 0 || (Flags & 0x04) != 0);
        public string HidHex => HidBytes.Length == 0 ? string.Empty : BitConverter.ToString(HidBytes).Replace('-', ' ');
    }

    private struct RAWINPUTHEADER { public uint dwType; public uint dwSize; public nint hDevice; public nint wParam; }
    private struct RAWINPUTDEVICE { public ushort usUsagePage; public ushort usUsage; public uint dwFlags; public nint hwndTarget; }
    private struct RAWKEYBOARD { public ushort MakeCode; public ushort Flags; public ushort Reserved; public ushort VKey; public uint Message; public uint ExtraInformation; }
    private struct RAWHIDHEADER { public uint dwSizeHid, dwCount; }

    public const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEKEYBOARD = 1, RIM_TYPEHID = 2;
    private const uint RIDI_DEVICENAME = 0x20000007;
    private const uint RIDEV_INPUTSINK = 0x00000100;
}
