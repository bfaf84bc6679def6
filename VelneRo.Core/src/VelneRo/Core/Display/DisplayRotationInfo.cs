namespace VelneRo.Core.Display
{
    /// <summary>
    /// A connected display's current rotation in degrees.
    /// </summary>
    public sealed record DisplayRotationInfo(string Id, string Name, int RotationDegrees);
}
