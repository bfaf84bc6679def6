/*
 * Duplex modes for DEVMODEW.dmDuplex, backed by short; zero has no named value here.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_DUPLEX : short
{
    DMDUP_SIMPLEX = 1,

    DMDUP_VERTICAL = 2,

    DMDUP_HORIZONTAL = 3,
}
