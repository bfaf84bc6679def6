using System.Globalization;
using VelneRo.Core.DataBases;

namespace VelneRo.Views;

/// <summary>
/// View binding target that shapes a device database row for list display.
/// </summary>
public sealed class DeviceRecordListItem
{
    /// <summary>
    /// Placeholder texts are passed in rather than looked up here, so the caller decides their
    /// wording and language.
    /// </summary>
    private readonly string _emptyDisplayName;
    private readonly string _noSerial;
    private readonly string _noId;
    private readonly string _secondaryTextFormat;

    /// <summary>
    /// Initializes a list item wrapper around a device database row.
    /// </summary>
    public DeviceRecordListItem(
        FendezaDevice record,
        string emptyDisplayName,
        string noSerial,
        string noId,
        string secondaryTextFormat)
    {
        Record = record;
        _emptyDisplayName = emptyDisplayName;
        _noSerial = noSerial;
        _noId = noId;
        _secondaryTextFormat = secondaryTextFormat;
    }

    /// <summary>
    /// Gets the underlying device row.
    /// </summary>
    public FendezaDevice Record { get; }

    /// <summary>
    /// Gets the primary display text for the device.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // Name wins, then serial, then the placeholder; whitespace-only values count as
            // missing and fall through.
            if (!string.IsNullOrWhiteSpace(Record.Name))
            {
                return Record.Name;
            }

            if (!string.IsNullOrWhiteSpace(Record.SerialNumber))
            {
                return Record.SerialNumber;
            }

            return _emptyDisplayName;
        }
    }

    /// <summary>
    /// Gets the secondary display text for the device.
    /// </summary>
    public string SecondaryText
    {
        get
        {
            // The format receives serial as {0} and id as {1}. Only null falls back here, so an
            // empty or blank serial prints as blank, unlike in DisplayName.
            return string.Format(
                CultureInfo.CurrentCulture,
                _secondaryTextFormat,
                Record.SerialNumber ?? _noSerial,
                Record.Id ?? _noId);
        }
    }
}
