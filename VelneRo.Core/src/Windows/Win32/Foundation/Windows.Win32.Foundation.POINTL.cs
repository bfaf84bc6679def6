/*
 * Holds a point as two signed 32-bit integers, x then y.
 */
namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct POINTL
{
    internal int x;

    internal int y;
}
