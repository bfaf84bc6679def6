/*
 * TrueType font handling codes for DEVMODEW.dmTTOption, backed by short; zero has no named value.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DEVMODE_TRUETYPE_OPTION : short
{
    DMTT_BITMAP = 1,

    DMTT_DOWNLOAD = 2,

    DMTT_SUBDEV = 3,

    DMTT_DOWNLOAD_OUTLINE = 4,
}
