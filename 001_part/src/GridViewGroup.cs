/// <summary>
/// Holds one group's name, the key GridViewGroupList looks groups up by.
/// </summary>
public class GridViewGroup
{
    public string Name { get; set; }
}
