/*
 * Special mode indexes for EnumDisplaySettings; the unchecked casts store -1 and -2 as 0xFFFFFFFF
 * and 0xFFFFFFFE.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum ENUM_DISPLAY_SETTINGS_MODE : uint
{
    ENUM_CURRENT_SETTINGS = unchecked((uint)-1),

    ENUM_REGISTRY_SETTINGS = unchecked((uint)-2),
}
