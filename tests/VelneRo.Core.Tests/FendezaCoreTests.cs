/*
 * Tests helper logic of FendezaCore, DeviceIdentifier, FendezaDeviceCommunicator and
 * AppDiagnostics: merging known serials, building the connection snapshot, identifier equality,
 * rejecting bad LED colours and formatting log entries. The last test also writes a real entry to
 * the current log file.
 */
using VelneRo.Core.DataBases;
using VelneRo.Core.Diagnostics;
using VelneRo.Core.Usb;

namespace VelneRo.Core.Tests;

public class FendezaCoreTests
{
    [Fact]
    public void Known_serials_list_connected_ones_first_then_stored_ones_once_each()
    {
        // Connected serials come first, trimmed, with blanks dropped and case-insensitive
        // duplicates keeping the first spelling; stored rows then add only unseen serials, so SN2
        // matches "sn2" and the null serial is skipped.
        IReadOnlyList<string> merged = FendezaCore.MergeKnownFendezaSerialNumbers(
            ["SN1", " sn2 ", " ", "sn1"],
            [
                new FendezaDevice { Id = "a", SerialNumber = "SN2", Name = "" },
                new FendezaDevice { Id = "b", SerialNumber = "SN3", Name = "" },
                new FendezaDevice { Id = "c", SerialNumber = null!, Name = "" },
            ]);

        Assert.Equal(["SN1", "sn2", "SN3"], merged);
    }

    [Fact]
    public void The_connection_snapshot_is_keyed_by_container_id_and_skips_blank_serials()
    {
        Guid first = Guid.NewGuid();
        Guid second = Guid.NewGuid();

        // Keys are the upper-case container id; the later entry for the same container replaces
        // the earlier one with its trimmed serial, and the blank serial adds nothing.
        IReadOnlyDictionary<string, string> snapshot = FendezaCore.BuildConnectedDeviceSnapshot(
        [
            new DeviceIdentifier { containerId = first, serialNumber = "SN1" },
            new DeviceIdentifier { containerId = second, serialNumber = " " },
            new DeviceIdentifier { containerId = first, serialNumber = " SN5 " },
        ]);

        Assert.Equal("SN5", Assert.Single(snapshot).Value);
        Assert.True(snapshot.ContainsKey(first.ToString().ToUpperInvariant()));
    }

    [Fact]
    public void A_sensor_identifier_without_a_serial_matches_no_other()
    {
        // Equality goes by serial alone, ignoring the hid id, and an identifier with no serial
        // equals none.
        var withoutSerial = new DeviceIdentifier { hidDeviceId = "hid" };
        Assert.False(withoutSerial.Equals(new DeviceIdentifier { serialNumber = "SN1" }));
        Assert.True(new DeviceIdentifier { serialNumber = "SN1" }.Equals(new DeviceIdentifier { serialNumber = "SN1", hidDeviceId = "other" }));
    }

    [Fact]
    public async Task Led_settings_with_a_colour_that_does_not_parse_are_not_sent()
    {
        // A non-hex digit or a four-character value fails to parse, so the call returns false.
        Assert.False(await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync("SN1", new LedSettings(true, "#12345G", 50)));
        Assert.False(await FendezaDeviceCommunicator.ApplySensorLedSettingsAsync("SN1", new LedSettings(true, "#1234", 50)));
    }

    [Fact]
    public void A_log_entry_is_formatted_and_appended_to_the_day_file()
    {
        var timestamp = new DateTimeOffset(2025, 3, 2, 8, 30, 0, TimeSpan.Zero);
        // A blank source and message become "Unknown" and "(no message)", the timestamp is written
        // in round-trip form, and the exception text follows the first line.
        string entry = AppDiagnostics.FormatEntry(timestamp, DiagnosticLogLevel.Warning, " ", " ", new InvalidOperationException("boom"));
        Assert.StartsWith("2025-03-02T08:30:00.0000000+00:00 [Warning] [Unknown] (no message)" + Environment.NewLine, entry);
        Assert.Contains("InvalidOperationException: boom", entry);
        Assert.EndsWith(Path.Combine("FendezaApp", "logs", "velnero-20250302.log"), AppDiagnostics.BuildLogFilePath(Path.Combine("FendezaApp", "logs"), timestamp));

        // The fresh GUID makes the message unique, so the assertion cannot match an entry left by
        // an earlier run.
        string message = "entry " + Guid.NewGuid();
        AppDiagnostics.LogInfo(" Tests.Source ", message);

        Assert.Contains($"[Information] [Tests.Source] {message}", File.ReadAllText(AppDiagnostics.CurrentLogFilePath));
    }
}
