namespace VelneRo.Core.Display
{
    /// <summary>
    /// One connected display as the app lists it; RotationDegrees is 0, 90, 180 or 270.
    /// </summary>
    public sealed record ConnectedDisplayInfo(
        string Id,
        string Name,
        int ResolutionX,
        int ResolutionY,
        int RotationDegrees,
        bool IsInternal);
}
