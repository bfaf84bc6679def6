/*
 * Stores per-device settings through an Entity Framework Core context and folds rows that share a
 * serial number into one. Rows are found by record id or by serial number. When several rows share
 * a serial, a preference score picks one primary row. The other rows' data fill that row's empty
 * fields, and those rows are then deleted. Ids made of a prefix plus the serial mark rows created
 * before a real id was known; they are swapped for real ids by adding a copy and removing the
 * original. Methods that read or write rows create and dispose their own context, so calls share
 * no database state.
 */
using VelneRo.Core.Display;
using VelneRo.Core.Usb;
using Microsoft.EntityFrameworkCore;

namespace VelneRo.Core.DataBases;

/// <summary>
/// SQLite-backed storage designed to support multiple serial-number records.
/// </summary>
public sealed partial class FendezaDeviceStore
{
    /// <summary>
    /// Prefixes for synthetic record ids built from a serial: serial "A1" gives "serial:A1" or
    /// "debug:A1". Such ids score lower in GetDevicePreferenceScore and may be replaced by a real
    /// id during an upsert or reconcile.
    /// </summary>
    private const string PlaceholderRecordPrefix = "serial:";
    /// <summary>
    /// Rows under the debug id for their serial keep their IsConnected value during the second pass
    /// of ReconcileConnectionSnapshotAsync.
    /// </summary>
    private const string DebugRecordPrefix = "debug:";
    /// <summary>
    /// Invoked once per operation, and the operation disposes the result, so the factory must hand
    /// out a new context on every call.
    /// </summary>
    private readonly Func<FendezaAppContext> _contextFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="FendezaDeviceStore"/> class.
    /// </summary>
    public FendezaDeviceStore()
        : this(static () => new FendezaAppContext())
    {
    }

    /// <summary>
    /// The public constructor passes a factory that creates a default context; this overload lets
    /// internal callers supply their own.
    /// </summary>
    internal FendezaDeviceStore(Func<FendezaAppContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Gets one materialized snapshot of stored devices.
    /// </summary>
    public async Task<IReadOnlyList<FendezaDevice>> GetDevicesSnapshotAsync()
    {
        using var context = _contextFactory();
        // Rows are read without tracking and then cloned and merged in memory, so nothing done to
        // the snapshot reaches the database.
        var devices = await context.FendezaDevices
            .AsNoTracking()
            .ToListAsync();

        // Duplicates are collapsed only in the returned list; stored rows are unchanged.
        return CollapseDuplicateSerialDevices(devices);
    }

    /// <summary>
    /// Inserts or updates one device record by its primary key.
    /// </summary>
    public async Task<bool> UpsertDeviceAsync(FendezaDevice source)
    {
        // Returns false without opening a context for null input, or when the id or the serial is
        // blank after normalizing.
        if (source is null)
        {
            return false;
        }

        var normalizedId = NormalizeRecordId(source.Id);
        var normalizedSerial = NormalizeSerial(source.SerialNumber);
        if (normalizedId is null || normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        // The whole table is loaded so that the id and serial lookups use exact ordinal comparison
        // in memory and can see every duplicate.
        var devices = await context.FendezaDevices.ToListAsync();
        var target = devices.FirstOrDefault(device => string.Equals(device.Id, normalizedId, StringComparison.Ordinal));
        var isExistingById = target is not null;

        var serialMatches = devices.Where(device => string.Equals(device.SerialNumber, normalizedSerial, StringComparison.Ordinal)).ToList();
        // An id match wins. Only when no row has this id is the best row sharing the serial
        // adopted, so a row first saved under a placeholder id is found by its serial.
        if (target is null && serialMatches.Count > 0)
        {
            target = SelectPrimaryDevice(serialMatches, normalizedSerial);
        }

        if (target is null)
        {
            target = new FendezaDevice { Id = normalizedId };
            context.FendezaDevices.Add(target);
        }
        else
        {
            // Every other row carrying the incoming serial is folded into the target and deleted.
            // This also happens when the target was found by id and holds a different serial.
            foreach (var duplicate in serialMatches)
            {
                if (ReferenceEquals(duplicate, target))
                {
                    continue;
                }

                MergeDuplicateDeviceData(target, duplicate);
                context.FendezaDevices.Remove(duplicate);
            }
        }

        // Three outcomes for the id. A row found by id keeps its id. A row adopted by serial whose
        // id is the placeholder or debug id for this serial is swapped for a copy under the new
        // id. A row adopted by serial that has some other real id keeps that id and is updated in
        // place.
        if (isExistingById || string.IsNullOrWhiteSpace(target.Id))
        {
            target.Id = normalizedId;
        }
        else if (IsSyntheticRecordId(target.Id, normalizedSerial) && !string.Equals(target.Id, normalizedId, StringComparison.Ordinal))
        {
            // The result is reassigned because the copy, not the removed original, must receive
            // the field values written below.
            target = ReplaceTrackedDevice(context, devices, target, normalizedId);
        }

        // From here the source overwrites every field instead of merging, so a null LED color or
        // dimming in the source clears the stored value, and a null name becomes empty.
        target.SerialNumber = normalizedSerial;
        target.Name = (source.Name ?? string.Empty).Trim();
        target.AssociatedDisplayId = NormalizeDisplayId(source.AssociatedDisplayId);
        target.AssociatedDisplayName = NormalizeDisplayName(source.AssociatedDisplayName);
        target.IsConnected = source.IsConnected;
        target.IsEnabled = source.IsEnabled;
        target.IsLedEnabled = source.IsLedEnabled;
        target.LedColor = NormalizeOptionalLedHex(source.LedColor);
        // Dimming is clamped, so 140 is stored as 100 and -5 as 0; null stays null.
        target.LedDimmingPercent = NormalizeOptionalDimmingPercent(source.LedDimmingPercent);
        target.RotationM11 = source.RotationM11;
        target.RotationM12 = source.RotationM12;
        target.RotationM13 = source.RotationM13;
        target.RotationM21 = source.RotationM21;
        target.RotationM22 = source.RotationM22;
        target.RotationM23 = source.RotationM23;
        target.RotationM31 = source.RotationM31;
        target.RotationM32 = source.RotationM32;
        target.RotationM33 = source.RotationM33;

        // A single SaveChangesAsync call commits the insert or update, the duplicate deletions and
        // any id swap.
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Reconciles the physical connection state with durable storage.
    /// </summary>
    public async Task<bool> ReconcileConnectionSnapshotAsync(IReadOnlyDictionary<string, string> connectedDevicesById)
    {
        using var context = _contextFactory();
        var devices = await context.FendezaDevices.ToListAsync();
        // Keys and values are normalized and entries with a blank id or serial are dropped. Ids
        // that differ only by case collapse into one entry whose serial comes from the last
        // occurrence, so {"a":"S1","A":"S2"} becomes "a" → "S2".
        var normalizedConnected = connectedDevicesById
            .Select(entry => new
            {
                Id = NormalizeRecordId(entry.Key),
                Serial = NormalizeSerial(entry.Value),
            })
            .Where(entry => entry.Id is not null && entry.Serial is not null)
            .GroupBy(entry => entry.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Serial!,
                StringComparer.OrdinalIgnoreCase);
        // Records whether anything changed, so that an already consistent table is not written.
        var hasChanges = false;

        foreach (var connectedDevice in normalizedConnected)
        {
            // Uses the same lookup order as UpsertDeviceAsync: exact id first, then the best row
            // sharing the serial.
            var target = devices.FirstOrDefault(existing => string.Equals(existing.Id, connectedDevice.Key, StringComparison.Ordinal));
            var serialMatches = devices.Where(existing => string.Equals(existing.SerialNumber, connectedDevice.Value, StringComparison.Ordinal)).ToList();

            if (target is null && serialMatches.Count > 0)
            {
                target = SelectPrimaryDevice(serialMatches, connectedDevice.Value);
            }

            if (target is null)
            {
                // An unknown connected device gets a new row that is connected and enabled. It is
                // also added to the local list so that later iterations and the second pass see
                // it.
                target = new FendezaDevice
                {
                    Id = connectedDevice.Key,
                    Name = string.Empty,
                    SerialNumber = connectedDevice.Value,
                    IsConnected = true,
                    IsEnabled = true,
                };
                context.FendezaDevices.Add(target);
                devices.Add(target);
                hasChanges = true;
                continue;
            }

            // Duplicates are removed from both the context and the local list, so the second pass
            // does not touch deleted rows.
            foreach (var duplicate in serialMatches)
            {
                if (ReferenceEquals(duplicate, target))
                {
                    continue;
                }

                MergeDuplicateDeviceData(target, duplicate);
                context.FendezaDevices.Remove(duplicate);
                devices.Remove(duplicate);
                hasChanges = true;
            }

            // Unlike UpsertDeviceAsync, any id mismatch replaces the row, not only a synthetic id,
            // so the stored id becomes the connected id.
            if (!string.Equals(target.Id, connectedDevice.Key, StringComparison.Ordinal))
            {
                target = ReplaceTrackedDevice(context, devices, target, connectedDevice.Key);
                hasChanges = true;
            }

            if (!string.Equals(target.SerialNumber, connectedDevice.Value, StringComparison.Ordinal))
            {
                target.SerialNumber = connectedDevice.Value;
                hasChanges = true;
            }

            if (!target.IsConnected)
            {
                target.IsConnected = true;
                hasChanges = true;
            }

            // Only an unset enabled state becomes true; a stored false is kept.
            if (!target.IsEnabled.HasValue)
            {
                target.IsEnabled = true;
                hasChanges = true;
            }
        }

        // Second pass: each remaining row's IsConnected is set to whether its id is in the
        // connected set. Rows without a usable serial and rows under the debug id for their serial
        // are skipped, so their state stays as stored.
        foreach (var storedDevice in devices)
        {
            var normalizedSerial = NormalizeSerial(storedDevice.SerialNumber);
            if (normalizedSerial is null)
            {
                continue;
            }

            if (IsDebugRecordId(storedDevice.Id, normalizedSerial))
            {
                continue;
            }

            var normalizedId = NormalizeRecordId(storedDevice.Id);
            // The lookup ignores case because the dictionary was built with OrdinalIgnoreCase. A
            // row "x1" counts as connected when "X1" was reported.
            var shouldBeConnected = normalizedId is not null && normalizedConnected.ContainsKey(normalizedId);
            if (storedDevice.IsConnected == shouldBeConnected)
            {
                continue;
            }

            storedDevice.IsConnected = shouldBeConnected;
            hasChanges = true;
        }

        // False means nothing was saved because storage already matched; true means a save ran.
        if (!hasChanges)
        {
            return false;
        }

        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Deletes the row that matches the supplied record id.
    /// </summary>
    public async Task<bool> DeleteDeviceByIdAsync(string id)
    {
        // Only a blank id returns false. A missing row returns true, because there is nothing left
        // to delete.
        var normalizedId = NormalizeRecordId(id);
        if (normalizedId is null)
        {
            return false;
        }

        using var context = _contextFactory();
        // This filter runs in the database query, unlike the serial lookups, which filter in
        // memory.
        var target = await context.FendezaDevices.FirstOrDefaultAsync(device => device.Id == normalizedId);
        if (target is null)
        {
            return true;
        }

        context.FendezaDevices.Remove(target);
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Updates the name saved for the specified serial number, inserting a new record when needed.
    /// </summary>
    public async Task<bool> UpdateDeviceNameAsync(string serialNumber, string name)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        // FindBySerialAsync also marks duplicate rows for deletion, and the save below commits
        // those deletions together with the name.
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            // An unknown serial gets a disconnected row under its placeholder id. The other
            // serial-based update methods below create rows the same way.
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        target.Name = (name ?? string.Empty).Trim();
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Gets the stored custom device name for one serial number.
    /// </summary>
    public async Task<string?> GetDeviceNameAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return null;
        }

        using var context = _contextFactory();
        var device = await FindBySerialAsync(context, normalizedSerial);
        // Returns null both for a blank or unknown serial and for a row whose name is null; a row
        // with a cleared name returns an empty string.
        return device?.Name;
    }

    /// <summary>
    /// Updates the stored rotation matrix for one serial number.
    /// </summary>
    public async Task<bool> UpdateRotationMatrixAsync(string serialNumber, RotationMatrix3x3 rotationMatrix)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        // The matrix goes through the entity's own setter rather than the nine rotation fields set
        // directly in UpsertDeviceAsync.
        target.SetRotationMatrix(rotationMatrix);
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Resets all saved settings for one serial number back to their defaults.
    /// </summary>
    public async Task<bool> ResetDeviceSettingsAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        var defaultLedSettings = LedSettings.Default;

        // IsEnabled is set to false rather than null, so GetIsEnabledAsync then returns false even
        // for a connected device instead of falling back to IsConnected.
        target.Name = string.Empty;
        target.AssociatedDisplayId = null;
        target.AssociatedDisplayName = null;
        target.IsEnabled = false;
        target.IsLedEnabled = defaultLedSettings.IsLedEnabled;
        target.LedColor = defaultLedSettings.LedColorHex;
        target.LedDimmingPercent = defaultLedSettings.LedDimmingPercent;
        target.ClearRotationMatrix();

        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Deletes all rows that match the supplied serial number.
    /// </summary>
    public async Task<bool> DeleteDeviceAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        // Removes every row whose serial matches exactly, whatever its id, including placeholder
        // and debug rows. It returns true when none exist.
        var devices = (await context.FendezaDevices.ToListAsync())
            .Where(device => string.Equals(device.SerialNumber, normalizedSerial, StringComparison.Ordinal))
            .ToList();

        if (devices.Count == 0)
        {
            return true;
        }

        context.FendezaDevices.RemoveRange(devices);
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Updates the stored display association for one serial number.
    /// </summary>
    public async Task<bool> UpdateAssociatedDisplayAsync(string serialNumber, string? associatedDisplayId, string? associatedDisplayName)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        var normalizedDisplayId = NormalizeDisplayId(associatedDisplayId);
        target.AssociatedDisplayId = normalizedDisplayId;
        // The display name is kept only alongside a non-blank display id. A call with (" ",
        // "Monitor") clears both fields.
        target.AssociatedDisplayName = normalizedDisplayId is null ? null : NormalizeDisplayName(associatedDisplayName);
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Updates the stored display association for one serial number.
    /// </summary>
    public Task<bool> UpdateAssociatedDisplayIdAsync(string serialNumber, string? associatedDisplayId)
    {
        // Passes a null name, so the stored display name is cleared, or taken from nothing,
        // whenever the id is set.
        return UpdateAssociatedDisplayAsync(serialNumber, associatedDisplayId, null);
    }

    /// <summary>
    /// Updates the stored software enabled-state for one serial number.
    /// </summary>
    public async Task<bool> UpdateIsEnabledAsync(string serialNumber, bool isEnabled)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        // An explicit value here overrides the connection-based fallback in GetIsEnabledAsync.
        target.IsEnabled = isEnabled;
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Updates the stored LED settings for one serial number.
    /// </summary>
    public async Task<bool> UpdateLedSettingsAsync(string serialNumber, LedSettings settings)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var target = await FindBySerialAsync(context, normalizedSerial);

        if (target is null)
        {
            target = new FendezaDevice
            {
                Id = CreatePlaceholderRecordId(normalizedSerial),
                Name = string.Empty,
                SerialNumber = normalizedSerial,
                IsConnected = false,
            };
            context.FendezaDevices.Add(target);
        }

        // The color is passed through NormalizeLedHex and the dimming is clamped to 0–100 before
        // storing, so 250 is saved as 100.
        var normalizedSettings = NormalizeLedSettings(settings);
        target.IsLedEnabled = normalizedSettings.IsLedEnabled;
        target.LedColor = normalizedSettings.LedColorHex;
        target.LedDimmingPercent = normalizedSettings.LedDimmingPercent;
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Gets the display association saved for one serial number.
    /// </summary>
    public async Task<AssociatedDisplayInfo> GetAssociatedDisplayAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            // Returns the default value for a blank or unknown serial.
            return default;
        }

        using var context = _contextFactory();
        var device = await FindBySerialAsync(context, normalizedSerial);
        if (device is null)
        {
            return default;
        }

        // Values are normalized again on read, so stored values with surrounding whitespace come
        // back trimmed and blank ones come back as null.
        return new AssociatedDisplayInfo(
            NormalizeDisplayId(device.AssociatedDisplayId),
            NormalizeDisplayName(device.AssociatedDisplayName));
    }

    /// <summary>
    /// Gets the display association saved for one serial number.
    /// </summary>
    public async Task<string?> GetAssociatedDisplayIdAsync(string serialNumber)
    {
        var associatedDisplay = await GetAssociatedDisplayAsync(serialNumber);
        return associatedDisplay.Id;
    }

    /// <summary>
    /// Gets the stored LED settings for one serial number.
    /// </summary>
    public async Task<LedSettings> GetLedSettingsAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return LedSettings.Default;
        }

        using var context = _contextFactory();
        var device = await FindBySerialAsync(context, normalizedSerial);
        if (device is null)
        {
            return LedSettings.Default;
        }

        // Null columns fall back one field at a time, so a stored color with a null dimming yields
        // that color with the default dimming.
        var ledSettings = new LedSettings(
            device.IsLedEnabled ?? LedSettings.Default.IsLedEnabled,
            device.LedColor ?? LedSettings.Default.LedColorHex,
            device.LedDimmingPercent ?? LedSettings.Default.LedDimmingPercent);

        return NormalizeLedSettings(ledSettings);
    }

    /// <summary>
    /// Gets the stored software enabled-state for one serial number.
    /// </summary>
    public async Task<bool> GetIsEnabledAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return false;
        }

        using var context = _contextFactory();
        var device = await FindBySerialAsync(context, normalizedSerial);
        if (device is null)
        {
            return false;
        }

        // An unset enabled state falls back to the connection state: a connected device that was
        // never toggled reads as enabled.
        return device.IsEnabled ?? device.IsConnected;
    }

    /// <summary>
    /// Gets the rotation matrix saved for one serial number.
    /// </summary>
    public async Task<RotationMatrix3x3?> GetRotationMatrixAsync(string serialNumber)
    {
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedSerial is null)
        {
            return null;
        }

        using var context = _contextFactory();
        var device = await FindBySerialAsync(context, normalizedSerial);
        if (device is null)
        {
            return null;
        }

        // Returns null when the row holds no matrix that TryGetRotationMatrix accepts.
        return device.TryGetRotationMatrix(out var rotationMatrix) ? rotationMatrix : null;
    }

    private static string? NormalizeSerial(string? serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return null;
        }

        // NUL characters are removed before trimming, so " AB12\0\0" becomes "AB12". A serial made
        // only of NULs passes the first check, because NUL is not whitespace, and is caught by the
        // second.
        var trimmed = serialNumber.Replace("\0", string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static string? NormalizeDisplayId(string? displayId)
    {
        return string.IsNullOrWhiteSpace(displayId) ? null : displayId.Trim();
    }

    private static string? NormalizeDisplayName(string? displayName)
    {
        return string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
    }

    /// <summary>
    /// Ids are only trimmed, and their case is kept.
    /// </summary>
    private static string? NormalizeRecordId(string? id)
    {
        return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
    }

    /// <summary>
    /// Builds one deterministic placeholder identifier for a serial-keyed record.
    /// </summary>
    public static string CreatePlaceholderRecordId(string serialNumber)
    {
        // No normalization happens here, so callers pass an already normalized serial to get the
        // id that the Is… checks compare against.
        return PlaceholderRecordPrefix + serialNumber;
    }

    /// <summary>
    /// Builds one deterministic debug identifier for a serial-keyed record.
    /// </summary>
    public static string CreateDebugRecordId(string serialNumber)
    {
        return DebugRecordPrefix + serialNumber;
    }

    private static LedSettings NormalizeLedSettings(LedSettings settings)
    {
        var normalizedHex = NormalizeLedHex(settings.LedColorHex);
        // Clamping keeps dimming within 0–100: 130 becomes 100 and -1 becomes 0.
        var normalizedDimming = Math.Clamp(settings.LedDimmingPercent, 0, 100);
        return new LedSettings(settings.IsLedEnabled, normalizedHex, normalizedDimming);
    }

    private static string? NormalizeOptionalLedHex(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : NormalizeLedHex(value);
    }

    private static int? NormalizeOptionalDimmingPercent(int? value)
    {
        return value.HasValue ? Math.Clamp(value.Value, 0, 100) : null;
    }

    /// <summary>
    /// Loads every row, keeps those whose serial matches ordinally, picks the primary row, merges
    /// the others into it and marks them deleted. The deletions persist only if the caller saves;
    /// the getters never save, so for them the merge only shapes the returned row.
    /// </summary>
    private static async Task<FendezaDevice?> FindBySerialAsync(FendezaAppContext context, string serialNumber)
    {
        var matches = (await context.FendezaDevices.ToListAsync())
            .Where(d => string.Equals(d.SerialNumber, serialNumber, StringComparison.Ordinal))
            .ToList();

        if (matches.Count == 0)
        {
            return null;
        }

        var primary = SelectPrimaryDevice(matches, serialNumber);
        foreach (var duplicate in matches)
        {
            if (ReferenceEquals(duplicate, primary))
            {
                continue;
            }

            MergeDuplicateDeviceData(primary, duplicate);
            context.FendezaDevices.Remove(duplicate);
        }

        return primary;
    }

    /// <summary>
    /// Unlike FindBySerialAsync, the first row seen for each serial becomes the kept copy rather
    /// than the highest-scoring row. Later rows only fill its gaps, and serials are grouped
    /// ignoring case, so "ab1" and "AB1" collapse into one.
    /// </summary>
    private static IReadOnlyList<FendezaDevice> CollapseDuplicateSerialDevices(IEnumerable<FendezaDevice> devices)
    {
        var results = new List<FendezaDevice>();
        var serialIndex = new Dictionary<string, FendezaDevice>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in devices)
        {
            var normalizedSerial = NormalizeSerial(device.SerialNumber);
            if (normalizedSerial is null)
            {
                // Rows without a usable serial are not grouped; each one is returned as its own
                // clone.
                results.Add(CloneDevice(device));
                continue;
            }

            if (!serialIndex.TryGetValue(normalizedSerial, out var existing))
            {
                // The clone holds the normalized serial, so padded stored serials appear trimmed
                // in the snapshot.
                var clone = CloneDevice(device);
                clone.SerialNumber = normalizedSerial;
                serialIndex[normalizedSerial] = clone;
                results.Add(clone);
                continue;
            }

            MergeDuplicateDeviceData(existing, device);
        }

        return results;
    }

    private static FendezaDevice SelectPrimaryDevice(IReadOnlyList<FendezaDevice> devices, string serialNumber)
    {
        // OrderByDescending is a stable sort, so among equal scores the earliest row in the list
        // wins. First() would throw on an empty list, and every caller passes at least one row.
        return devices
            .OrderByDescending(device => GetDevicePreferenceScore(device, serialNumber))
            .First();
    }

    /// <summary>
    /// Weighted completeness score. A row with a real id that is disconnected but named scores 16+4
    /// = 20. A placeholder row that is connected and has a display id scores 8+2 = 10, so the first
    /// row is chosen.
    /// </summary>
    private static int GetDevicePreferenceScore(FendezaDevice device, string serialNumber)
    {
        var score = 0;

        if (!IsSyntheticRecordId(device.Id, serialNumber))
        {
            score += 16;
        }

        if (device.IsConnected)
        {
            score += 8;
        }

        if (!string.IsNullOrWhiteSpace(device.Name))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(device.AssociatedDisplayId))
        {
            score += 2;
        }

        if (device.IsEnabled.HasValue)
        {
            score++;
        }

        if (device.IsLedEnabled.HasValue)
        {
            score++;
        }

        if (!string.IsNullOrWhiteSpace(device.LedColor))
        {
            score++;
        }

        if (device.LedDimmingPercent.HasValue)
        {
            score++;
        }

        if (device.TryGetRotationMatrix(out _))
        {
            score++;
        }

        return score;
    }

    private static bool IsSyntheticRecordId(string? id, string serialNumber)
    {
        // Synthetic only relative to this serial: "serial:B7" is not synthetic when the serial is
        // "A1".
        return IsPlaceholderRecordId(id, serialNumber) || IsDebugRecordId(id, serialNumber);
    }

    /// <summary>
    /// Returns true when the supplied record id is the placeholder id derived from the serial number.
    /// </summary>
    public static bool IsPlaceholderRecordId(string? id, string serialNumber)
    {
        // Both values are normalized first, so an id with surrounding spaces still matches its
        // placeholder form.
        var normalizedId = NormalizeRecordId(id);
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedId is null || normalizedSerial is null)
        {
            return false;
        }

        return string.Equals(normalizedId, CreatePlaceholderRecordId(normalizedSerial), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when the supplied record id is the debug id derived from the serial number.
    /// </summary>
    public static bool IsDebugRecordId(string? id, string serialNumber)
    {
        var normalizedId = NormalizeRecordId(id);
        var normalizedSerial = NormalizeSerial(serialNumber);
        if (normalizedId is null || normalizedSerial is null)
        {
            return false;
        }

        return string.Equals(normalizedId, CreateDebugRecordId(normalizedSerial), StringComparison.Ordinal);
    }

    private static void MergeDuplicateDeviceData(FendezaDevice target, FendezaDevice source)
    {
        // Only fills blanks on the target and never overwrites a value it already has.
        if (string.IsNullOrWhiteSpace(target.Name) && !string.IsNullOrWhiteSpace(source.Name))
        {
            target.Name = source.Name.Trim();
        }

        // The display id and name are copied as a pair, so the target never gets a name belonging
        // to another display's id. A name alone is copied only when the target has an id but no
        // name.
        if (string.IsNullOrWhiteSpace(target.AssociatedDisplayId) && !string.IsNullOrWhiteSpace(source.AssociatedDisplayId))
        {
            target.AssociatedDisplayId = NormalizeDisplayId(source.AssociatedDisplayId);
            target.AssociatedDisplayName = NormalizeDisplayName(source.AssociatedDisplayName);
        }
        else if (string.IsNullOrWhiteSpace(target.AssociatedDisplayName) && !string.IsNullOrWhiteSpace(source.AssociatedDisplayName))
        {
            target.AssociatedDisplayName = NormalizeDisplayName(source.AssociatedDisplayName);
        }

        // Connected if either row is connected; the nullable fields take the source value only
        // where the target's value is null.
        target.IsConnected = target.IsConnected || source.IsConnected;
        target.IsEnabled ??= source.IsEnabled;
        target.IsLedEnabled ??= source.IsLedEnabled;
        target.LedColor ??= NormalizeOptionalLedHex(source.LedColor);
        target.LedDimmingPercent ??= NormalizeOptionalDimmingPercent(source.LedDimmingPercent);

        if (!target.TryGetRotationMatrix(out _)
            && source.TryGetRotationMatrix(out var rotationMatrix))
        {
            target.SetRotationMatrix(rotationMatrix);
        }
    }

    private static FendezaDevice CloneDevice(FendezaDevice source)
    {
        // Builds a new, untracked instance through FendezaDevice's copying constructor.
        return new FendezaDevice(source);
    }

    /// <summary>
    /// EF Core does not allow changing the key of a tracked entity, so the row is copied under the
    /// new id. The copy is added and the original removed, both committed on the caller's next
    /// save. For example, "serial:A1" becomes the same data under "usb-3".
    /// </summary>
    private static FendezaDevice ReplaceTrackedDevice(
        FendezaAppContext context,
        List<FendezaDevice> devices,
        FendezaDevice source,
        string newId)
    {
        var replacement = CloneDevice(source);
        replacement.Id = newId;

        context.FendezaDevices.Add(replacement);
        context.FendezaDevices.Remove(source);

        // Replacing the slot in the local list lets later lookups in the same pass find the copy.
        // When the original is not in the list, the copy is appended.
        var index = devices.IndexOf(source);
        if (index >= 0)
        {
            devices[index] = replacement;
        }
        else
        {
            devices.Add(replacement);
        }

        return replacement;
    }
}
