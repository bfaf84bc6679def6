namespace VelneRo.Core.DataBases;

/// <summary>
/// A monitor's rotation in quarter turns, as stored with each detected monitor.
/// </summary>
public enum DisplayOrientation
{
    Orientation0,
    Orientation90,
    Orientation180,
    Orientation270,
}
