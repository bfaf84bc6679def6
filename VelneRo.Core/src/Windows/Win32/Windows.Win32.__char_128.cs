using System.Runtime.CompilerServices;

namespace Windows.Win32;

/// <summary>
/// A fixed buffer of 128 UTF-16 characters, NUL-terminated when shorter.
/// </summary>
[InlineArray(128)]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct __char_128
{
    private char _0;

    public override readonly string ToString()
    {
        ReadOnlySpan<char> value = this;
        int terminator = value.IndexOf('\0');
        return new string(terminator < 0 ? value : value[..terminator]);
    }
}
