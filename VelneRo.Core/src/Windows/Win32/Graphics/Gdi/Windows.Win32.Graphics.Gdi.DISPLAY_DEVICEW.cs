/*
 * Mirrors the Win32 DISPLAY_DEVICEW record, which EnumDisplayDevices fills in to describe one
 * display adapter or monitor.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct DISPLAY_DEVICEW
{
    /// <summary>
    /// Must be set to the struct's byte size before the call.
    /// </summary>
    internal uint cb;

    internal __char_32 DeviceName;

    internal __char_128 DeviceString;

    internal DISPLAY_DEVICE_STATE_FLAGS StateFlags;

    internal __char_128 DeviceID;

    internal __char_128 DeviceKey;
}
