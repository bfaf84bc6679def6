/*
 * Result codes from ChangeDisplaySettings: zero means success, 1 means a restart is needed, and
 * negative values mean the change failed.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum DISP_CHANGE : int
{
    DISP_CHANGE_SUCCESSFUL = 0,

    DISP_CHANGE_RESTART = 1,

    DISP_CHANGE_FAILED = -1,

    DISP_CHANGE_BADMODE = -2,

    DISP_CHANGE_NOTUPDATED = -3,

    DISP_CHANGE_BADFLAGS = -4,

    DISP_CHANGE_BADPARAM = -5,

    DISP_CHANGE_BADDUALVIEW = -6,
}
