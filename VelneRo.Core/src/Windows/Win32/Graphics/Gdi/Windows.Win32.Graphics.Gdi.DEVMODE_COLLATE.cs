/*
 * Values for DEVMODEW.dmCollate, backed by short to match that field's width.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_COLLATE : short
{
    DMCOLLATE_FALSE = 0,

    DMCOLLATE_TRUE = 1,
}
