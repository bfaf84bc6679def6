/*
 * Acts as the process-wide entry point for Fendeza sensors and monitors. It keeps the device
 * database, the hardware and listeners in step. Construction ensures the database exists,
 * subscribes to USB and display notifications, starts the watchers and the rotation orchestrator,
 * and then starts two startup tasks without awaiting them: a monitor reconcile and an LED restore.
 * Most public mutators write through FendezaDeviceStore first. Only when the store reports success
 * do they clear the rotation orchestrator's cache, push settings to the sensor through
 * FendezaDeviceCommunicator and raise DeviceRecordsChanged. Display reconciles share a static
 * semaphore, and USB events diff the connected serials under a lock.
 */
using Windows.Devices.Enumeration;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelneRo.Core.DataBases;
using VelneRo.Core.Diagnostics;
using VelneRo.Core.Display;
using VelneRo.Core.Usb;

namespace VelneRo.Core
{
    /// <summary>
    /// Single shared coordinator that is created only through CreateInstance. Every call reaches
    /// the database through a short-lived FendezaAppContext or through the device store.
    /// </summary>
    public class FendezaCore
    {
        private readonly UsbDeviceController usbController;
        private readonly DisplayWatcher displayWatcher;
        private readonly FendezaDeviceStore deviceStore;
        /// <summary>
        /// Given the same device store, so any record change that can affect rotation is followed
        /// by InvalidateCache on it.
        /// </summary>
        private readonly AutoDisplayRotationOrchestrator autoDisplayRotation;
        /// <summary>
        /// With 5 attempts and 700 ms between them, the startup LED restore waits at most 4 × 700 =
        /// 2800 ms in total, on top of the time the calls take, before it gives up.
        /// </summary>
        private static readonly TimeSpan StartupLedRestoreRetryDelay = TimeSpan.FromMilliseconds(700);
        private const int StartupLedRestoreRetryCount = 5;

        /// <summary>
        /// Copies of the USB controller's identifiers, used to ask FendezaDeviceCommunicator for
        /// the serial numbers of attached sensors.
        /// </summary>
        public static readonly uint vendorId = UsbDeviceController.VendorId;
        public static readonly uint productId = UsbDeviceController.ProductId;

        /// <summary>
        /// Holds the one instance after the first CreateInstance call.
        /// </summary>
        private static FendezaCore? _instance;

        /// <summary>
        /// Passes straight through to InternalDisplayPolicy, which FilterConnectedDisplays consults
        /// when it decides whether internal panels are listed.
        /// </summary>
        public static bool ShowInternalDisplays
        {
            get => InternalDisplayPolicy.ShowInternalDisplays;
            set => InternalDisplayPolicy.ShowInternalDisplays = value;
        }

        /// <summary>
        /// Private so that callers go through CreateInstance; building the object starts the
        /// watchers and background work.
        /// </summary>
        private FendezaCore()
        {

            using (var context = new FendezaAppContext())
            {
                // Runs before anything else touches the database, so the store, the display
                // reconcile and the USB handler find the schema in place.
                context.Database.EnsureCreated();

                usbController = UsbDeviceController.GetInstance();
                // The watcher is handed both handlers up front; it does not report anything until
                // StartWatcher is called below.
                displayWatcher = new DisplayWatcher(DisplayWatcher_DeviceAdded, DisplayWatcher_DeviceRemoved);
                deviceStore = new FendezaDeviceStore();
                autoDisplayRotation = new AutoDisplayRotationOrchestrator(deviceStore);

                // Subscribed before Start and RefreshDevices, so any change those calls raise
                // already reaches UsbController_DeviceChanged.
                usbController.OnUsbDeviceChanged += UsbController_DeviceChanged;

                usbController.Start();
                usbController.RefreshDevices();
                displayWatcher.StartWatcher();
                autoDisplayRotation.Start();
                // Both tasks are discarded, so the constructor returns before they finish. The
                // display reconcile still queues on DisplayReconcileGate with any watcher events
                // that arrive meanwhile.
                _ = ReconcileDisplayRecordsAsync();
                _ = RestoreConnectedDeviceLedSettingsOnStartupAsync();
            }



        }
        /// <summary>
        /// Guards only the read-compare-replace of _knownConnectedSerials in the USB handler.
        /// </summary>
        private readonly System.Threading.Lock _usbSyncGate = new();
        /// <summary>
        /// Static with a count of 1, so at most one ReconcileDisplayRecordsAsync is past WaitAsync
        /// at a time across the process.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim DisplayReconcileGate = new(1, 1);
        /// <summary>
        /// Serials from the previous USB snapshot, compared case-insensitively. The field is
        /// replaced with a new set on each event rather than edited in place.
        /// </summary>
        private HashSet<string> _knownConnectedSerials =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The first call builds the object and so starts all watchers and startup tasks; later
        /// calls return that same object.
        /// </summary>
        public static FendezaCore CreateInstance()
        {
            if (_instance == null)
            {
                _instance = new FendezaCore();
            }
            return _instance;
        }

        /// <summary>
        /// The context is disposed only once the returned query has finished.
        /// </summary>
        public static Task<List<DetectedMonitor>> Monitors
        {
            get
            {
                return LoadAsync();

                static async Task<List<DetectedMonitor>> LoadAsync()
                {
                    using (var context = new FendezaAppContext())
                    {
                        return await context.DetectedMonitors.ToListAsync();
                    }
                }
            }

        }
        /// <summary>
        /// Follows the same pattern as Monitors. Each access runs a fresh query over every stored
        /// device, whether connected or not, and disposes the context once the list has loaded.
        /// </summary>
        public static Task<List<FendezaDevice>> FendezaDevices
        {
            get
            {
                return LoadAsync();

                static async Task<List<FendezaDevice>> LoadAsync()
                {
                    using (var context = new FendezaAppContext())
                    {
                        return await context.FendezaDevices.ToListAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Raised after a successful store change by the rename, reset, delete, save,
        /// associated-display and enabled mutators, and after a USB reconcile that changed records.
        /// The LED and rotation-matrix updates do not raise it.
        /// </summary>
        public event EventHandler? DeviceRecordsChanged;
        /// <summary>
        /// Raised only by the display watcher handlers when a reconcile saved something. The
        /// startup reconcile in the constructor does not raise it.
        /// </summary>
        public event EventHandler? DisplayRecordsChanged;

        public Task<IReadOnlyList<FendezaDevice>> GetFendezaDeviceRecordsAsync()
            => deviceStore.GetDevicesSnapshotAsync();

        /// <summary>
        /// Unlike the Monitors property, this reads only rows marked connected and tracks no
        /// entities. It drops rows with a blank Id and sorts by Name, then by Id, ignoring case, so
        /// "alpha" comes before "Beta". It then applies the internal-display policy.
        /// </summary>
        public static async Task<IReadOnlyList<ConnectedDisplayInfo>> GetConnectedDisplayRecordsAsync()
        {
            using (var context = new FendezaAppContext())
            {
                var monitors = await context.DetectedMonitors
                    .AsNoTracking()
                    .Where(monitor => monitor.IsConnected)
                    .ToListAsync();

                return FilterConnectedDisplays(monitors
                    .Where(monitor => !string.IsNullOrWhiteSpace(monitor.Id))
                    .OrderBy(monitor => monitor.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(ToConnectedDisplayInfo)
                    .ToList());
            }
        }

        /// <summary>
        /// Asks the hardware layer which sensors with these vendor and product IDs are attached
        /// right now. No database is involved.
        /// </summary>
        public static Task<IReadOnlyList<string>> GetFendezaSerialNumbersAsync()
            => FendezaDeviceCommunicator.GetSerialNumbersAsync(vendorId, productId);
        /// <summary>
        /// Lists attached serials first, then stored serials that are not attached, with duplicates
        /// removed as described at MergeKnownFendezaSerialNumbers.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetKnownFendezaSerialNumbersAsync()
        {
            IReadOnlyList<string> connectedSerials = await GetFendezaSerialNumbersAsync();
            IReadOnlyList<FendezaDevice> storedDevices = await deviceStore.GetDevicesSnapshotAsync();
            return MergeKnownFendezaSerialNumbers(connectedSerials, storedDevices);
        }
        /// <summary>
        /// Rotation data comes from DisplayRotationService, not from the DetectedMonitor table that
        /// GetConnectedDisplayRecordsAsync reads.
        /// </summary>
        public static IReadOnlyList<DisplayRotationInfo> GetDisplayRotationAngles()
            => DisplayRotationService.GetConnectedDisplayRotations();

        public static IReadOnlyList<ConnectedDisplayInfo> GetConnectedDisplays()
            => DisplayRotationService.GetConnectedDisplays();

        /// <summary>
        /// A name change only needs listeners told, so it goes through UpdateDeviceRecordAsync
        /// without cache invalidation or a hardware push.
        /// </summary>
        public Task<bool> UpdateFendezaDeviceNameAsync(string serialNumber, string name)
            => UpdateDeviceRecordAsync(() => deviceStore.UpdateDeviceNameAsync(serialNumber, name));

        public Task<string?> GetFendezaDeviceNameAsync(string serialNumber)
            => deviceStore.GetDeviceNameAsync(serialNumber);

        /// <summary>
        /// The result reflects only the store. The LED push's bool result is ignored, and the event
        /// is raised even if the sensor did not accept the defaults.
        /// </summary>
        public async Task<bool> ResetFendezaDeviceSettingsAsync(string serialNumber)
        {
            bool updated = await deviceStore.ResetDeviceSettingsAsync(serialNumber);
            if (updated)
            {
                autoDisplayRotation.InvalidateCache();
                await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, LedSettings.Default);
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        /// <summary>
        /// After a successful delete, the sensor is sent LedSettings.Default, so the device is left
        /// with default lighting once its record is gone.
        /// </summary>
        public async Task<bool> DeleteFendezaDeviceAsync(string serialNumber)
        {
            bool updated = await deviceStore.DeleteDeviceAsync(serialNumber);
            if (updated)
            {
                autoDisplayRotation.InvalidateCache();
                await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, LedSettings.Default);
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        /// <summary>
        /// The event is raised before anything is sent to the sensor, so listeners see the saved
        /// record even if a push fails. The method returns true whenever the upsert succeeded.
        /// </summary>
        public async Task<bool> SaveFendezaDeviceRecordAsync(FendezaDevice device)
        {
            if (!await deviceStore.UpsertDeviceAsync(device))
            {
                return false;
            }

            autoDisplayRotation.InvalidateCache();
            RaiseDeviceRecordsChanged();

            // The serial is trimmed before the pushes. A blank serial still saves the record but
            // sends nothing to hardware.
            string? serialNumber = device.SerialNumber?.Trim();
            if (!string.IsNullOrWhiteSpace(serialNumber))
            {
                if (device.TryGetRotationMatrix(out RotationMatrix3x3 rotationMatrix))
                {
                    FendezaDeviceCommunicator.SetSensorRotationMatrix(serialNumber, rotationMatrix);
                }

                // LED settings are pushed only when at least one LED field is set, and missing
                // fields come from the defaults. For example, IsLedEnabled=false with LedColor
                // null and LedDimmingPercent null sends (false, Default.LedColorHex,
                // Default.LedDimmingPercent).
                if (device.IsLedEnabled.HasValue || !string.IsNullOrWhiteSpace(device.LedColor) || device.LedDimmingPercent.HasValue)
                {
                    var ledSettings = new LedSettings(
                        device.IsLedEnabled ?? LedSettings.Default.IsLedEnabled,
                        string.IsNullOrWhiteSpace(device.LedColor) ? LedSettings.Default.LedColorHex : device.LedColor,
                        device.LedDimmingPercent ?? LedSettings.Default.LedDimmingPercent);
                    await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, ledSettings);
                }
            }

            return true;
        }

        /// <summary>
        /// Only a record id is known here, so nothing is sent to the sensor; only the cache and
        /// listeners are updated.
        /// </summary>
        public async Task<bool> DeleteFendezaDeviceRecordByIdAsync(string id)
        {
            bool updated = await deviceStore.DeleteDeviceByIdAsync(id);
            if (updated)
            {
                autoDisplayRotation.InvalidateCache();
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        /// <summary>
        /// Changes which monitor a sensor is tied to. Rotation depends on that link, so the
        /// orchestrator cache is invalidated before listeners are told.
        /// </summary>
        public async Task<bool> UpdateFendezaAssociatedDisplayAsync(string serialNumber, string? displayId, string? displayName)
        {
            bool updated = await deviceStore.UpdateAssociatedDisplayAsync(serialNumber, displayId, displayName);
            if (updated)
            {
                autoDisplayRotation.InvalidateCache();
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        /// <summary>
        /// Forwards with a null display name.
        /// </summary>
        public Task<bool> UpdateFendezaAssociatedDisplayIdAsync(string serialNumber, string? displayId)
            => UpdateFendezaAssociatedDisplayAsync(serialNumber, displayId, null);

        public Task<AssociatedDisplayInfo> GetFendezaAssociatedDisplayAsync(string serialNumber)
            => deviceStore.GetAssociatedDisplayAsync(serialNumber);

        /// <summary>
        /// Awaits the full associated-display info and returns only its Id.
        /// </summary>
        public async Task<string?> GetFendezaAssociatedDisplayIdAsync(string serialNumber)
            => (await GetFendezaAssociatedDisplayAsync(serialNumber)).Id;

        public Task<bool> GetFendezaIsEnabledAsync(string serialNumber)
            => deviceStore.GetIsEnabledAsync(serialNumber);

        /// <summary>
        /// The enabled flag can change which sensors drive rotation, so a successful update
        /// invalidates the cache and raises the event.
        /// </summary>
        public async Task<bool> UpdateFendezaIsEnabledAsync(string serialNumber, bool isEnabled)
        {
            bool updated = await deviceStore.UpdateIsEnabledAsync(serialNumber, isEnabled);
            if (updated)
            {
                autoDisplayRotation.InvalidateCache();
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        public async Task<LedSettings> GetFendezaLedSettingsAsync(string serialNumber)
        {
            return await deviceStore.GetLedSettingsAsync(serialNumber);
        }

        /// <summary>
        /// On success the new settings are sent to the sensor. The push result is ignored, and
        /// neither the cache nor DeviceRecordsChanged is touched.
        /// </summary>
        public async Task<bool> UpdateFendezaLedSettingsAsync(string serialNumber, LedSettings settings)
        {
            bool updated = await deviceStore.UpdateLedSettingsAsync(serialNumber, settings);
            if (updated)
            {
                await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, settings);
            }

            return updated;
        }

        /// <summary>
        /// The matrix is stored, sent to the sensor and the cache invalidated, all without raising
        /// DeviceRecordsChanged.
        /// </summary>
        public async Task<bool> UpdateFendezaRotationMatrixAsync(string serialNumber, RotationMatrix3x3 rotationMatrix)
        {
            bool updated = await deviceStore.UpdateRotationMatrixAsync(serialNumber, rotationMatrix);
            if (updated)
            {
                FendezaDeviceCommunicator.SetSensorRotationMatrix(serialNumber, rotationMatrix);
                autoDisplayRotation.InvalidateCache();
            }

            return updated;
        }

        public Task<RotationMatrix3x3?> GetFendezaRotationMatrixAsync(string serialNumber)
            => deviceStore.GetRotationMatrixAsync(serialNumber);

        /// <summary>
        /// Static passthrough; the timeout is handed to the communicator unchanged.
        /// </summary>
        public static Task<AccelerometerSample?> GetFendezaAccelerometerSampleAsync(string serialNumber, TimeSpan timeout)
            => FendezaDeviceCommunicator.GetAccelerometerSampleAsync(serialNumber, timeout);

        /// <summary>
        /// Static passthrough. The supplied matrix is used to compute angles from the
        /// communicator's latest reading for that serial.
        /// </summary>
        public static bool TryGetFendezaOrientationAngles(string serialNumber, RotationMatrix3x3 rotationMatrix, out OrientationAngles angles)
            => FendezaDeviceCommunicator.TryGetLatestOrientationAngles(serialNumber, rotationMatrix, out angles);

        /// <summary>
        /// Trims serials and skips null or blank ones, as well as null lists and null devices. It
        /// keeps the first spelling of each case-insensitive duplicate. Example: connected ["AB1 ",
        /// "ab1"] and stored serials ["XY9", null] give ["AB1", "XY9"]; "ab1" is dropped because
        /// "AB1" was already seen.
        /// </summary>
        internal static IReadOnlyList<string> MergeKnownFendezaSerialNumbers(
            IReadOnlyList<string>? connectedSerials,
            IReadOnlyList<FendezaDevice>? storedDevices)
        {
            List<string> merged = [];
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            if (connectedSerials != null)
            {
                foreach (string serialNumber in connectedSerials)
                {
                    string? normalized = NormalizeSerial(serialNumber);
                    if (normalized != null && seen.Add(normalized))
                    {
                        merged.Add(normalized);
                    }
                }
            }

            if (storedDevices != null)
            {
                foreach (FendezaDevice device in storedDevices)
                {
                    string? normalized = NormalizeSerial(device?.SerialNumber);
                    if (normalized != null && seen.Add(normalized))
                    {
                        merged.Add(normalized);
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// Maps a trimmed container id to a trimmed serial and skips devices where either is blank.
        /// A null list gives an empty map. If two devices share a container id, the later one
        /// overwrites the earlier.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> BuildConnectedDeviceSnapshot(
            IReadOnlyList<DeviceIdentifier> devices)
        {
            Dictionary<string, string> snapshot = new(StringComparer.OrdinalIgnoreCase);
            if (devices is null)
            {
                return snapshot;
            }

            foreach (DeviceIdentifier device in devices)
            {
                string? containerId = NormalizeRecordId(device.containerId.ToString());
                string? serialNumber = NormalizeSerial(device.serialNumber);
                if (containerId is null || serialNumber is null)
                {
                    continue;
                }

                snapshot[containerId] = serialNumber;
            }

            return snapshot;
        }

        /// <summary>
        /// Returns null for null or whitespace input so callers can test a single value; otherwise
        /// returns the trimmed serial.
        /// </summary>
        private static string? NormalizeSerial(string? serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            return serialNumber.Trim();
        }

        /// <summary>
        /// This is async void, so any exception must be caught here or it would escape the event.
        /// Failures are only logged.
        /// </summary>
        private async void UsbController_DeviceChanged()
        {
            try
            {
                var devices = usbController.GetDeviceSnapshot();

                // Distinct serials, because two container ids can report the same serial.
                var connected =
                    BuildConnectedDeviceSnapshot(devices)
                        .Values
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                List<string> newlyConnectedSerials;

                // The new-serial diff and the swap happen together under the lock, so two
                // overlapping events cannot both treat the same serial as new. A serial that drops
                // out and later returns counts as new again.
                using (_usbSyncGate.EnterScope())
                {
                    newlyConnectedSerials =
                        connected
                            .Where(serial => !_knownConnectedSerials.Contains(serial))
                            .ToList();

                    _knownConnectedSerials =
                        new HashSet<string>(
                            connected,
                            StringComparer.OrdinalIgnoreCase);
                }

                // The store is given the container-to-serial map rather than the distinct list, so
                // it can match records by container id.
                if (await deviceStore.ReconcileConnectionSnapshotAsync(BuildConnectedDeviceSnapshot(devices)))
                {
                    autoDisplayRotation.InvalidateCache();
                    RaiseDeviceRecordsChanged();
                }

                // Stored LED settings are reapplied only to serials that were not in the previous
                // snapshot. The set starts empty, so the first event after startup counts every
                // attached serial as new.
                foreach (string serialNumber in newlyConnectedSerials)
                {
                    LedSettings settings = await deviceStore.GetLedSettingsAsync(serialNumber);
                    await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, settings);
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError(
                    $"{nameof(FendezaCore)}.{nameof(UsbController_DeviceChanged)}",
                    "Failed while processing a USB controller refresh event.",
                    ex);
            }
        }

        /// <summary>
        /// Any added display triggers a full reconcile; deviceInfo is used only in the log message.
        /// </summary>
        private async void DisplayWatcher_DeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            try
            {
                if (await ReconcileDisplayRecordsAsync())
                {
                    RaiseDisplayRecordsChanged();
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError(
                    $"{nameof(FendezaCore)}.{nameof(DisplayWatcher_DeviceAdded)}",
                    $"Failed while processing a display-added event. deviceId={deviceInfo.Id}",
                    ex);
            }
        }

        /// <summary>
        /// Mirrors the added handler, since the reconcile itself works out which monitors
        /// disappeared.
        /// </summary>
        private async void DisplayWatcher_DeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfo)
        {
            try
            {
                if (await ReconcileDisplayRecordsAsync())
                {
                    RaiseDisplayRecordsChanged();
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError(
                    $"{nameof(FendezaCore)}.{nameof(DisplayWatcher_DeviceRemoved)}",
                    $"Failed while processing a display-removed event. deviceId={deviceInfo.Id}",
                    ex);
            }
        }

        /// <summary>
        /// Sensors may not be listed yet when the app starts, so an empty serial list uses up an
        /// attempt and waits. The loop ends once every non-blank serial accepts its stored
        /// settings. If any push fails, every serial is pushed again on the next attempt, and no
        /// delay follows the final attempt.
        /// </summary>
        private async Task RestoreConnectedDeviceLedSettingsOnStartupAsync()
        {
            try
            {
                for (int attempt = 1; attempt <= StartupLedRestoreRetryCount; attempt++)
                {
                    IReadOnlyList<string> serialNumbers = await FendezaDeviceCommunicator.GetSerialNumbersAsync(vendorId, productId);
                    if (serialNumbers.Count == 0)
                    {
                        if (attempt < StartupLedRestoreRetryCount)
                        {
                            await Task.Delay(StartupLedRestoreRetryDelay);
                        }
                        continue;
                    }

                    bool allApplied = true;

                    foreach (string serialNumber in serialNumbers)
                    {
                        if (string.IsNullOrWhiteSpace(serialNumber))
                        {
                            continue;
                        }

                        LedSettings ledSettings = await deviceStore.GetLedSettingsAsync(serialNumber);
                        bool applied = await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync(serialNumber, ledSettings);
                        if (!applied)
                        {
                            allApplied = false;
                        }
                    }

                    if (allApplied)
                    {
                        return;
                    }

                    if (attempt < StartupLedRestoreRetryCount)
                    {
                        await Task.Delay(StartupLedRestoreRetryDelay);
                    }
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError(
                    $"{nameof(FendezaCore)}.{nameof(RestoreConnectedDeviceLedSettingsOnStartupAsync)}",
                    "Failed to restore LED settings on startup.",
                    ex);
            }
        }

        /// <summary>
        /// Rebuilds the container snapshot from the controller's current devices and returns
        /// whether the store reported a change.
        /// </summary>
        private async Task<bool> ReconcileConnectedDeviceRecordsAsync()
        {
            return await deviceStore.ReconcileConnectionSnapshotAsync(BuildConnectedDeviceSnapshot(usbController.GetDeviceSnapshot()));
        }

        /// <summary>
        /// Brings DetectedMonitor rows in line with the monitors DisplayCommunicator reports.
        /// Unseen monitors are added, changed ones are updated, and missing ones are marked
        /// disconnected. It returns true only when changes were saved.
        /// </summary>
        private static async Task<bool> ReconcileDisplayRecordsAsync()
        {
            // One reconcile runs at a time, so the startup run and the watcher's events never insert
            // the same new monitor twice.
            await DisplayReconcileGate.WaitAsync();
            try
            {
                using (FendezaAppContext context = new FendezaAppContext())
                {
                    List<DetectedMonitor> monitors = await context.DetectedMonitors.ToListAsync();
                    // Ids are looked up ignoring case, matching how observed ids are deduplicated
                    // below.
                    Dictionary<string, DetectedMonitor> monitorsById = monitors.ToDictionary(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase);
                    HashSet<string> observedMonitorIds = new(StringComparer.OrdinalIgnoreCase);
                    bool changed = false;

                    foreach (PrettyDisplayDevice display in DisplayCommunicator.GetMonitorDevice())
                    {
                        string? monitorId = NormalizeRecordId(display?.Id);
                        // Skips entries whose id is blank and any later entry whose id was already
                        // seen in this pass.
                        if (monitorId is null || !observedMonitorIds.Add(monitorId))
                        {
                            continue;
                        }

                        // Falls back to the monitor id when no friendly name is available, so Name
                        // is never blank.
                        string monitorName = NormalizeDisplayName(DisplayRotationService.GetFriendlyName(display)) ?? monitorId;
                        DisplayOrientation orientation = ToDisplayOrientation(display.Orientation);

                        if (!monitorsById.TryGetValue(monitorId, out DetectedMonitor? existingMonitor))
                        {
                            context.DetectedMonitors.Add(new DetectedMonitor
                            {
                                Id = monitorId,
                                Name = monitorName,
                                ResolutionX = display.ResolutionX,
                                ResolutionY = display.ResolutionY,
                                CurrentOrientation = orientation,
                                IsConnected = true,
                                IsInternal = display.IsInternal
                            });
                            changed = true;
                            continue;
                        }

                        // Names are compared ordinally, so a change in letter case alone is
                        // written. A row that was marked disconnected is reconnected by this same
                        // branch.
                        if (!string.Equals(existingMonitor.Name, monitorName, StringComparison.Ordinal)
                            || existingMonitor.ResolutionX != display.ResolutionX
                            || existingMonitor.ResolutionY != display.ResolutionY
                            || existingMonitor.CurrentOrientation != orientation
                            || existingMonitor.IsInternal != display.IsInternal
                            || !existingMonitor.IsConnected)
                        {
                            existingMonitor.Name = monitorName;
                            existingMonitor.ResolutionX = display.ResolutionX;
                            existingMonitor.ResolutionY = display.ResolutionY;
                            existingMonitor.CurrentOrientation = orientation;
                            existingMonitor.IsInternal = display.IsInternal;
                            existingMonitor.IsConnected = true;
                            changed = true;
                        }
                    }

                    // Monitors missing from this pass are marked disconnected rather than deleted,
                    // so their rows stay for a later reconnect.
                    foreach (DetectedMonitor monitor in monitors)
                    {
                        if (observedMonitorIds.Contains(monitor.Id))
                        {
                            continue;
                        }

                        if (monitor.IsConnected)
                        {
                            monitor.IsConnected = false;
                            changed = true;
                        }
                    }

                    // When nothing changed, the save is skipped and false is returned, so the
                    // watcher handlers raise no event.
                    if (!changed)
                    {
                        return false;
                    }

                    await context.SaveChangesAsync();
                    return true;
                }
            }
            finally
            {
                // Released in finally, so a failed query or save does not leave the gate held and
                // block every later reconcile.
                DisplayReconcileGate.Release();
            }
        }
        /// <summary>
        /// Runs the store action and raises DeviceRecordsChanged only when it reports success.
        /// </summary>
        private async Task<bool> UpdateDeviceRecordAsync(Func<Task<bool>> updateAction)
        {
            bool updated = await updateAction();
            if (updated)
            {
                RaiseDeviceRecordsChanged();
            }

            return updated;
        }

        private void RaiseDeviceRecordsChanged()
        {
            DeviceRecordsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseDisplayRecordsChanged()
        {
            DisplayRecordsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Turns the stored enum into degrees with ToRotationDegrees.
        /// </summary>
        private static ConnectedDisplayInfo ToConnectedDisplayInfo(DetectedMonitor monitor)
            => new(
                monitor.Id,
                monitor.Name,
                monitor.ResolutionX,
                monitor.ResolutionY,
                ToRotationDegrees(monitor.CurrentOrientation),
                monitor.IsInternal);

        /// <summary>
        /// Internal so it can be reached outside this class. It keeps only the displays that
        /// InternalDisplayPolicy accepts for their IsInternal flag.
        /// </summary>
        internal static IReadOnlyList<ConnectedDisplayInfo> FilterConnectedDisplays(
            IReadOnlyList<ConnectedDisplayInfo> displays)
        {
            return [.. displays.Where(display => InternalDisplayPolicy.ShouldIncludeDisplay(display.IsInternal))];
        }

        /// <summary>
        /// Any value other than the three quarter-turn members, including Orientation0, gives 0
        /// degrees.
        /// </summary>
        private static int ToRotationDegrees(DisplayOrientation orientation)
        {
            return orientation switch
            {
                DisplayOrientation.Orientation90 => 90,
                DisplayOrientation.Orientation180 => 180,
                DisplayOrientation.Orientation270 => 270,
                _ => 0,
            };
        }

        /// <summary>
        /// Maps 1, 2 and 3 to quarter turns and anything else, including out-of-range values, to
        /// Orientation0. For example, 3 becomes Orientation270, which ToRotationDegrees reports as
        /// 270.
        /// </summary>
        private static DisplayOrientation ToDisplayOrientation(uint orientation)
        {
            return orientation switch
            {
                1 => DisplayOrientation.Orientation90,
                2 => DisplayOrientation.Orientation180,
                3 => DisplayOrientation.Orientation270,
                _ => DisplayOrientation.Orientation0,
            };
        }

        /// <summary>
        /// Lets a blank id act like a missing one; otherwise returns the trimmed id.
        /// </summary>
        private static string? NormalizeRecordId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            return id.Trim();
        }

        /// <summary>
        /// Returns null for a blank name, so the caller's ?? falls back to the monitor id.
        /// </summary>
        private static string? NormalizeDisplayName(string? displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            return displayName.Trim();
        }
    }
}
