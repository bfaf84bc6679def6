using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelneRo.Core;
using VelneRo.Core.DataBases;
using VelneRo.Core.Usb;

namespace VelneRo.Services;

/// <summary>
/// The views' way into the core. Every instance shares the one core, which is created with the
/// first service so the sensors are watched and displays rotated from the app's start.
/// </summary>
public sealed class CoreDeviceService
{
    private readonly FendezaCore _core = FendezaCore.CreateInstance();

    public event EventHandler? DeviceRecordsChanged
    {
        add => _core.DeviceRecordsChanged += value;
        remove => _core.DeviceRecordsChanged -= value;
    }

    public async Task<FendezaDevice[]> GetFendezaDeviceRecordsAsync()
        => (await _core.GetFendezaDeviceRecordsAsync()).ToArray();

    public Task<bool> SaveFendezaDeviceRecordAsync(FendezaDevice device)
        => _core.SaveFendezaDeviceRecordAsync(device);

    public Task<bool> DeleteFendezaDeviceRecordByIdAsync(string id)
        => _core.DeleteFendezaDeviceRecordByIdAsync(id);

    public Task<AccelerometerSample?> GetAccelerometerSampleAsync(string serialNumber, TimeSpan timeout)
        => FendezaCore.GetFendezaAccelerometerSampleAsync(serialNumber, timeout);

    public Task<bool> UpdateRotationMatrixAsync(string serialNumber, RotationMatrix3x3 rotationMatrix)
        => _core.UpdateFendezaRotationMatrixAsync(serialNumber, rotationMatrix);

    public Task<IReadOnlyList<string>> GetFendezaSerialNumbersAsync()
        => FendezaCore.GetFendezaSerialNumbersAsync();
}
