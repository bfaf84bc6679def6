using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;
using Windows.Foundation;

namespace VelneRo.Core.Usb;

/// <summary>
/// Helper class for enumerating and watching Fendeza HaptiSync Devices.
/// </summary>
internal class FendezaDeviceWatcher
{
    /// <summary>
    /// Selector and watcher are fixed from the vendor and product ids at construction; the handlers
    /// are attached before the watcher is started.
    /// </summary>
    public uint VendorId { get; }
    public uint ProductId { get; }
    public string Selector { get; }

    private readonly DeviceWatcher watcher;
    protected DeviceInformationCollection devices;
    protected List<DeviceInformation> informations = new();

    public FendezaDeviceWatcher(
        uint vendorId,
        uint productId,
        TypedEventHandler<DeviceWatcher, DeviceInformation> onAdded,
        TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> onRemoved)
    {
        VendorId = vendorId;
        ProductId = productId;
        Selector = UsbDevice.GetDeviceSelector(VendorId, ProductId);
        watcher = DeviceInformation.CreateWatcher(Selector);
        watcher.Added += onAdded;
        watcher.Removed += onRemoved;
        // Added and Removed keep coming after the first enumeration only while Updated is subscribed.
        watcher.Updated += (_, _) => { };
    }

    /// <summary>
    /// Stops the watcher when the object is finalized, in case StopWatcher was never called. A
    /// watcher that was never started or is already stopped is left alone, since Stop would throw.
    /// </summary>
    ~FendezaDeviceWatcher()
    {
        if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
        {
            watcher.Stop();
        }
    }

    public void StartWatcher()
    {
        watcher.Start();
    }

    public void StopWatcher()
    {
        watcher.Stop();
    }

    /// <summary>
    /// Retrieves all currently connected Fendeza HaptiSync devices.
    /// </summary>
    /// <returns>A dictionary mapping serial numbers to device information objects.</returns>
    public async Task<ReadOnlyDictionary<string, DeviceInformation>> GetDevicesOnce()
    {
        var devices = await DeviceInformation.FindAllAsync(Selector);
        var dict = new Dictionary<string, DeviceInformation>();

        foreach (var deviceInfo in devices) {
            var serialNumber = await FendezaDeviceCommunicator.GetSerialNumberAsync(deviceInfo);
            dict[serialNumber] = deviceInfo;
        }

        return new ReadOnlyDictionary<string, DeviceInformation>(dict);
    }
}
