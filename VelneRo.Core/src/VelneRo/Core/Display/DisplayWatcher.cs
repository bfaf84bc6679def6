using Windows.Devices.Display;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace VelneRo.Core.Display
{
    /// <summary>
    /// Watches monitors being plugged in and removed. The handlers are attached before the watcher
    /// is started.
    /// </summary>
    internal class DisplayWatcher
    {
        private readonly DeviceWatcher watcher;

        public DisplayWatcher(
            TypedEventHandler<DeviceWatcher, DeviceInformation> onAdded,
            TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> onRemoved)
        {
            watcher = DeviceInformation.CreateWatcher(DisplayMonitor.GetDeviceSelector());
            watcher.Added += onAdded;
            watcher.Removed += onRemoved;
            // Added and Removed keep coming after the first enumeration only while Updated is subscribed.
            watcher.Updated += (_, _) => { };
        }

        public void StartWatcher()
        {
            watcher.Start();
        }
    }
}
