/*
 * Identity record for one enumerated device, tying its container ID, HID and accelerometer
 * interface IDs, serial and version together. Equality and hashing use only the serial, compared
 * case-sensitively, so Contains checks over identifier lists match by serial alone.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace VelneRo.Core.Usb;

internal struct DeviceIdentifier
{
    public Guid containerId { get; internal set; }
    public string hidDeviceId { get; internal set; }
    public string accelDeviceId { get; internal set; }
    public string serialNumber { get; internal set; }
    public ushort deviceVersion { get; internal set; }

    public override string ToString()
    {
        return $"serial:{serialNumber}," +
               $"version:{deviceVersion}," +
               $"container:{containerId}," +
               $"hid:{hidDeviceId}," +
               $"accel:{accelDeviceId}";
    }

    public override bool Equals([NotNullWhen(true)] object obj)
    {
        if (obj == null || GetType() != obj.GetType()) {
            return false;
        }
        var other = (DeviceIdentifier) obj;
        // Two identifiers match only when both carry the same serial; one without a serial matches none.
        return serialNumber != null && serialNumber.Equals(other.serialNumber);
    }

    public override int GetHashCode()
    {
        // A null serial hashes to 0, which stays consistent with Equals because such an identifier
        // equals nothing.
        return serialNumber?.GetHashCode() ?? 0;
    }
}
