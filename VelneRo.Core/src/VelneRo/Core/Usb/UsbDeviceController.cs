using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Sensors;

namespace VelneRo.Core.Usb;

/// <summary>
/// Keeps the list of plugged-in sensors and the HID connections opened to them. The list is
/// rebuilt by RefreshDevices, which the device watcher also triggers on plug and unplug.
/// </summary>
internal class UsbDeviceController
{
    /// <summary>
    /// USB ids of the sensor. These are placeholders; set them to the ids the sensor reports.
    /// </summary>
    public const uint VendorId = 0x1209;
    public const uint ProductId = 0x0001;

    private const string ContainerIdProperty = "System.Devices.ContainerId";
    private const string DeviceInstanceIdProperty = "System.Devices.DeviceInstanceId";
    private const string HidUsagePageProperty = "System.DeviceInterface.Hid.UsagePage";
    private const string HidVersionProperty = "System.DeviceInterface.Hid.VersionNumber";
    /// <summary>
    /// The HID sensor usage page. That collection belongs to the sensor driver and is reached
    /// through the Accelerometer API; the other HID collection takes the output reports.
    /// </summary>
    private const ushort SensorUsagePage = 0x0020;

    private static readonly Lazy<UsbDeviceController> Instance = new(() => new UsbDeviceController());

    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly object _gate = new();
    private readonly List<UsbHidDevice> _connectedDevices = [];
    private readonly Action<DeviceWatcher> _debouncedRefresh;
    private FendezaDeviceWatcher? _watcher;
    private IReadOnlyList<DeviceIdentifier> _devices = [];

    private UsbDeviceController()
    {
        Action<DeviceWatcher> refresh = sender => RefreshDevices();
        // A plug or unplug raises several watcher events in a row; one enumeration follows them.
        _debouncedRefresh = refresh.Debounce(300);
    }

    public event Action? OnUsbDeviceChanged;

    public event Action<DeviceIdentifier, UsbHidDevice>? OnUsbDeviceConnected;

    /// <summary>
    /// The sensors found by the last refresh.
    /// </summary>
    public IReadOnlyList<DeviceIdentifier> devices => _devices;

    /// <summary>
    /// A copy of the open connections, safe to enumerate while connections change.
    /// </summary>
    public IReadOnlyList<UsbHidDevice> connectedDevices
    {
        get
        {
            lock (_gate)
            {
                return [.. _connectedDevices];
            }
        }
    }

    public static UsbDeviceController GetInstance() => Instance.Value;

    /// <summary>
    /// Starts watching for plug and unplug; later calls do nothing.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_watcher != null)
            {
                return;
            }

            _watcher = new FendezaDeviceWatcher(
                VendorId,
                ProductId,
                (sender, _) => _debouncedRefresh(sender),
                (sender, _) => _debouncedRefresh(sender));
            _watcher.StartWatcher();
        }
    }

    public IReadOnlyList<DeviceIdentifier> GetDeviceSnapshot() => [.. _devices];

    /// <summary>
    /// Enumerates the sensors again. Connections to sensors that are gone are closed, and
    /// OnUsbDeviceChanged is raised after every refresh.
    /// </summary>
    public async Task RefreshDevices()
    {
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            IReadOnlyList<DeviceIdentifier> found = await EnumerateDevicesAsync().ConfigureAwait(false);
            _devices = found;

            foreach (UsbHidDevice connectedDevice in connectedDevices)
            {
                if (!found.Any(device => string.Equals(device.hidDeviceId, connectedDevice.identifier.hidDeviceId, StringComparison.OrdinalIgnoreCase)))
                {
                    connectedDevice.IsDevicePresent = false;
                    RemoveConnectedDevice(connectedDevice);
                }
            }
        }
        finally
        {
            _refreshGate.Release();
        }

        OnUsbDeviceChanged?.Invoke();
    }

    /// <summary>
    /// Returns the open connection to the sensor, opening one when there is none; null when it
    /// cannot be opened. Connections are opened one at a time, so callers racing for the same sensor
    /// share one connection.
    /// </summary>
    public async Task<UsbHidDevice> ConnectToDevice(DeviceIdentifier identifier)
    {
        UsbHidDevice? device;
        bool isNew;
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                device = _connectedDevices.FirstOrDefault(connected =>
                    string.Equals(connected.identifier.hidDeviceId, identifier.hidDeviceId, StringComparison.OrdinalIgnoreCase));
            }

            isNew = device == null;
            device ??= new UsbHidDevice(identifier);

            try
            {
                await device.ConnectIfNeeded().ConfigureAwait(false);
            }
            catch (Exception)
            {
                device.Dispose();
                isNew = false;
            }

            if (!device.IsConnected)
            {
                RemoveConnectedDevice(device);
                return null!;
            }

            if (isNew)
            {
                lock (_gate)
                {
                    _connectedDevices.Add(device);
                }
            }
        }
        finally
        {
            _connectGate.Release();
        }

        if (isNew)
        {
            OnUsbDeviceConnected?.Invoke(identifier, device);
        }

        return device;
    }

    public void RemoveConnectedDevice(UsbHidDevice device)
    {
        lock (_gate)
        {
            _connectedDevices.Remove(device);
        }

        device.Dispose();
    }

    /// <summary>
    /// Each sensor's HID interface is matched to its accelerometer and its USB device node by
    /// container id. The USB device node's instance id ends with the serial number.
    /// </summary>
    private static async Task<IReadOnlyList<DeviceIdentifier>> EnumerateDevicesAsync()
    {
        string hidSelector =
            "System.Devices.InterfaceClassGuid:=\"{4D1E55B2-F16F-11CF-88CB-001111000030}\"" +
            " AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True" +
            $" AND System.DeviceInterface.Hid.VendorId:={VendorId}" +
            $" AND System.DeviceInterface.Hid.ProductId:={ProductId}";
        DeviceInformationCollection hidInterfaces = await DeviceInformation.FindAllAsync(
            hidSelector,
            [ContainerIdProperty, HidUsagePageProperty, HidVersionProperty]);
        DeviceInformationCollection accelerometers = await DeviceInformation.FindAllAsync(
            Accelerometer.GetDeviceSelector(AccelerometerReadingType.Standard),
            [ContainerIdProperty]);

        List<DeviceIdentifier> found = [];
        foreach (DeviceInformation hidInterface in hidInterfaces)
        {
            if (!TryGetContainerId(hidInterface, out Guid containerId)
                || (hidInterface.Properties.TryGetValue(HidUsagePageProperty, out object? usagePage) && usagePage is ushort page && page == SensorUsagePage)
                || found.Any(device => device.containerId == containerId))
            {
                continue;
            }

            DeviceInformation? accelerometer = accelerometers.FirstOrDefault(candidate =>
                TryGetContainerId(candidate, out Guid candidateContainerId) && candidateContainerId == containerId);
            string? serialNumber = await GetSerialNumberAsync(containerId);
            if (accelerometer == null || string.IsNullOrWhiteSpace(serialNumber))
            {
                continue;
            }

            found.Add(new DeviceIdentifier
            {
                containerId = containerId,
                hidDeviceId = hidInterface.Id,
                accelDeviceId = accelerometer.Id,
                serialNumber = serialNumber,
                deviceVersion = hidInterface.Properties.TryGetValue(HidVersionProperty, out object? version) && version is ushort number ? number : (ushort)0,
            });
        }

        return found;
    }

    private static async Task<string?> GetSerialNumberAsync(Guid containerId)
    {
        string usbPrefix = $"USB\\VID_{VendorId:X4}&PID_{ProductId:X4}\\";
        DeviceInformationCollection deviceNodes = await DeviceInformation.FindAllAsync(
            $"System.Devices.ContainerId:=\"{{{containerId}}}\"",
            [DeviceInstanceIdProperty],
            DeviceInformationKind.Device);

        foreach (DeviceInformation deviceNode in deviceNodes)
        {
            if (deviceNode.Properties.TryGetValue(DeviceInstanceIdProperty, out object? value)
                && value is string instanceId
                && instanceId.StartsWith(usbPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return instanceId[usbPrefix.Length..];
            }
        }

        return null;
    }

    private static bool TryGetContainerId(DeviceInformation deviceInformation, out Guid containerId)
    {
        if (deviceInformation.Properties.TryGetValue(ContainerIdProperty, out object? value) && value is Guid id)
        {
            containerId = id;
            return true;
        }

        containerId = Guid.Empty;
        return false;
    }
}
