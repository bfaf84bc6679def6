using Windows.Devices.Display;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;

namespace VelneRo.Core.Display
{
    /// <summary>
    /// Lists the monitors attached to the desktop through the Win32 display device functions.
    /// </summary>
    internal static class DisplayCommunicator
    {
        /// <summary>
        /// Makes EnumDisplayDevices report a monitor's device interface path as its DeviceID, the
        /// same id the monitor watcher and DisplayMonitor use.
        /// </summary>
        private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;

        /// <summary>
        /// One entry per active monitor, carrying its adapter's current resolution and
        /// orientation. Id is the monitor's device interface path.
        /// </summary>
        public static unsafe IReadOnlyList<PrettyDisplayDevice> GetMonitorDevice()
        {
            List<PrettyDisplayDevice> monitors = [];
            DISPLAY_DEVICEW adapter = new() { cb = (uint)sizeof(DISPLAY_DEVICEW) };

            for (uint adapterIndex = 0; PInvoke.EnumDisplayDevices(null, adapterIndex, &adapter, 0); adapterIndex++)
            {
                if ((adapter.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                {
                    string adapterName = adapter.DeviceName.ToString();
                    DEVMODEW mode = new() { dmSize = (ushort)sizeof(DEVMODEW) };
                    bool hasMode;
                    fixed (char* adapterNamePointer = adapterName)
                    {
                        hasMode = PInvoke.EnumDisplaySettings(adapterNamePointer, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, &mode);
                    }

                    DISPLAY_DEVICEW monitor = new() { cb = (uint)sizeof(DISPLAY_DEVICEW) };
                    for (uint monitorIndex = 0; EnumMonitor(adapterName, monitorIndex, &monitor); monitorIndex++)
                    {
                        if ((monitor.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_ACTIVE) != 0)
                        {
                            string monitorId = monitor.DeviceID.ToString();
                            DisplayMonitor? displayMonitor = TryGetDisplayMonitor(monitorId);
                            string deviceString = string.IsNullOrWhiteSpace(displayMonitor?.DisplayName)
                                ? monitor.DeviceString.ToString()
                                : displayMonitor.DisplayName;

                            monitors.Add(new PrettyDisplayDevice
                            {
                                Id = monitorId,
                                AdapterName = adapterName,
                                Name = monitor.DeviceName.ToString(),
                                Key = monitor.DeviceKey.ToString(),
                                DeviceString = deviceString,
                                ResolutionX = hasMode ? (int)mode.dmPelsWidth : 0,
                                ResolutionY = hasMode ? (int)mode.dmPelsHeight : 0,
                                Orientation = hasMode ? (uint)mode.Anonymous1.Anonymous2.dmDisplayOrientation : 0,
                                IsInternal = displayMonitor?.ConnectionKind == DisplayMonitorConnectionKind.Internal,
                            });
                        }

                        monitor = new() { cb = (uint)sizeof(DISPLAY_DEVICEW) };
                    }
                }

                adapter = new() { cb = (uint)sizeof(DISPLAY_DEVICEW) };
            }

            return monitors;
        }

        private static unsafe bool EnumMonitor(string adapterName, uint monitorIndex, DISPLAY_DEVICEW* monitor)
        {
            fixed (char* adapterNamePointer = adapterName)
            {
                return PInvoke.EnumDisplayDevices(adapterNamePointer, monitorIndex, monitor, EDD_GET_DEVICE_INTERFACE_NAME);
            }
        }

        /// <summary>
        /// The WinRT view of the monitor gives its friendly name and whether it is a built-in
        /// panel; null when the monitor cannot be opened.
        /// </summary>
        private static DisplayMonitor? TryGetDisplayMonitor(string monitorId)
        {
            if (string.IsNullOrWhiteSpace(monitorId))
            {
                return null;
            }

            try
            {
                return DisplayMonitor.FromInterfaceIdAsync(monitorId).AsTask().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
