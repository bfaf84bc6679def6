using VelneRo.Core;

namespace VelneRo.Services;

/// <summary>
/// The debug page's switch for listing and rotating built-in panels.
/// </summary>
public static class DebugDisplayOptionsService
{
    public static bool ShowInternalDisplays
    {
        get => FendezaCore.ShowInternalDisplays;
        set => FendezaCore.ShowInternalDisplays = value;
    }
}
