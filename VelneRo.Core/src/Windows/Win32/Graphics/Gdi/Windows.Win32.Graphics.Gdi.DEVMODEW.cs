/*
 * Lays out the Win32 DEVMODEW record field by field so it can be passed to GDI display and printer
 * calls such as EnumDisplaySettings and ChangeDisplaySettings. The field order is the layout, so
 * moving or retyping a member shifts every later offset. Two nested explicit-layout unions overlay
 * alternatives at offset 0. The first holds either printer paper settings or display position,
 * orientation and fixed-output mode. The second holds either display flags or the N-up value. Bits
 * in dmFields say which members carry real values.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct DEVMODEW
{
    internal __char_32 dmDeviceName;

    internal ushort dmSpecVersion;

    internal ushort dmDriverVersion;

    /// <summary>
    /// Must be set to the struct's size in bytes before the struct is passed in, because the API
    /// reads it to learn which layout it was given.
    /// </summary>
    internal ushort dmSize;

    /// <summary>
    /// Count of driver-private bytes that follow the struct; zero when there are none.
    /// </summary>
    internal ushort dmDriverExtra;

    internal DEVMODE_FIELD_FLAGS dmFields;

    /// <summary>
    /// Printer and display settings share this storage, so read only the view that matches the
    /// device.
    /// </summary>
    internal DEVMODEW._Anonymous1_e__Union Anonymous1;

    internal DEVMODE_COLOR dmColor;

    internal DEVMODE_DUPLEX dmDuplex;

    internal short dmYResolution;

    internal DEVMODE_TRUETYPE_OPTION dmTTOption;

    internal DEVMODE_COLLATE dmCollate;

    internal __char_32 dmFormName;

    internal ushort dmLogPixels;

    internal uint dmBitsPerPel;

    internal uint dmPelsWidth;

    internal uint dmPelsHeight;

    internal DEVMODEW._Anonymous2_e__Union Anonymous2;

    internal uint dmDisplayFrequency;

    internal uint dmICMMethod;

    internal uint dmICMIntent;

    internal uint dmMediaType;

    internal uint dmDitherType;

    internal uint dmReserved1;

    internal uint dmReserved2;

    internal uint dmPanningWidth;

    internal uint dmPanningHeight;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct _Anonymous1_e__Union
    {
        /// <summary>
        /// Both views start at offset 0, so writing the 8-byte dmPosition overwrites dmOrientation,
        /// dmPaperSize, dmPaperLength and dmPaperWidth.
        /// </summary>
        [FieldOffset(0)]
        internal DEVMODEW._Anonymous1_e__Union._Anonymous1_e__Struct Anonymous1;

        [FieldOffset(0)]
        internal DEVMODEW._Anonymous1_e__Union._Anonymous2_e__Struct Anonymous2;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
        internal partial struct _Anonymous1_e__Struct
        {
            internal short dmOrientation;

            internal short dmPaperSize;

            internal short dmPaperLength;

            internal short dmPaperWidth;

            internal short dmScale;

            internal short dmCopies;

            internal short dmDefaultSource;

            internal short dmPrintQuality;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
        internal partial struct _Anonymous2_e__Struct
        {
            internal Foundation.POINTL dmPosition;

            internal DEVMODE_DISPLAY_ORIENTATION dmDisplayOrientation;

            internal DEVMODE_DISPLAY_FIXED_OUTPUT dmDisplayFixedOutput;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct _Anonymous2_e__Union
    {
        /// <summary>
        /// dmDisplayFlags and dmNup share the same four bytes, so setting one changes the other.
        /// </summary>
        [FieldOffset(0)]
        internal uint dmDisplayFlags;

        [FieldOffset(0)]
        internal uint dmNup;
    }
}
