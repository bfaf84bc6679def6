/*
 * Bits for DEVMODEW.dmFields marking which members are set, along with several codes that reuse
 * the same bit values.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
[global::System.FlagsAttribute]
internal enum DEVMODE_FIELD_FLAGS : uint
{
    /// <summary>
    /// This is a version number for dmSpecVersion, not a field bit; read as a mask, 0x0401 equals
    /// DM_PRINTQUALITY | DM_ORIENTATION.
    /// </summary>
    DM_SPECVERSION = 0x0401,

    DM_ORIENTATION = 0x00000001,

    DM_PAPERSIZE = 0x00000002,

    DM_PAPERLENGTH = 0x00000004,

    DM_PAPERWIDTH = 0x00000008,

    DM_SCALE = 0x00000010,

    DM_POSITION = 0x00000020,

    DM_NUP = 0x00000040,

    DM_DISPLAYORIENTATION = 0x00000080,

    DM_COPIES = 0x00000100,

    DM_DEFAULTSOURCE = 0x00000200,

    DM_PRINTQUALITY = 0x00000400,

    DM_COLOR = 0x00000800,

    DM_DUPLEX = 0x00001000,

    DM_YRESOLUTION = 0x00002000,

    DM_TTOPTION = 0x00004000,

    DM_COLLATE = 0x00008000,

    DM_FORMNAME = 0x00010000,

    DM_LOGPIXELS = 0x00020000,

    DM_BITSPERPEL = 0x00040000,

    DM_PELSWIDTH = 0x00080000,

    DM_PELSHEIGHT = 0x00100000,

    DM_DISPLAYFLAGS = 0x00200000,

    DM_DISPLAYFREQUENCY = 0x00400000,

    DM_ICMMETHOD = 0x00800000,

    DM_ICMINTENT = 0x01000000,

    DM_MEDIATYPE = 0x02000000,

    DM_DITHERTYPE = 0x04000000,

    DM_PANNINGWIDTH = 0x08000000,

    DM_PANNINGHEIGHT = 0x10000000,

    DM_DISPLAYFIXEDOUTPUT = 0x20000000,

    /// <summary>
    /// Shares the value 2 with DM_PAPERSIZE; it is a dmDisplayFlags value, not a dmFields bit.
    /// </summary>
    DM_INTERLACED = 0x00000002,

    /// <summary>
    /// These mode codes reuse the values 1 to 8, so DM_MODIFY and DM_IN_BUFFER are both 8, and
    /// formatting one of them may print a field flag's name instead.
    /// </summary>
    DM_UPDATE = 1,

    DM_COPY = 2,

    DM_PROMPT = 4,

    DM_MODIFY = 8,

    DM_IN_BUFFER = 8,

    DM_IN_PROMPT = 4,

    DM_OUT_BUFFER = 2,

    DM_OUT_DEFAULT = 1,
}
