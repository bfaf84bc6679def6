/*
 * Static entry point that callers use to reach devices by serial number. Serial lookups refresh
 * the shared UsbDeviceController and normalize the serials of its identifiers. Sensor calls go
 * through one static SensorMonitoringManager: they set its rotation matrix where one is given and
 * start it before waiting for or reading values. LED changes parse the color, shape a dimming
 * byte, and send both over a connected UsbHidDevice, reconnecting once after a COMException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using VelneRo.Core.Diagnostics;

namespace VelneRo.Core.Usb;

public static partial class FendezaDeviceCommunicator
{
    /// <summary>
    /// Shared by every sensor method here; the wait and orientation methods call Start on it before
    /// each use.
    /// </summary>
    private static readonly SensorMonitoringManager SensorManager = new();

    public static async Task<string> GetSerialNumberAsync(DeviceInformation deviceInfo)
    {
        // A device without a Guid container ID gives an empty string, the same result as a
        // container that no identifier matches.
        if (!deviceInfo.Properties.TryGetValue("System.Devices.ContainerId", out var containerId) ||
            containerId is not Guid containerGuid) {
            return string.Empty;
        }
        return await GetSerialNumberAsync(containerGuid);
    }

    public static async Task<string> GetSerialNumberAsync(Guid containerId)
    {
        var deviceController = UsbDeviceController.GetInstance();
        // Refreshing first lets a just-attached device's identifier be found; no match or a blank
        // serial ends as an empty string.
        await deviceController.RefreshDevices();
        var serialNumber = FindSerialNumber(deviceController.devices, containerId);
        return NormalizeSerialNumber(serialNumber) ?? string.Empty;
    }

    public static async Task<IReadOnlyList<string>> GetSerialNumbersAsync(uint vendorId, uint productId)
    {
        var deviceController = UsbDeviceController.GetInstance();
        await deviceController.RefreshDevices();

        // Case-insensitive set, so serials that differ only by case, NUL padding or outer
        // whitespace appear once; the list's order is whatever the set enumerates.
        var serialNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var identifier in deviceController.devices) {
            var normalized = NormalizeSerialNumber(identifier.serialNumber);
            if (!string.IsNullOrWhiteSpace(normalized)) {
                serialNumbers.Add(normalized);
            }
        }

        return serialNumbers.ToList();
    }

    public static void SetSensorRotationMatrix(string serialNumber, RotationMatrix3x3 rotationMatrix)
    {
        SensorManager.SetRotationMatrix(serialNumber, rotationMatrix);
    }

    public static async Task<double?> GetSensorRotationDegreesAsync(
        string serialNumber,
        RotationMatrix3x3 rotationMatrix,
        TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(serialNumber)) {
            return null;
        }

        // The matrix is set before Start and the wait; a blank serial returns null before the
        // manager is touched.
        SensorManager.SetRotationMatrix(serialNumber, rotationMatrix);
        SensorManager.Start();
        return await SensorManager.WaitForRotationDegreesAsync(serialNumber, timeout);
    }

    public static bool TryGetLatestSensorRotationDegrees(string serialNumber, out double rotationDegrees)
    {
        return SensorManager.TryGetLatestRotationDegrees(serialNumber, out rotationDegrees);
    }

    public static bool TryGetLatestOrientationAngles(
        string serialNumber,
        RotationMatrix3x3 rotationMatrix,
        out OrientationAngles angles)
    {
        if (string.IsNullOrWhiteSpace(serialNumber)) {
            angles = default;
            return false;
        }

        SensorManager.SetRotationMatrix(serialNumber, rotationMatrix);
        SensorManager.Start();
        return SensorManager.TryGetLatestOrientationAngles(serialNumber, out angles);
    }

    public static async Task<AccelerometerSample?> GetAccelerometerSampleAsync(string serialNumber, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(serialNumber)) {
            return null;
        }

        SensorManager.Start();
        // ConfigureAwait(false) lets the continuation resume without the caller's synchronization
        // context.
        return await SensorManager.WaitForAccelerometerSampleAsync(serialNumber, timeout).ConfigureAwait(false);
    }

    public static bool TryGetLatestAccelerometerSample(string serialNumber, out AccelerometerSample sample)
    {
        return SensorManager.TryGetLatestAccelerometerSample(serialNumber, out sample);
    }

    public static async Task<bool> ApplySensorLedSettingsAsync(string serialNumber, LedSettings settings)
    {
        if (string.IsNullOrWhiteSpace(serialNumber)) {
            return false;
        }

        // An unparsable color fails the call with false before any device is contacted.
        if (!TryParseHexColor(NormalizeLedHex(settings.LedColorHex), out var red, out var green, out var blue)) {
            return false;
        }

        var dimming = ComputeDimmingByte(settings.IsLedEnabled, settings.LedDimmingPercent);
        var deviceController = UsbDeviceController.GetInstance();

        try {
            var connectedDevice = await EnsureConnectedDeviceAsync(deviceController, serialNumber);
            if (connectedDevice == null) {
                return false;
            }

            // A COMException drops the cached device, refreshes the list and retries the write
            // once; a second failure falls to the outer catch.
            try {
                await connectedDevice.SetLedColorAsync(red, green, blue, dimming);
            }
            catch (COMException) {
                deviceController.RemoveConnectedDevice(connectedDevice);
                connectedDevice = await EnsureConnectedDeviceAsync(deviceController, serialNumber, forceRefresh: true);
                if (connectedDevice == null) {
                    return false;
                }
                await connectedDevice.SetLedColorAsync(red, green, blue, dimming);
            }

            return true;
        }
        catch (Exception ex) {
            // Any other failure, including one during the retry, is logged without writing to the
            // event log and reported as false.
            AppDiagnostics.LogError(
                $"{nameof(FendezaDeviceCommunicator)}.{nameof(ApplySensorLedSettingsAsync)}",
                $"Failed to apply LED settings. serial={serialNumber}",
                ex,
                writeToEventLog: false);
            return false;
        }
    }

    /// <summary>
    /// Finds device serial number by hardware-derived container ID.
    /// </summary>
    internal static string FindSerialNumber(IReadOnlyList<DeviceIdentifier> devices, Guid containerId)
    {
        // The first identifier with the matching container wins, and a blank serial on it comes
        // back as null.
        foreach (var identifier in devices) {
            if (identifier.containerId == containerId) {
                return NormalizeSerialNumber(identifier.serialNumber);
            }
        }
        return null;
    }

    private static string NormalizeSerialNumber(string serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber)) {
            return null;
        }

        // NULs are removed before trimming, so "ABC\0\0 " becomes "ABC"; a value made only of NULs
        // and spaces gives null.
        var normalized = serialNumber
            .Replace("\0", string.Empty)
            .Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static byte ComputeDimmingByte(bool isLedEnabled, int ledDimmingPercent)
    {
        // Off or 0% yields 0x00 and 100% yields 0xFF; percents are clamped first, so 150 acts like
        // 100 and -5 like 0.
        if (!isLedEnabled) {
            return 0x00;
        }

        var normalizedPercent = Math.Clamp(ledDimmingPercent, 0, 100);
        if (normalizedPercent == 0) {
            return 0x00;
        }
        if (normalizedPercent == 100) {
            return 0xFF;
        }

        // Keep low percentages usable on devices that flicker at very small non-zero duty.
        // 0% is mapped to OFF, and 1% becomes a dim but visible level.
        var gammaInput = normalizedPercent / 100d;

        // Two power curves meet at 10% = 0.06: 10% gives 0.06*255 = 15.3, byte 15; 50% gives 0.06
        // + 0.94*(0.4/0.9)^3.6 ≈ 0.111, byte 28.
        var brightnessShaped = gammaInput <= 0.10d
            ? 0.06d * Math.Pow(gammaInput / 0.10d, 2.8d)
            : 0.06d + (0.94d * Math.Pow((gammaInput - 0.10d) / 0.90d, 3.6d));

        // The lower bound of 1 keeps 1% lit: 0.06*0.1^2.8*255 ≈ 0.02 would otherwise round to 0.
        return (byte)Math.Clamp((int)Math.Round(brightnessShaped * 255d), 1, 255);
    }

    private static async Task<UsbHidDevice> EnsureConnectedDeviceAsync(
        UsbDeviceController deviceController,
        string serialNumber,
        bool forceRefresh = false)
    {
        if (forceRefresh) {
            await deviceController.RefreshDevices();
        }

        // The cached device is matched by serial case-insensitively, unlike
        // DeviceIdentifier.Equals.
        var connectedDevice = deviceController.connectedDevices
            .FirstOrDefault(device => string.Equals(device.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));

        // A cached device whose identifier has left the enumerated list is dropped so a vanished
        // device is not reused.
        if (connectedDevice != null &&
            !deviceController.devices.Contains(connectedDevice.identifier)) {
            deviceController.RemoveConnectedDevice(connectedDevice);
            connectedDevice = null;
        }

        if (connectedDevice != null) {
            await connectedDevice.ConnectIfNeeded();
            if (connectedDevice.IsConnected) {
                return connectedDevice;
            }

            // A cached device that fails to reconnect is dropped before a fresh connection is
            // tried.
            deviceController.RemoveConnectedDevice(connectedDevice);
        }

        await deviceController.RefreshDevices();

        // Casting to nullable makes FirstOrDefault return null on no match rather than a default
        // struct with a null serial.
        var device = deviceController.devices.Where(device =>
            string.Equals(device.serialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)).Cast<DeviceIdentifier?>()
            .FirstOrDefault();
        if (device == null) {
            return null;
        }

        return await deviceController.ConnectToDevice(device.Value);
    }

}
