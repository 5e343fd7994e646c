using UnityEngine;

/// <summary>
/// One prop message, as OscInputAsset.ParsePropData reads it.
/// </summary>
public class PropData
{
    public int propType;
    public string propName;
    public Vector3 propPosition;
    public Quaternion propRotation;
    public Vector3 propScale;
}
