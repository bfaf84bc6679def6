/*
 * Values for DEVMODEW.dmColor, backed by short; numbering starts at 1, so zero has no name.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_COLOR : short
{
    DMCOLOR_MONOCHROME = 1,

    DMCOLOR_COLOR = 2,
}
