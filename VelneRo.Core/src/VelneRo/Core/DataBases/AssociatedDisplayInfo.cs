namespace VelneRo.Core.DataBases;

/// <summary>
/// The display a sensor is linked to; both members are null when no display is linked.
/// </summary>
public readonly struct AssociatedDisplayInfo
{
    public AssociatedDisplayInfo(string? id, string? name)
    {
        Id = id;
        Name = name;
    }

    public string? Id { get; }
    public string? Name { get; }
}
