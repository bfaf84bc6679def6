/*
 * Values for dmDisplayFixedOutput in the display view of DEVMODEW's first union, backed by uint.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_DISPLAY_FIXED_OUTPUT : uint
{
    DMDFO_DEFAULT = 0,

    DMDFO_STRETCH = 1,

    DMDFO_CENTER = 2,
}
