/*
 * Exercises FendezaDeviceStore against a real SQLite file from TemporaryDatabase: saving, listing,
 * deleting and resetting rows, the per-serial getters and setters, and reconciling the USB
 * connection snapshot. Each test seeds rows, calls one store method, then reads the table back
 * with Rows, so the asserts check what was written rather than what the store returned.
 */
using VelneRo.Core.DataBases;
using VelneRo.Core.Usb;

namespace VelneRo.Core.Tests;

public class DeviceStoreTests
{
    private static readonly RotationMatrix3x3 Matrix = new(-1, 0, 0, 0, 0, 1, 0, 1, 0);

    [Fact]
    public async Task Saving_a_record_inserts_it_normalized_and_then_updates_it_by_id()
    {
        using var db = new TemporaryDatabase();

        // On insert the store trims each text field, drops the trailing NUL from the serial,
        // upper-cases the colour and adds '#', and clamps dimming from 150 down to 100.
        Assert.True(await db.Store.UpsertDeviceAsync(new FendezaDevice
        {
            Id = " dev1 ",
            SerialNumber = " SN1\0 ",
            Name = " Desk ",
            AssociatedDisplayId = " D1 ",
            LedColor = "ff8800",
            LedDimmingPercent = 150,
        }));
        FendezaDevice inserted = Assert.Single(db.Rows());
        Assert.Equal(("dev1", "SN1", "Desk", "D1", "#FF8800", 100),
            (inserted.Id, inserted.SerialNumber, inserted.Name, inserted.AssociatedDisplayId, inserted.LedColor, inserted.LedDimmingPercent));

        // A second save with the same Id updates that row instead of adding one, and fields left
        // unset here come back null, so an upsert overwrites the whole record rather than merging
        // into it.
        Assert.True(await db.Store.UpsertDeviceAsync(new FendezaDevice { Id = "dev1", SerialNumber = "SN1", Name = "Renamed", IsConnected = true }));
        FendezaDevice updated = Assert.Single(db.Rows());
        Assert.Equal("Renamed", updated.Name);
        Assert.True(updated.IsConnected);
        Assert.Null(updated.LedColor);
        Assert.Null(updated.AssociatedDisplayId);
    }

    [Fact]
    public async Task Saving_rejects_a_record_without_id_or_serial()
    {
        using var db = new TemporaryDatabase();

        // A blank Id, or a serial that is only NUL and space, makes the save return false and
        // write no row.
        Assert.False(await db.Store.UpsertDeviceAsync(new FendezaDevice { Id = " ", SerialNumber = "SN1", Name = "" }));
        Assert.False(await db.Store.UpsertDeviceAsync(new FendezaDevice { Id = "dev1", SerialNumber = "\0 ", Name = "" }));
        Assert.Empty(db.Rows());
    }

    [Fact]
    public async Task Saving_under_a_real_id_replaces_the_placeholder_row_of_that_serial()
    {
        using var db = new TemporaryDatabase();
        // Saving a name for an unknown serial creates a row whose Id comes from
        // CreatePlaceholderRecordId.
        await db.Store.UpdateDeviceNameAsync("SN1", "Desk");
        Assert.Equal(FendezaDeviceStore.CreatePlaceholderRecordId("SN1"), Assert.Single(db.Rows()).Id);

        // The placeholder row is replaced rather than joined: one row remains, now under the real
        // Id, and the name is kept.
        Assert.True(await db.Store.UpsertDeviceAsync(new FendezaDevice { Id = "container-1", SerialNumber = "SN1", Name = "Desk" }));

        FendezaDevice row = Assert.Single(db.Rows());
        Assert.Equal("container-1", row.Id);
        Assert.Equal("Desk", row.Name);
    }

    [Fact]
    public async Task Saving_reuses_the_best_row_of_the_serial_and_removes_its_duplicates()
    {
        using var db = new TemporaryDatabase();
        // Both rows carry SN1, one under a real Id with no name and one under a debug Id with a
        // name. The save under a third Id lands on the real-Id row, takes the new name, and the
        // debug row is removed.
        db.Add(
            new FendezaDevice { Id = "real", SerialNumber = "SN1", Name = "" },
            new FendezaDevice { Id = FendezaDeviceStore.CreateDebugRecordId("SN1"), SerialNumber = "SN1", Name = "Named", AssociatedDisplayId = "D1" });

        Assert.True(await db.Store.UpsertDeviceAsync(new FendezaDevice { Id = "other", SerialNumber = "SN1", Name = "Saved" }));

        FendezaDevice row = Assert.Single(db.Rows());
        Assert.Equal(("real", "Saved"), (row.Id, row.Name));
    }

    [Fact]
    public async Task The_listing_collapses_rows_that_share_a_serial()
    {
        using var db = new TemporaryDatabase();
        // Rows "a" and "b" differ only in case and a trailing space, so the listing treats them as
        // one device.
        db.Add(
            new FendezaDevice { Id = "a", SerialNumber = "sn1", Name = "" },
            new FendezaDevice { Id = "b", SerialNumber = "SN1 ", Name = "Named", IsConnected = true },
            new FendezaDevice { Id = "c", SerialNumber = "SN2", Name = "Other" });

        IReadOnlyList<FendezaDevice> devices = await db.Store.GetDevicesSnapshotAsync();

        Assert.Equal(2, devices.Count);
        // The merged entry keeps the serial as written in row "a" but takes the name and connected
        // flag from row "b".
        FendezaDevice merged = Assert.Single(devices, device => device.SerialNumber == "sn1");
        Assert.Equal("Named", merged.Name);
        Assert.True(merged.IsConnected);
        // Listing only reads: all three rows are still in the table.
        Assert.Equal(3, db.Rows().Count);
    }

    [Fact]
    public async Task Deleting_by_id_removes_one_row_and_by_serial_removes_every_row_of_it()
    {
        using var db = new TemporaryDatabase();
        db.Add(
            new FendezaDevice { Id = "a", SerialNumber = "SN1", Name = "" },
            new FendezaDevice { Id = FendezaDeviceStore.CreatePlaceholderRecordId("SN1"), SerialNumber = "SN1", Name = "" },
            new FendezaDevice { Id = "b", SerialNumber = "SN2", Name = "" });

        // Delete by id trims its argument; deleting "b" again still returns true with no row left,
        // and only a blank id gives false.
        Assert.True(await db.Store.DeleteDeviceByIdAsync(" b "));
        Assert.True(await db.Store.DeleteDeviceByIdAsync("b"));
        Assert.False(await db.Store.DeleteDeviceByIdAsync(" "));
        Assert.Equal(2, db.Rows().Count);

        // Delete by serial removes both the real row and the placeholder row of SN1.
        Assert.True(await db.Store.DeleteDeviceAsync("SN1"));
        Assert.Empty(db.Rows());
    }

    [Fact]
    public async Task Resetting_a_device_clears_its_settings_and_leaves_it_disabled()
    {
        using var db = new TemporaryDatabase();
        var device = new FendezaDevice
        {
            Id = "a", SerialNumber = "SN1", Name = "Desk", AssociatedDisplayId = "D1", AssociatedDisplayName = "Monitor",
            IsEnabled = true, IsLedEnabled = false, LedColor = "#112233", LedDimmingPercent = 5,
        };
        device.SetRotationMatrix(Matrix);
        db.Add(device);

        // Reset blanks the name and display link, disables the device, sets the LED back to on,
        // white and 100 percent, and clears the stored matrix.
        Assert.True(await db.Store.ResetDeviceSettingsAsync("SN1"));

        FendezaDevice row = Assert.Single(db.Rows());
        Assert.Equal(("", null, null, false), (row.Name, row.AssociatedDisplayId, row.AssociatedDisplayName, row.IsEnabled));
        Assert.Equal((true, "#FFFFFF", 100), (row.IsLedEnabled, row.LedColor, row.LedDimmingPercent));
        Assert.False(row.TryGetRotationMatrix(out _));
    }

    [Fact]
    public async Task A_name_saved_for_an_unknown_serial_lands_on_a_disconnected_placeholder_row()
    {
        using var db = new TemporaryDatabase();

        Assert.True(await db.Store.UpdateDeviceNameAsync(" SN1 ", " Desk "));

        Assert.Equal("Desk", await db.Store.GetDeviceNameAsync("SN1"));
        // An unknown serial reads back as null, not as an empty name.
        Assert.Null(await db.Store.GetDeviceNameAsync("SN2"));
        FendezaDevice row = Assert.Single(db.Rows());
        Assert.True(FendezaDeviceStore.IsPlaceholderRecordId(row.Id, "SN1"));
        Assert.False(row.IsConnected);
    }

    [Fact]
    public async Task Clearing_the_display_id_clears_its_name_too()
    {
        using var db = new TemporaryDatabase();

        await db.Store.UpdateAssociatedDisplayAsync("SN1", " D1 ", " Monitor ");
        AssociatedDisplayInfo linked = await db.Store.GetAssociatedDisplayAsync("SN1");
        Assert.Equal(("D1", "Monitor"), (linked.Id, linked.Name));

        // A blank display id clears the stored name as well, even though a name is passed.
        await db.Store.UpdateAssociatedDisplayAsync("SN1", " ", "Monitor");
        AssociatedDisplayInfo cleared = await db.Store.GetAssociatedDisplayAsync("SN1");
        Assert.Equal((null, null), (cleared.Id, cleared.Name));
    }

    [Fact]
    public async Task An_unset_enabled_state_falls_back_to_the_connection_state()
    {
        using var db = new TemporaryDatabase();
        db.Add(
            new FendezaDevice { Id = "a", SerialNumber = "SN1", Name = "", IsConnected = true },
            new FendezaDevice { Id = "b", SerialNumber = "SN2", Name = "", IsConnected = false });

        // With IsEnabled never set, the result follows IsConnected; a serial with no row reads
        // false.
        Assert.True(await db.Store.GetIsEnabledAsync("SN1"));
        Assert.False(await db.Store.GetIsEnabledAsync("SN2"));
        Assert.False(await db.Store.GetIsEnabledAsync("SN3"));

        // Once set explicitly, the stored value wins over the connection state.
        await db.Store.UpdateIsEnabledAsync("SN1", false);
        Assert.False(await db.Store.GetIsEnabledAsync("SN1"));
    }

    [Fact]
    public async Task Led_settings_are_stored_normalized_and_each_unset_field_takes_its_default()
    {
        using var db = new TemporaryDatabase();
        db.Add(new FendezaDevice { Id = "b", SerialNumber = "SN2", Name = "", LedColor = "#112233" });

        // The colour gains '#' and upper case, and 140 is clamped to 100.
        await db.Store.UpdateLedSettingsAsync("SN1", new LedSettings(false, " 00ff7f", 140));
        LedSettings saved = await db.Store.GetLedSettingsAsync("SN1");
        Assert.Equal((false, "#00FF7F", 100), (saved.IsLedEnabled, saved.LedColorHex, saved.LedDimmingPercent));

        // SN2 has only a colour stored, so enabled falls back to true and dimming to 100.
        LedSettings partial = await db.Store.GetLedSettingsAsync("SN2");
        Assert.Equal((true, "#112233", 100), (partial.IsLedEnabled, partial.LedColorHex, partial.LedDimmingPercent));

        LedSettings unknown = await db.Store.GetLedSettingsAsync("SN3");
        Assert.Equal(LedSettings.Default.LedColorHex, unknown.LedColorHex);
    }

    [Fact]
    public async Task Only_a_complete_rotation_matrix_counts()
    {
        using var db = new TemporaryDatabase();
        var partial = new FendezaDevice { Id = "a", SerialNumber = "SN1", Name = "" };
        partial.SetRotationMatrix(Matrix);
        // With one of the nine entries nulled, the getter returns null for the whole matrix rather
        // than a partial one.
        partial.RotationM33 = null;
        db.Add(partial);

        Assert.Null(await db.Store.GetRotationMatrixAsync("SN1"));

        Assert.True(await db.Store.UpdateRotationMatrixAsync("SN1", Matrix));
        RotationMatrix3x3? stored = await db.Store.GetRotationMatrixAsync("SN1");
        Assert.Equal(Matrix, stored);
    }

    [Fact]
    public async Task Reconciling_the_usb_snapshot_marks_rows_connected_or_disconnected()
    {
        using var db = new TemporaryDatabase();
        db.Add(
            new FendezaDevice { Id = FendezaDeviceStore.CreatePlaceholderRecordId("SN1"), SerialNumber = "SN1", Name = "Desk" },
            new FendezaDevice { Id = FendezaDeviceStore.CreateDebugRecordId("SN3"), SerialNumber = "SN3", Name = "", IsConnected = true },
            new FendezaDevice { Id = "c9", SerialNumber = "SN9", Name = "", IsConnected = true, IsEnabled = false });
        // The snapshot maps container id to serial; the key " c1 " is trimmed and the blank key is
        // skipped, so SN4 gets no row.
        var snapshot = new Dictionary<string, string> { [" c1 "] = "SN1", ["c2"] = "SN2", [" "] = "SN4" };

        Assert.True(await db.Store.ReconcileConnectionSnapshotAsync(snapshot));

        // The SN1 placeholder is re-keyed to c1 and keeps its name, and SN2 gets a new row c2,
        // both connected and enabled; c9 is missing from the snapshot and is marked disconnected,
        // while the debug row for SN3 stays connected though it is missing too.
        Dictionary<string, FendezaDevice> rows = db.Rows().ToDictionary(row => row.Id);
        Assert.Equal(["c1", "c2", "c9", "debug:SN3"], rows.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(("Desk", true, true), (rows["c1"].Name, rows["c1"].IsConnected, rows["c1"].IsEnabled));
        Assert.Equal(("SN2", true, true), (rows["c2"].SerialNumber, rows["c2"].IsConnected, rows["c2"].IsEnabled));
        Assert.Equal((false, false), (rows["c9"].IsConnected, rows["c9"].IsEnabled));
        Assert.True(rows["debug:SN3"].IsConnected);

        // Applying the same snapshot again returns false, since nothing is left to change.
        Assert.False(await db.Store.ReconcileConnectionSnapshotAsync(snapshot));
    }
}
