/*
 * Runs a background polling loop that reads orientation from sensor devices and asks for each
 * device's associated display to be rotated to 0, 90, 180 or 270 degrees. Each tick takes a cached
 * device list and display lookup and keeps only enabled, connected devices whose associated
 * display is present. It reads their latest orientation angles and passes the angle through a
 * stability hold, a per-display cooldown and an in-flight check before starting a rotation on a
 * thread-pool task. The dictionaries and cache fields are shared between the loop, rotation tasks
 * and InvalidateCache, so access goes through _gate, and cache reloads are serialized by a
 * semaphore because they await. Nothing runs until Start is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelneRo.Core.Diagnostics;
using VelneRo.Core.DataBases;
using VelneRo.Core.Usb;

namespace VelneRo.Core.Display
{
    internal sealed class AutoDisplayRotationOrchestrator
    {
        /// <summary>
        /// This is a pause after each tick, not a fixed period, so ticks are at least 120 ms apart
        /// plus however long the tick itself takes.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(120);
        /// <summary>
        /// A sensor must report the same candidate rotation for at least this long before its
        /// display is rotated.
        /// </summary>
        private static readonly TimeSpan StableHold = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// This is the minimum gap between two rotation requests for the same display.
        /// </summary>
        private static readonly TimeSpan Cooldown = TimeSpan.FromMilliseconds(800);
        private static readonly TimeSpan RotateTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// When no sample is available, a fresh read is started at most once per this interval for
        /// each serial, and each read gets PrimeTimeout.
        /// </summary>
        private static readonly TimeSpan PrimeInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PrimeTimeout = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// The device list and display lookup are reloaded at least this often, even without
        /// InvalidateCache.
        /// </summary>
        private static readonly TimeSpan CacheRefreshInterval = TimeSpan.FromSeconds(30);

        private readonly FendezaDeviceStore _deviceStore;
        /// <summary>
        /// Keyed by trimmed serial number, this holds the current candidate angle and when it was
        /// first seen.
        /// </summary>
        private readonly Dictionary<string, SensorState> _sensorStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by trimmed display id, this holds the last requested angle and request time, which
        /// suppress repeats and drive the cooldown.
        /// </summary>
        private readonly Dictionary<string, MonitorState> _monitorStates = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> _nextPrimeAtBySerial = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> _nextSkipLogAtBySerial = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are displays whose rotation task is still running. An id is added under _gate
        /// before the task starts and removed in its finally block, so at most one rotation per
        /// display is in flight.
        /// </summary>
        private readonly HashSet<string> _processingDisplays = new(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _cacheReloadGate = new(1, 1);
        /// <summary>
        /// This lock guards every dictionary and cache field here. It is never held across an
        /// await.
        /// </summary>
        private readonly object _gate = new();

        private bool _cacheLoaded;
        private IReadOnlyList<FendezaDevice> _cachedDevices = Array.Empty<FendezaDevice>();
        private IReadOnlyDictionary<string, ConnectedDisplayInfo> _cachedDisplaysById =
            new Dictionary<string, ConnectedDisplayInfo>(StringComparer.OrdinalIgnoreCase);
        private bool _cacheDirty = true;
        /// <summary>
        /// GetCachedStateAsync compares this counter before and after its fetch to detect
        /// invalidations that arrive mid-fetch.
        /// </summary>
        private int _cacheInvalidations;
        private DateTimeOffset _nextCacheRefreshAt = DateTimeOffset.MinValue;
        private CancellationTokenSource? _cancellation;
        private Task? _loopTask;

        public AutoDisplayRotationOrchestrator(FendezaDeviceStore deviceStore)
        {
            _deviceStore = deviceStore;
        }

        /// <summary>
        /// Only the first call starts the loop. The check and assignment happen under _gate, so
        /// concurrent calls cannot start two loops.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_loopTask != null)
                {
                    return;
                }

                _cancellation = new CancellationTokenSource();
                _loopTask = Task.Run(() => RunAsync(_cancellation.Token));
            }
        }

        /// <summary>
        /// This only marks the cache dirty, and the next tick reloads it. The counter lets a reload
        /// already in progress notice this call.
        /// </summary>
        public void InvalidateCache()
        {
            lock (_gate)
            {
                _cacheDirty = true;
                _cacheInvalidations++;
            }
        }

        /// <summary>
        /// Cancellation ends the loop whether it surfaces from the tick or from the delay. Any
        /// other exception is logged and the loop continues after the normal delay, so one failing
        /// tick does not stop polling.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await TickAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogError(
                        nameof(AutoDisplayRotationOrchestrator) + "." + nameof(RunAsync),
                        "Unexpected error in the auto-rotation background loop.",
                        ex,
                        writeToEventLog: false);
                }

                try
                {
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task TickAsync(CancellationToken cancellationToken)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            (IReadOnlyList<FendezaDevice> devices, IReadOnlyDictionary<string, ConnectedDisplayInfo> connectedDisplaysById) =
                await GetCachedStateAsync(now, cancellationToken).ConfigureAwait(false);
            // Serials that pass the checks are collected here. Per-sensor state for every serial
            // not in the set is dropped at the end of the tick.
            HashSet<string> activeSerials = new(StringComparer.OrdinalIgnoreCase);
            foreach (FendezaDevice device in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!TryGetRotationTarget(
                    device,
                    connectedDisplaysById,
                    out string serialNumber,
                    out string displayId,
                    out RotationMatrix3x3 rotationMatrix,
                    out string skipReason))
                {
                    LogSkippedDevice(device.SerialNumber, skipReason, now);
                    continue;
                }

                activeSerials.Add(serialNumber);

                // Without a stored sample the device is skipped for this tick. Its serial is
                // already in activeSerials, so its state is kept.
                if (!FendezaDeviceCommunicator.TryGetLatestOrientationAngles(serialNumber, rotationMatrix, out OrientationAngles sampleAngles))
                {
                    PrimeSensorSampleIfNeeded(serialNumber, now);
                    continue;
                }

                RouteRotationIfNeeded(serialNumber, displayId, sampleAngles.RotationDegrees, now);
            }

            CleanupInactiveState(activeSerials);
        }

        /// <summary>
        /// The sensor angle is mapped to a candidate first, and then a chain of early returns under
        /// _gate decides whether to rotate. For example, with ticks about 120 ms apart, a candidate
        /// of 270 first seen at t=0 is held at t=120 and t=240. At t=360 it passes the hold, and it
        /// is requested if the display's last request was not 270 and is older than 800 ms.
        /// </summary>
        private void RouteRotationIfNeeded(string serialNumber, string displayId, double sensorRotationDegrees, DateTimeOffset now)
        {
            int? candidate = GetCandidateDisplayRotation(sensorRotationDegrees);
            lock (_gate)
            {
                // An angle outside every band clears the sensor state, so the hold starts over
                // when a band is hit again.
                if (!candidate.HasValue)
                {
                    _sensorStates[serialNumber] = default;
                    return;
                }

                SensorState sensorState = _sensorStates.GetValueOrDefault(serialNumber);
                // A changed candidate, including the first one after a reset since the default
                // state has null, restarts the hold timer at now.
                if (sensorState.LastCandidateDegrees != candidate.Value)
                {
                    _sensorStates[serialNumber] = new SensorState(candidate.Value, now);
                    return;
                }

                DateTimeOffset stableStart = sensorState.CandidateSince ?? now;
                _sensorStates[serialNumber] = sensorState;

                if (now - stableStart < StableHold)
                {
                    return;
                }

                MonitorState existingState = _monitorStates.GetValueOrDefault(displayId);
                // MonitorState changes only when a request is made, so an angle is not requested
                // again for a display until a different angle has been requested in between.
                if (existingState.LastRequestedDegrees == candidate.Value)
                {
                    return;
                }

                if (existingState.LastRequestAt.HasValue && now - existingState.LastRequestAt.Value < Cooldown)
                {
                    return;
                }

                if (_processingDisplays.Contains(displayId))
                {
                    return;
                }

                // The in-flight mark and monitor state are written inside the lock before the task
                // starts, so the next tick sees them. The task is not awaited.
                _processingDisplays.Add(displayId);
                _monitorStates[displayId] = new MonitorState(candidate.Value, now);
                _ = Task.Run(() => RotateDisplayAsync(displayId, candidate.Value));
            }
        }

        /// <summary>
        /// This runs the synchronous TryRotateDisplay with a 3-second timeout. A false result is
        /// logged as a warning and an exception as an error. The in-flight mark is cleared in every
        /// case, while the MonitorState recorded before the call is left unchanged whatever the
        /// outcome.
        /// </summary>
        private async Task RotateDisplayAsync(string displayId, int targetDegrees)
        {
            try
            {
                if (!DisplayRotationService.TryRotateDisplay(displayId, targetDegrees, RotateTimeout))
                {
                    AppDiagnostics.LogWarning(
                        nameof(AutoDisplayRotationOrchestrator) + "." + nameof(RotateDisplayAsync),
                        $"Display rotation request returned false. display={displayId}, target={targetDegrees}",
                        null);
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError(
                    nameof(AutoDisplayRotationOrchestrator) + "." + nameof(RotateDisplayAsync),
                    $"Display rotation request failed. display={displayId}, target={targetDegrees}",
                    ex);
            }
            finally
            {
                lock (_gate)
                {
                    _processingDisplays.Remove(displayId);
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// The decision is made under _gate, and the read starts outside it. For example, a prime
        /// at t=0 sets the next allowed time to 1 s, so calls at 0.12–0.96 s do nothing and a call
        /// at 1.0 s primes again. The returned task is not awaited, and its result is not used
        /// here.
        /// </summary>
        private void PrimeSensorSampleIfNeeded(string serialNumber, DateTimeOffset now)
        {
            bool shouldPrime = false;
            lock (_gate)
            {
                if (!_nextPrimeAtBySerial.TryGetValue(serialNumber, out DateTimeOffset nextPrimeAt) || now >= nextPrimeAt)
                {
                    _nextPrimeAtBySerial[serialNumber] = now + PrimeInterval;
                    shouldPrime = true;
                }
            }

            if (shouldPrime)
            {
                _ = FendezaDeviceCommunicator.GetAccelerometerSampleAsync(serialNumber, PrimeTimeout);
            }
        }

        /// <summary>
        /// The keys come from _sensorStates and are copied with ToList before removal, because the
        /// dictionary cannot be modified while it is enumerated.
        /// </summary>
        private void CleanupInactiveState(HashSet<string> activeSerials)
        {
            lock (_gate)
            {
                foreach (string serial in _sensorStates.Keys.Where(serial => !activeSerials.Contains(serial)).ToList())
                {
                    _sensorStates.Remove(serial);
                    _nextPrimeAtBySerial.Remove(serial);
                    _nextSkipLogAtBySerial.Remove(serial);
                }
            }
        }

        /// <summary>
        /// This uses double-checked loading. The fast path reads the cache under _gate, and a
        /// reload waits on the semaphore and checks again, because another caller may have finished
        /// a reload while this one waited.
        /// </summary>
        private async Task<(IReadOnlyList<FendezaDevice> Devices, IReadOnlyDictionary<string, ConnectedDisplayInfo> DisplaysById)>
            GetCachedStateAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            if (!NeedsCacheReload(now))
            {
                lock (_gate)
                {
                    return (_cachedDevices, _cachedDisplaysById);
                }
            }

            await _cacheReloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!NeedsCacheReload(now))
                {
                    lock (_gate)
                    {
                        return (_cachedDevices, _cachedDisplaysById);
                    }
                }

                // An InvalidateCache during the fetch below leaves the cache dirty for the next tick.
                int invalidations;
                lock (_gate)
                {
                    invalidations = _cacheInvalidations;
                }

                // Both fetches run outside _gate because the device snapshot is awaited.
                IReadOnlyList<FendezaDevice> devices = await _deviceStore.GetDevicesSnapshotAsync().ConfigureAwait(false);
                IReadOnlyDictionary<string, ConnectedDisplayInfo> displaysById =
                    BuildConnectedDisplayLookup(DisplayRotationService.GetConnectedDisplays());

                lock (_gate)
                {
                    _cachedDevices = devices;
                    _cachedDisplaysById = displaysById;
                    _cacheLoaded = true;
                    // If InvalidateCache ran during the fetch, the counts differ and the cache
                    // stays dirty.
                    _cacheDirty = _cacheInvalidations != invalidations;
                    _nextCacheRefreshAt = now + CacheRefreshInterval;
                    return (_cachedDevices, _cachedDisplaysById);
                }
            }
            finally
            {
                _cacheReloadGate.Release();
            }
        }

        /// <summary>
        /// A reload is needed before the first load, after an invalidation, or once the 30-second
        /// refresh time has passed.
        /// </summary>
        private bool NeedsCacheReload(DateTimeOffset now)
        {
            lock (_gate)
            {
                return !_cacheLoaded || _cacheDirty || now >= _nextCacheRefreshAt;
            }
        }

        /// <summary>
        /// The checks run in order, and the first failure sets skipReason and returns false with
        /// the other outputs at their defaults. A null IsEnabled counts as disabled. The serial is
        /// trimmed only on success.
        /// </summary>
        private static bool TryGetRotationTarget(
            FendezaDevice device,
            IReadOnlyDictionary<string, ConnectedDisplayInfo> connectedDisplaysById,
            out string serialNumber,
            out string displayId,
            out RotationMatrix3x3 rotationMatrix,
            out string skipReason)
        {
            serialNumber = string.Empty;
            displayId = string.Empty;
            rotationMatrix = default;
            skipReason = string.Empty;

            if (device == null)
            {
                skipReason = "device is null";
                return false;
            }

            if (!device.IsEnabled.GetValueOrDefault())
            {
                skipReason = "device disabled";
                return false;
            }

            if (!device.IsConnected)
            {
                skipReason = "device disconnected";
                return false;
            }

            if (string.IsNullOrWhiteSpace(device.SerialNumber))
            {
                skipReason = "serial missing";
                return false;
            }

            if (string.IsNullOrWhiteSpace(device.AssociatedDisplayId))
            {
                skipReason = "associated display missing";
                return false;
            }

            if (!TryResolveDisplayId(device.AssociatedDisplayId, connectedDisplaysById, out displayId, out skipReason))
            {
                return false;
            }

            if (!device.TryGetRotationMatrix(out rotationMatrix))
            {
                skipReason = "rotation matrix missing";
                return false;
            }

            serialNumber = device.SerialNumber.Trim();
            return true;
        }

        /// <summary>
        /// A blank serial or reason returns at once. Otherwise a 5-second window is kept per
        /// serial: inside it the method returns early, and after it the window moves 5 seconds past
        /// now.
        /// </summary>
        private void LogSkippedDevice(string serialNumber, string skipReason, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(serialNumber) || string.IsNullOrWhiteSpace(skipReason))
            {
                return;
            }

            lock (_gate)
            {
                if (_nextSkipLogAtBySerial.TryGetValue(serialNumber, out DateTimeOffset nextLogAt) && now < nextLogAt)
                {
                    return;
                }

                _nextSkipLogAtBySerial[serialNumber] = now.AddSeconds(5);
            }
        }

        /// <summary>
        /// The bands are inclusive, with positive angles near 90 mapping to 270 and negative ones
        /// to 90. For example, 95 gives 270, -85 gives 90, 175 or -175 gives 180, and 3 gives 0.
        /// Angles in the gaps, such as 45 or 120, give null.
        /// </summary>
        internal static int? GetCandidateDisplayRotation(double sensorRotationDegrees)
        {
            if (sensorRotationDegrees >= -10 && sensorRotationDegrees <= 10)
            {
                return 0;
            }

            if (sensorRotationDegrees >= 80 && sensorRotationDegrees <= 100)
            {
                return 270;
            }

            if (sensorRotationDegrees <= -80 && sensorRotationDegrees >= -100)
            {
                return 90;
            }

            if (sensorRotationDegrees >= 170 || sensorRotationDegrees <= -170)
            {
                return 180;
            }

            return null;
        }

        /// <summary>
        /// This overload passes InternalDisplayPolicy.ShowInternalDisplays as the policy flag.
        /// </summary>
        internal static bool TryResolveDisplayId(
            string? displayId,
            IReadOnlyDictionary<string, ConnectedDisplayInfo> connectedDisplaysById,
            out string normalizedDisplayId,
            out string skipReason)
        {
            return TryResolveDisplayId(
                displayId,
                connectedDisplaysById,
                InternalDisplayPolicy.ShowInternalDisplays,
                out normalizedDisplayId,
                out skipReason);
        }

        /// <summary>
        /// The id is trimmed, and normalizedDisplayId keeps the trimmed value even when a later
        /// check fails. The lookup ignores case when the dictionary comes from
        /// BuildConnectedDisplayLookup.
        /// </summary>
        internal static bool TryResolveDisplayId(
            string? displayId,
            IReadOnlyDictionary<string, ConnectedDisplayInfo> connectedDisplaysById,
            bool showInternalDisplays,
            out string normalizedDisplayId,
            out string skipReason)
        {
            normalizedDisplayId = string.Empty;
            skipReason = string.Empty;

            if (string.IsNullOrWhiteSpace(displayId))
            {
                skipReason = "associated display missing";
                return false;
            }

            normalizedDisplayId = displayId.Trim();

            if (!connectedDisplaysById.TryGetValue(normalizedDisplayId, out ConnectedDisplayInfo? displayInfo))
            {
                skipReason = "associated display unavailable";
                return false;
            }

            if (!InternalDisplayPolicy.ShouldIncludeDisplay(displayInfo.IsInternal, showInternalDisplays))
            {
                skipReason = "associated display is internal";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Displays with blank ids are skipped and ids are trimmed. If two displays share an id,
        /// ignoring case, the later one in the list wins.
        /// </summary>
        private static IReadOnlyDictionary<string, ConnectedDisplayInfo> BuildConnectedDisplayLookup(IReadOnlyList<ConnectedDisplayInfo> displays)
        {
            Dictionary<string, ConnectedDisplayInfo> lookup = new(StringComparer.OrdinalIgnoreCase);
            foreach (ConnectedDisplayInfo display in displays)
            {
                if (!string.IsNullOrWhiteSpace(display.Id))
                {
                    lookup[display.Id.Trim()] = display;
                }
            }

            return lookup;
        }

        /// <summary>
        /// A default instance has both members null, which is what a reset or a missing entry
        /// yields.
        /// </summary>
        private readonly record struct SensorState(int? LastCandidateDegrees, DateTimeOffset? CandidateSince);
        private readonly record struct MonitorState(int? LastRequestedDegrees, DateTimeOffset? LastRequestAt);
    }
}
