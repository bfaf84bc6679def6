/*
 * Tracks USB HID accelerometer devices by serial number and keeps, for each one, its latest raw
 * sample and, once a rotation matrix has been set for that serial, a derived rotation angle. Start
 * hooks the controller's change and connect events. Change events reconcile the attached set
 * against the controller's device list, and connect events attach a single device. The per-device
 * handler writes the caches and completes any pending waiters created by the WaitFor methods.
 * Every dictionary is guarded by _gate, and the orientation math rotates the raw vector by the
 * matrix before deriving rotation and tilt angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelneRo.Core.Diagnostics;

namespace VelneRo.Core.Usb {
    internal sealed class SensorMonitoringManager {
        private readonly UsbDeviceController _controller;
        /// <summary>
        /// Written only by SetRotationMatrix and kept across Detach, so a reattached device keeps
        /// its matrix. Without an entry, samples are still cached but no rotation angle is ever
        /// produced.
        /// </summary>
        private readonly Dictionary<string, RotationMatrix3x3> _rotationMatrices = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _latestRotationDeg = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AccelerometerSample> _latestAccelerometerSamples = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, UsbHidDevice> _attachedDevices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the exact delegate subscribed for each serial, because Attach builds a new closure
        /// each time and Detach needs that same instance to unsubscribe.
        /// </summary>
        private readonly Dictionary<string, UsbHidDevice.OnAccelEventHandler> _handlers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared completion source per serial, so concurrent waiters for the same serial are
        /// all released by the next rotation value. The handler removes the entry once it completes
        /// it.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<double>> _awaiters = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaskCompletionSource<AccelerometerSample>> _sampleAwaiters = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every dictionary above. Monitor locks are reentrant, which lets
        /// AttachIfNeededAsync call Detach and Attach while already holding it.
        /// </summary>
        private readonly object _gate = new();
        private bool _isStarted;

        public SensorMonitoringManager() {
            _controller = UsbDeviceController.GetInstance();
        }

        public void Start() {
            // Repeated calls are no-ops, so the controller events are subscribed at most once per
            // instance.
            if (_isStarted) {
                return;
            }

            _isStarted = true;
            // Handlers are hooked before the controller starts and refreshes, so notifications
            // raised by the initial refresh reach this manager.
            _controller.OnUsbDeviceChanged += OnUsbDeviceChanged;
            _controller.OnUsbDeviceConnected += OnUsbDeviceConnected;
            _controller.Start();
            _controller.RefreshDevices();
        }

        public void SetRotationMatrix(string serialNumber, RotationMatrix3x3 rotationMatrix) {
            if (string.IsNullOrWhiteSpace(serialNumber)) {
                return;
            }

            lock (_gate) {
                // The handler looks the matrix up on every sample, so a new matrix applies from
                // the next sample on. Cached angles are not recomputed.
                _rotationMatrices[serialNumber] = rotationMatrix;
            }
        }

        public bool TryGetLatestRotationDegrees(string serialNumber, out double rotationDegrees) {
            lock (_gate) {
                return _latestRotationDeg.TryGetValue(serialNumber, out rotationDegrees);
            }
        }

        public bool TryGetLatestAccelerometerSample(string serialNumber, out AccelerometerSample sample) {
            lock (_gate) {
                return _latestAccelerometerSamples.TryGetValue(serialNumber, out sample);
            }
        }

        public bool TryGetLatestOrientationAngles(string serialNumber, out OrientationAngles angles) {
            lock (_gate) {
                // Angles come from the stored matrix and the latest cached sample at call time, so
                // a matrix set after the sample arrived still applies here.
                if (!_rotationMatrices.TryGetValue(serialNumber, out var matrix)
                    || !_latestAccelerometerSamples.TryGetValue(serialNumber, out var sample)) {
                    angles = default;
                    return false;
                }

                var result = ComputeOrientationAngles(matrix, sample.X, sample.Y, sample.Z);
                if (result == null) {
                    angles = default;
                    return false;
                }

                angles = result.Value;
                return true;
            }
        }

        public async Task<double?> WaitForRotationDegreesAsync(string serialNumber, TimeSpan timeout) {
            if (string.IsNullOrWhiteSpace(serialNumber)) {
                return null;
            }

            Task<double> waitTask;
            lock (_gate) {
                // A cached value is returned at once, even if it is old. Only a serial with no
                // value yet actually waits.
                if (_latestRotationDeg.TryGetValue(serialNumber, out var existing)) {
                    return existing;
                }

                if (!_awaiters.TryGetValue(serialNumber, out var tcs)) {
                    // RunContinuationsAsynchronously keeps awaiting code from running inline
                    // inside TrySetResult while the handler still holds _gate.
                    tcs = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _awaiters[serialNumber] = tcs;
                }

                waitTask = tcs.Task;
            }

            var delay = Task.Delay(timeout);
            var done = await Task.WhenAny(waitTask, delay).ConfigureAwait(false);
            // On timeout null is returned, but the completion source stays registered, so a later
            // caller shares it and the next value completes it.
            if (done != waitTask) {
                return null;
            }

            return await waitTask.ConfigureAwait(false);
        }

        public async Task<AccelerometerSample?> WaitForAccelerometerSampleAsync(string serialNumber, TimeSpan timeout) {
            if (string.IsNullOrWhiteSpace(serialNumber)) {
                return null;
            }

            Task<AccelerometerSample> waitTask;
            lock (_gate) {
                if (_latestAccelerometerSamples.TryGetValue(serialNumber, out var existing)) {
                    return existing;
                }

                if (!_sampleAwaiters.TryGetValue(serialNumber, out var tcs)) {
                    tcs = new TaskCompletionSource<AccelerometerSample>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _sampleAwaiters[serialNumber] = tcs;
                }

                waitTask = tcs.Task;
            }

            var delay = Task.Delay(timeout);
            var done = await Task.WhenAny(waitTask, delay).ConfigureAwait(false);
            if (done != waitTask) {
                return null;
            }

            // Detach cancels pending sample waiters, and awaiting a canceled task throws, which is
            // turned into null here.
            try {
                return await waitTask.ConfigureAwait(false);
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// async void is used because this is an event handler. The controller does not observe
        /// exceptions thrown here, so they are logged instead of escaping.
        /// </summary>
        private async void OnUsbDeviceChanged() {
            try {
                await SyncAttachedDevicesAsync();
            }
            catch (Exception ex) {
                AppDiagnostics.LogError(nameof(SensorMonitoringManager) + "." + nameof(OnUsbDeviceChanged), "Failed to sync the attached sensors.", ex);
            }
        }

        private async void OnUsbDeviceConnected(DeviceIdentifier identifier, UsbHidDevice device) {
            try {
                // Exceptions are caught here because async void handlers would otherwise raise
                // them on the synchronization context with nobody observing them.
                await AttachIfNeededAsync(identifier, device, "connect notification");
            }
            catch (Exception ex) {
                AppDiagnostics.LogError(nameof(SensorMonitoringManager) + "." + nameof(OnUsbDeviceConnected), "Failed to attach a connected sensor. " + identifier, ex);
            }
        }

        private async Task SyncAttachedDevicesAsync() {
            // Snapshots the controller's list so the later awaits work on a fixed set.
            var currentDevices = _controller.devices.ToList();
            var currentSerials = new HashSet<string>(
                currentDevices.Select(d => d.serialNumber).Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);

            List<string> staleSerials;
            lock (_gate) {
                // Serials attached here but absent from the controller's list are detached first.
                // Devices without a serial never enter currentSerials and are skipped below.
                staleSerials = _attachedDevices.Keys.Where(serial => !currentSerials.Contains(serial)).ToList();
            }

            foreach (var serial in staleSerials) {
                Detach(serial);
            }

            foreach (var device in currentDevices) {
                if (string.IsNullOrWhiteSpace(device.serialNumber)) {
                    continue;
                }

                UsbHidDevice? attached = null;
                lock (_gate) {
                    _attachedDevices.TryGetValue(device.serialNumber, out attached);
                }

                if (attached != null) {
                    // An attached device is kept only if, after a reconnect attempt, it is
                    // connected and still has accelerometer subscribers. Otherwise it is detached
                    // and reconnected through the controller.
                    await attached.ConnectIfNeeded();
                    if (!ShouldReattachAttachedDevice(attached.IsConnected, attached.HasAccelSubscribers)) {
                        continue;
                    }

                    Detach(device.serialNumber);
                }

                var connectedDevice = await _controller.ConnectToDevice(device);
                if (connectedDevice != null) {
                    await AttachIfNeededAsync(device, connectedDevice, "device sync");
                }
            }
        }

        internal static bool ShouldReattachAttachedDevice(bool isConnected, bool hasAccelSubscribers) {
            // Only (connected, subscribed) keeps the device. For example (true, false) returns
            // true, because the handler is no longer hooked, so the device is reattached.
            return !isConnected || !hasAccelSubscribers;
        }

        internal static bool ShouldAttachConnectedDevice(bool hasAttachedDevice, bool isSameDevice, bool hasAccelSubscribers) {
            // Returns false only when this exact instance is already attached and still has
            // subscribers. For example (true, true, false) returns true, so the same instance is
            // rebound.
            return !hasAttachedDevice || !isSameDevice || !hasAccelSubscribers;
        }

        private void Attach(string serialNumber, UsbHidDevice device) {
            // Captures serialNumber, so every sample is filed under the serial it was attached
            // with, whatever device instance raises it.
            void Handler(UsbHidDevice usbDevice, double x, double y, double z) {
                // Timestamped in UTC on receipt, not by the device.
                var sample = new AccelerometerSample(x, y, z, DateTimeOffset.UtcNow);
                // Computed outside _gate, because the overload takes _gate itself only for the
                // matrix lookup.
                var rotationDegrees = ComputeRotationDegrees(serialNumber, x, y, z);
                // With no matrix or a near-zero vector, only the sample cache and sample waiters
                // are updated, and rotation waiters keep waiting.
                if (rotationDegrees == null) {
                    lock (_gate) {
                        _latestAccelerometerSamples[serialNumber] = sample;
                        if (_sampleAwaiters.TryGetValue(serialNumber, out var sampleTcs)) {
                            _sampleAwaiters.Remove(serialNumber);
                            sampleTcs.TrySetResult(sample);
                        }
                    }
                    return;
                }

                lock (_gate) {
                    _latestAccelerometerSamples[serialNumber] = sample;
                    _latestRotationDeg[serialNumber] = rotationDegrees.Value;
                    if (_awaiters.TryGetValue(serialNumber, out var tcs)) {
                        _awaiters.Remove(serialNumber);
                        tcs.TrySetResult(rotationDegrees.Value);
                    }

                    if (_sampleAwaiters.TryGetValue(serialNumber, out var sampleTcs)) {
                        _sampleAwaiters.Remove(serialNumber);
                        sampleTcs.TrySetResult(sample);
                    }
                }
            }

            lock (_gate) {
                _attachedDevices[serialNumber] = device;
                _handlers[serialNumber] = Handler;
            }

            // When called from AttachIfNeededAsync this runs while the caller still holds _gate.
            device.OnAccelEvent += Handler;
        }

        private void Detach(string serialNumber) {
            UsbHidDevice? device = null;
            UsbHidDevice.OnAccelEventHandler? handler = null;
            lock (_gate) {
                if (_attachedDevices.TryGetValue(serialNumber, out var existing)) {
                    device = existing;
                    _attachedDevices.Remove(serialNumber);
                }

                if (_handlers.TryGetValue(serialNumber, out var existingHandler)) {
                    handler = existingHandler;
                    _handlers.Remove(serialNumber);
                }

                // Cached values are dropped so readers do not see data from a device that is gone.
                // The rotation matrix stays.
                _latestRotationDeg.Remove(serialNumber);
                _latestAccelerometerSamples.Remove(serialNumber);
                if (_sampleAwaiters.TryGetValue(serialNumber, out var sampleTcs)) {
                    _sampleAwaiters.Remove(serialNumber);
                    sampleTcs.TrySetCanceled();
                }
            }

            // Unsubscription happens outside this method's lock. It runs no device event code, so
            // AttachIfNeededAsync may still hold _gate around it.
            if (device != null && handler != null) {
                device.OnAccelEvent -= handler;
            }
        }

        private async Task AttachIfNeededAsync(DeviceIdentifier identifier, UsbHidDevice device, string reason) {
            if (string.IsNullOrWhiteSpace(identifier.serialNumber)) {
                return;
            }

            // A device that still cannot connect is not attached, and no cache entry is created
            // for it.
            if (!device.IsConnected) {
                await device.ConnectIfNeeded();
                if (!device.IsConnected) {
                    return;
                }
            }

            // The check, Detach and Attach run under one hold of _gate, so a connect notification
            // and a device sync attaching the same serial at once cannot both subscribe.
            UsbHidDevice? attached = null;
            lock (_gate) {
                _attachedDevices.TryGetValue(identifier.serialNumber, out attached);

                if (!ShouldAttachConnectedDevice(attached != null, ReferenceEquals(attached, device), device.HasAccelSubscribers)) {
                    return;
                }

                // An existing different instance, or the same one without subscribers, is detached
                // first so its old handler is unsubscribed before the new one is added.
                if (attached != null) {
                    Detach(identifier.serialNumber);
                }

                Attach(identifier.serialNumber, device);
            }
        }

        private double? ComputeRotationDegrees(string serialNumber, double accelX, double accelY, double accelZ) {
            RotationMatrix3x3 matrix;
            lock (_gate) {
                if (!_rotationMatrices.TryGetValue(serialNumber, out matrix)) {
                    return null;
                }
            }

            return ComputeRotationDegrees(matrix, accelX, accelY, accelZ);
        }

        internal static double? ComputeRotationDegrees(RotationMatrix3x3 matrix, double accelX, double accelY, double accelZ) {
            var angles = ComputeOrientationAngles(matrix, accelX, accelY, accelZ);
            if (angles == null) {
                return null;
            }

            return angles.Value.RotationDegrees;
        }

        internal static OrientationAngles? ComputeOrientationAngles(RotationMatrix3x3 matrix, double accelX, double accelY, double accelZ) {
            // Computes f = M·a with each row of the matrix dotted with the raw vector, so identity
            // leaves the sample unchanged.
            double fx = matrix.M11 * accelX + matrix.M12 * accelY + matrix.M13 * accelZ;
            double fy = matrix.M21 * accelX + matrix.M22 * accelY + matrix.M23 * accelZ;
            double fz = matrix.M31 * accelX + matrix.M32 * accelY + matrix.M33 * accelZ;

            double norm = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            // A zero or near-zero result has no direction. Returning null keeps NaN angles out of
            // the caches.
            if (norm <= 1e-6) {
                return null;
            }

            double normalizedX = fx / norm;
            double normalizedY = fy / norm;
            double normalizedZ = fz / norm;

            // Rotation is 90° minus the angle of (x, y) in degrees. With an identity matrix, (0,
            // 1, 0) gives atan2 = 90, then 0. (1, 0, 0) gives 0, then -90, then 90. (0, -1, 0)
            // gives -90, then -180, then 180.
            double rotationDeg = Math.Atan2(normalizedY, normalizedX) * 180.0 / Math.PI;
            rotationDeg -= 90.0;
            rotationDeg = -rotationDeg;
            rotationDeg = WrapTo180(rotationDeg);
            rotationDeg = SnapMinusZero(rotationDeg);

            // Tilt is the angle of (y, -z) minus 90°. With identity, (0, 0, -1) gives 0, then -90.
            // (0, 1, 0) gives 90, then 0.
            double tiltDeg = Math.Atan2(normalizedY, -normalizedZ) * 180.0 / Math.PI;
            tiltDeg -= 90.0;
            // atan2 lies in (-180, 180], so the result before clamping lies in (-270, 90]. Only
            // the lower end is limited: (0, -1, 0) gives -180, which is clamped to -90.
            tiltDeg = Math.Clamp(tiltDeg, -90.0, 90.0);
            tiltDeg = SnapMinusZero(tiltDeg);

            return new OrientationAngles(rotationDeg, tiltDeg);
        }

        private static double WrapTo180(double value) {
            // The input is 90 minus an angle in (-180, 180], so it lies in [-90, 270). One shift
            // of 360 is enough to reach (-180, 180]. For example 200 becomes -160, and 180 stays
            // 180.
            if (value > 180.0) {
                return value - 360.0;
            }

            if (value <= -180.0) {
                return value + 360.0;
            }

            return value;
        }

        private static double SnapMinusZero(double value) {
            // Values within 1e-4 of zero become exactly 0.0, so results such as -0 or 1e-15 from
            // floating-point rounding are reported as 0.
            return Math.Abs(value) < 1e-4 ? 0.0 : value;
        }
    }

    /// <summary>
    /// Immutable 3×3 matrix where Mrc is row r, column c, applied as M·v in
    /// ComputeOrientationAngles. A default instance is all zeros, so every vector maps to zero
    /// length and no angle is produced.
    /// </summary>
    public readonly struct RotationMatrix3x3 {
        public RotationMatrix3x3(
            double m11, double m12, double m13,
            double m21, double m22, double m23,
            double m31, double m32, double m33) {
            M11 = m11;
            M12 = m12;
            M13 = m13;
            M21 = m21;
            M22 = m22;
            M23 = m23;
            M31 = m31;
            M32 = m32;
            M33 = m33;
        }

        public double M11 { get; }
        public double M12 { get; }
        public double M13 { get; }
        public double M21 { get; }
        public double M22 { get; }
        public double M23 { get; }
        public double M31 { get; }
        public double M32 { get; }
        public double M33 { get; }
    }
}
