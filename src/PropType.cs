/// <summary>
/// The streamed prop shapes, numbered in the order CalriRenPropStream.OnCreate adds them.
/// </summary>
public enum PropType
{
    Cube = 0,
    Sphere = 1
}
