/*
 * Holds one display's identity, pixel resolution, orientation and connection and internal flags as
 * an entity keyed by Id, with both string properties starting empty rather than null.
 */
using System.ComponentModel.DataAnnotations;

namespace VelneRo.Core.DataBases;

public class DetectedMonitor
{
    [Key]
    public string Id { get; set; } = string.Empty;

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public int ResolutionX { get; set; }

    [Required]
    public int ResolutionY { get; set; }

    [Required]
    public DisplayOrientation CurrentOrientation { get; set; }

    [Required]
    public bool IsConnected { get; set; }

    [Required]
    public bool IsInternal { get; set; }
}
