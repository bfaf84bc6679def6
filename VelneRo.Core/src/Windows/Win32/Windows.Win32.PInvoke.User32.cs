using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32;

/// <summary>
/// The USER32 display functions. Structs are passed by pointer, so their cb or dmSize member must
/// be set before each call.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal static partial class PInvoke
{
    /// <summary>
    /// A null device lists the adapters; an adapter's DeviceName lists its monitors.
    /// </summary>
    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplayDevicesW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern unsafe bool EnumDisplayDevices(char* lpDevice, uint iDevNum, DISPLAY_DEVICEW* lpDisplayDevice, uint dwFlags);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplaySettingsW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern unsafe bool EnumDisplaySettings(char* lpszDeviceName, ENUM_DISPLAY_SETTINGS_MODE iModeNum, DEVMODEW* lpDevMode);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ChangeDisplaySettingsExW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe DISP_CHANGE ChangeDisplaySettingsEx(char* lpszDeviceName, DEVMODEW* lpDevMode, nint hwnd, uint dwflags, void* lParam);
}
