/*
 * Immutable LED request for ApplySensorLedSettingsAsync: on or off, a hex color string, and a
 * dimming percent that is clamped to 0–100 there.
 */
namespace VelneRo.Core.Usb;

public readonly struct LedSettings
{
    public LedSettings(bool isLedEnabled, string ledColorHex, int ledDimmingPercent)
    {
        IsLedEnabled = isLedEnabled;
        LedColorHex = ledColorHex;
        LedDimmingPercent = ledDimmingPercent;
    }

    public bool IsLedEnabled { get; }
    public string LedColorHex { get; }
    public int LedDimmingPercent { get; }

    /// <summary>
    /// White at 100%, which maps to dimming byte 0xFF.
    /// </summary>
    public static LedSettings Default => new(
        isLedEnabled: true,
        ledColorHex: "#FFFFFF",
        ledDimmingPercent: 100);
}
