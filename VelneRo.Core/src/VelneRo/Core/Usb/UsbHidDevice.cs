/*
 * Wraps one HID device and an optional accelerometer, both found through a DeviceIdentifier.
 * ConnectIfNeeded opens whichever is not yet open and marks the object connected. Dispose releases
 * both and resets the state, so a later ConnectIfNeeded can reopen them. Accelerometer readings
 * are passed on through OnAccelEvent. LED color and DFU commands are sent as output reports with
 * id 16 and are skipped while no HID device is open.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;


using Windows.Devices.Sensors;

namespace VelneRo.Core.Usb;

internal class UsbHidDevice
{
    public delegate void OnAccelEventHandler(UsbHidDevice usbDevice, double x, double y, double z);
    public DeviceIdentifier identifier;

    private HidDevice? _hidDevice;
    private Accelerometer? _accelerometer;

    public bool IsDevicePresent { get; internal set; } = true;

    private bool isConnected = false;

    public string SerialNumber => identifier.serialNumber;

    internal bool IsConnected => isConnected;

    internal bool HasAccelSubscribers => OnAccelEvent != null;

    public event OnAccelEventHandler OnAccelEvent;


    internal UsbHidDevice(DeviceIdentifier identifier)
    {
        this.identifier = identifier;
    }

    internal async Task ConnectIfNeeded()
    {
        if (_hidDevice == null)
        {
            // Opened read-write so output reports can be sent; a null result leaves the object
            // disconnected and drops any accelerometer reference.
            _hidDevice = await HidDevice.FromIdAsync(identifier.hidDeviceId, FileAccessMode.ReadWrite);
            if (_hidDevice == null)
            {
                _accelerometer = null;
                isConnected = false;
                return;
            }
        }

        // A missing accelerometer does not stop the object from counting as connected; opening it
        // is retried on each later call while it is still null.
        if (_accelerometer == null)
        {
            var possibleAccelerometer = await Accelerometer.FromIdAsync(identifier.accelDeviceId);
            if (possibleAccelerometer != null)
            {
                possibleAccelerometer.ReportInterval = 1000; // 1 second

                possibleAccelerometer.ReadingChanged += ReadingChanged;

                _accelerometer = possibleAccelerometer;
            }
        }

        isConnected = true;
    }

    internal void Dispose()
    {
        // The fields are cleared before the old objects are released, so the object already reads
        // as disconnected and the LED and DFU methods skip sending.
        var oldAccelerometer = _accelerometer;
        var oldHidDevice = _hidDevice;

        _accelerometer = null;
        _hidDevice = null;
        isConnected = false;

        if (oldAccelerometer != null)
        {
            oldAccelerometer.ReadingChanged -= ReadingChanged;
        }

        oldHidDevice?.Dispose();
    }

    private void ReadingChanged(object sender, AccelerometerReadingChangedEventArgs e)
    {
        OnAccelEvent?.Invoke(this, e.Reading.AccelerationX, e.Reading.AccelerationY, e.Reading.AccelerationZ);
    }

    public async Task SetLedColorAsync(byte red, byte green, byte blue, byte dimming)
    {
        if (_hidDevice != null)
        {
            var report = _hidDevice.CreateOutputReport(16);

            // So weird... anyways, the first number is redundant, should ALWAYS be the report id.
            var arr = new byte[]
            {
                16,
                1,
                red,
                green,
                blue,
                dimming,
            };

            // Pads with zeros, or truncates, to the length the device gives for report 16; the
            // bytes after dimming end up zero.
            Array.Resize(ref arr, (int)report.Data.Length);

            report.Data = arr.AsBuffer();

            await _hidDevice.SendOutputReportAsync(report);
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper, so the caller cannot await completion.
    /// </summary>
    public async void SetLedColor(byte red, byte green, byte blue, byte dimming)
    {
        await this.SetLedColorAsync(red, green, blue, dimming);
    }

    public async void EnterDfu()
    {
        if (_hidDevice != null)
        {
            var reportDfu = _hidDevice.CreateOutputReport(16);
            // Report id 16 followed by command byte 16 and a 0, padded the same way as the LED
            // report.
            var arrDfu = new byte[]
            {
                16,
                16,
                0,
            };
            Array.Resize(ref arrDfu, (int)reportDfu.Data.Length);
            reportDfu.Data = arrDfu.AsBuffer();

            await _hidDevice.SendOutputReportAsync(reportDfu);
        }
    }
}
