using System.Globalization;

namespace VelneRo.Core.Usb;

public static partial class FendezaDeviceCommunicator
{
    /// <summary>
    /// Brings a colour to the "#RRGGBB" upper-case form: " ff8800" and "#Ff8800" both become
    /// "#FF8800". Text that is no colour keeps its shape, so TryParseHexColor still rejects it.
    /// </summary>
    internal static string NormalizeLedHex(string? value)
    {
        var digits = (value ?? string.Empty).Trim().TrimStart('#');
        return "#" + digits.ToUpperInvariant();
    }

    /// <summary>
    /// Reads "#RRGGBB" into its three channels; anything else returns false with all channels 0.
    /// </summary>
    internal static bool TryParseHexColor(string value, out byte red, out byte green, out byte blue)
    {
        red = 0;
        green = 0;
        blue = 0;

        if (value is null || value.Length != 7 || value[0] != '#') {
            return false;
        }

        if (!byte.TryParse(value.AsSpan(1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsedRed) ||
            !byte.TryParse(value.AsSpan(3, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsedGreen) ||
            !byte.TryParse(value.AsSpan(5, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsedBlue)) {
            return false;
        }

        red = parsedRed;
        green = parsedGreen;
        blue = parsedBlue;
        return true;
    }
}
