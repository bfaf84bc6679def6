using VelneRo.Core.Usb;

namespace VelneRo.Core.DataBases;

public sealed partial class FendezaDeviceStore
{
    /// <summary>
    /// Stored colours take the same form the sensor is sent, so the communicator's rule is used.
    /// </summary>
    private static string NormalizeLedHex(string? value)
    {
        return FendezaDeviceCommunicator.NormalizeLedHex(value);
    }
}
