/*
 * Lists connected displays and rotates one of them by id. Listing turns DisplayCommunicator's
 * monitor entries into ConnectedDisplayInfo records, converting the raw DEVMODE orientation to
 * degrees. Rotating maps the angle to a DEVMODE orientation, enumerates the monitors again to find
 * the display's adapter, then changes that adapter's current mode on a worker task that the caller
 * waits on for at most the timeout. Both reading and writing go through the adapter name, so
 * monitors on one adapter report the same resolution and rotation.
 */
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;

namespace VelneRo.Core.Display
{
    /// <summary>
    /// Reads and changes the rotation of connected displays.
    /// </summary>
    internal static class DisplayRotationService
    {
        public static IReadOnlyList<ConnectedDisplayInfo> GetConnectedDisplays()
        {
            // Entries without an id are dropped, because the id is what TryRotateDisplay matches
            // on.
            return [.. DisplayCommunicator.GetMonitorDevice()
                .Where(display => !string.IsNullOrWhiteSpace(display.Id))
                .Select(display => new ConnectedDisplayInfo(
                    display.Id!,
                    GetFriendlyName(display),
                    display.ResolutionX,
                    display.ResolutionY,
                    ToRotationDegrees(display.Orientation),
                    display.IsInternal))];
        }

        public static IReadOnlyList<DisplayRotationInfo> GetConnectedDisplayRotations()
        {
            // Each call enumerates the monitors again; nothing is cached between calls.
            return [.. GetConnectedDisplays()
                .Select(display => new DisplayRotationInfo(display.Id, display.Name, display.RotationDegrees))];
        }

        /// <summary>
        /// The monitor's own name, else its device name.
        /// </summary>
        public static string GetFriendlyName(PrettyDisplayDevice display)
        {
            // A DeviceString of "  Office Left " yields "Office Left"; an empty or blank one falls
            // back to Name untrimmed.
            return string.IsNullOrWhiteSpace(display.DeviceString) ? display.Name : display.DeviceString.Trim();
        }

        /// <summary>
        /// Rotates the display with the given id to 0, 90, 180 or 270 degrees. Returns false for
        /// any other angle, an unknown display, a refused change, or one that has not finished
        /// within the timeout.
        /// </summary>
        public static bool TryRotateDisplay(string displayId, int degrees, TimeSpan timeout)
        {
            DEVMODE_DISPLAY_ORIENTATION orientation;
            // Only exact quarter turns are accepted; 45 or -90 return false before any monitor is
            // enumerated.
            switch (degrees)
            {
                case 0:
                    orientation = DEVMODE_DISPLAY_ORIENTATION.DMDO_DEFAULT;
                    break;
                case 90:
                    orientation = DEVMODE_DISPLAY_ORIENTATION.DMDO_90;
                    break;
                case 180:
                    orientation = DEVMODE_DISPLAY_ORIENTATION.DMDO_180;
                    break;
                case 270:
                    orientation = DEVMODE_DISPLAY_ORIENTATION.DMDO_270;
                    break;
                default:
                    return false;
            }

            // The id is trimmed and compared case-insensitively, and the fresh enumeration gives
            // the adapter name of the current layout.
            PrettyDisplayDevice? display = DisplayCommunicator.GetMonitorDevice()
                .FirstOrDefault(monitor => string.Equals(monitor.Id, displayId?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (display is null)
            {
                return false;
            }

            // The change runs on a pool thread so a slow driver call cannot hold the caller past
            // the timeout; Result is read only after Wait succeeded. A change that times out is
            // not cancelled and may still be applied.
            Task<bool> rotation = Task.Run(() => ChangeOrientation(display.AdapterName, orientation));
            return rotation.Wait(timeout) && rotation.Result;
        }

        private static unsafe bool ChangeOrientation(string adapterName, DEVMODE_DISPLAY_ORIENTATION orientation)
        {
            // Asks the system to apply the change now and also store it in the registry.
            const uint CDS_UPDATEREGISTRY = 0x00000001;

            fixed (char* adapterNamePointer = adapterName)
            {
                DEVMODEW mode = new() { dmSize = (ushort)sizeof(DEVMODEW) };
                // Starting from the current mode supplies the present width and height that may
                // need swapping.
                if (!PInvoke.EnumDisplaySettings(adapterNamePointer, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, &mode))
                {
                    return false;
                }

                DEVMODE_DISPLAY_ORIENTATION current = mode.Anonymous1.Anonymous2.dmDisplayOrientation;
                // Asking for the orientation already in effect reports success without calling
                // ChangeDisplaySettingsEx.
                if (current == orientation)
                {
                    return true;
                }

                // Going between landscape (0, 180) and portrait (90, 270) swaps width and height.
                if (IsPortrait(current) != IsPortrait(orientation))
                {
                    (mode.dmPelsWidth, mode.dmPelsHeight) = (mode.dmPelsHeight, mode.dmPelsWidth);
                }

                // For 0 to 90, a 1920x1080 mode has become 1080x1920 above; 90 to 270 leaves the
                // size as it was.
                mode.Anonymous1.Anonymous2.dmDisplayOrientation = orientation;
                // Only these members are marked as set, so the width and height, possibly swapped,
                // are applied along with the orientation.
                mode.dmFields = DEVMODE_FIELD_FLAGS.DM_DISPLAYORIENTATION | DEVMODE_FIELD_FLAGS.DM_PELSWIDTH | DEVMODE_FIELD_FLAGS.DM_PELSHEIGHT;

                DISP_CHANGE result = PInvoke.ChangeDisplaySettingsEx(adapterNamePointer, &mode, 0, CDS_UPDATEREGISTRY, null);
                // Any other code, including one asking for a restart, counts as failure.
                return result == DISP_CHANGE.DISP_CHANGE_SUCCESSFUL;
            }
        }

        private static bool IsPortrait(DEVMODE_DISPLAY_ORIENTATION orientation)
            => orientation is DEVMODE_DISPLAY_ORIENTATION.DMDO_90 or DEVMODE_DISPLAY_ORIENTATION.DMDO_270;

        private static int ToRotationDegrees(uint orientation)
        {
            // 1, 2 and 3 are the DMDO_90, DMDO_180 and DMDO_270 values; anything else counts as 0,
            // including the 0 that GetMonitorDevice stores when no mode could be read.
            return orientation switch
            {
                1 => 90,
                2 => 180,
                3 => 270,
                _ => 0,
            };
        }
    }
}
