/*
 * Stores a device record keyed by Id: its serial number, the display it is tied to, enable and LED
 * settings, and a 3x3 rotation matrix kept as nine separate nullable number columns.
 * TryGetRotationMatrix, SetRotationMatrix and ClearRotationMatrix turn those nine columns into one
 * matrix value and back, so other code never reads the cells one at a time. The copy constructor
 * duplicates every stored value. AssociatedDisplay is marked NotMapped, so it is not stored and is
 * left for other code to fill.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using VelneRo.Core.Usb;

namespace VelneRo.Core.DataBases;

public class FendezaDevice
{
    public FendezaDevice() { }

    /// <summary>
    /// Copies each stored property but not AssociatedDisplay, so a copy starts with no display
    /// object attached even when the source has one.
    /// </summary>
    public FendezaDevice(FendezaDevice source)
    {
        Id = source.Id;
        Name = source.Name;
        SerialNumber = source.SerialNumber;
        AssociatedDisplayId = source.AssociatedDisplayId;
        AssociatedDisplayName = source.AssociatedDisplayName;
        IsConnected = source.IsConnected;
        IsEnabled = source.IsEnabled;
        IsLedEnabled = source.IsLedEnabled;
        LedColor = source.LedColor;
        LedDimmingPercent = source.LedDimmingPercent;
        RotationM11 = source.RotationM11;
        RotationM12 = source.RotationM12;
        RotationM13 = source.RotationM13;
        RotationM21 = source.RotationM21;
        RotationM22 = source.RotationM22;
        RotationM23 = source.RotationM23;
        RotationM31 = source.RotationM31;
        RotationM32 = source.RotationM32;
        RotationM33 = source.RotationM33;
    }

    /// <summary>
    /// Id, Name and SerialNumber have no initializer, so the parameterless constructor leaves them
    /// null until they are assigned.
    /// </summary>
    [Key]
    public string Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public string SerialNumber { get; set; }

    public string? AssociatedDisplayId
    {
        get;
        set;
    }

    public string? AssociatedDisplayName
    {
        get;
        set;
    }

    [NotMapped]
    public DetectedMonitor? AssociatedDisplay
    {
        get;
        set;
    }

    [Required]
    public bool IsConnected { get; set; }

    public bool? IsEnabled { get; set; }

    public bool? IsLedEnabled { get; set; }

    public string? LedColor { get; set; }

    public int? LedDimmingPercent { get; set; }

    /// <summary>
    /// The nine Rotation properties hold the matrix row by row. A matrix counts as present only
    /// when all nine have values.
    /// </summary>
    public double? RotationM11 { get; set; }

    public double? RotationM12 { get; set; }

    public double? RotationM13 { get; set; }

    public double? RotationM21 { get; set; }

    public double? RotationM22 { get; set; }

    public double? RotationM23 { get; set; }

    public double? RotationM31 { get; set; }

    public double? RotationM32 { get; set; }

    public double? RotationM33 { get; set; }

    /// <summary>
    /// Returns false with a default matrix if any one of the nine cells is null, for example after
    /// only some cells were written, so a partial matrix is never used.
    /// </summary>
    public bool TryGetRotationMatrix(out RotationMatrix3x3 rotationMatrix)
    {
        if (RotationM11.HasValue
            && RotationM12.HasValue
            && RotationM13.HasValue
            && RotationM21.HasValue
            && RotationM22.HasValue
            && RotationM23.HasValue
            && RotationM31.HasValue
            && RotationM32.HasValue
            && RotationM33.HasValue)
        {
            rotationMatrix = new RotationMatrix3x3(
                RotationM11.Value,
                RotationM12.Value,
                RotationM13.Value,
                RotationM21.Value,
                RotationM22.Value,
                RotationM23.Value,
                RotationM31.Value,
                RotationM32.Value,
                RotationM33.Value);
            return true;
        }

        rotationMatrix = default;
        return false;
    }

    /// <summary>
    /// Writes all nine cells together, so a later TryGetRotationMatrix call returns true with these
    /// values.
    /// </summary>
    public void SetRotationMatrix(RotationMatrix3x3 rotationMatrix)
    {
        RotationM11 = rotationMatrix.M11;
        RotationM12 = rotationMatrix.M12;
        RotationM13 = rotationMatrix.M13;
        RotationM21 = rotationMatrix.M21;
        RotationM22 = rotationMatrix.M22;
        RotationM23 = rotationMatrix.M23;
        RotationM31 = rotationMatrix.M31;
        RotationM32 = rotationMatrix.M32;
        RotationM33 = rotationMatrix.M33;
    }

    /// <summary>
    /// Nulls all nine cells, after which TryGetRotationMatrix returns false.
    /// </summary>
    public void ClearRotationMatrix()
    {
        RotationM11 = null;
        RotationM12 = null;
        RotationM13 = null;
        RotationM21 = null;
        RotationM22 = null;
        RotationM23 = null;
        RotationM31 = null;
        RotationM32 = null;
        RotationM33 = null;
    }
}
