/*
 * Rotation codes for dmDisplayOrientation; each step adds 90 degrees, so a value of 2 means 180.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_DISPLAY_ORIENTATION : uint
{
    DMDO_DEFAULT = 0,

    DMDO_90 = 1,

    DMDO_180 = 2,

    DMDO_270 = 3,
}
