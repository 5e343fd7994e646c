using UnityEngine;

/// <summary>
/// One motion message of an actor, as OscInputAsset.ParseMotionData reads it.
/// </summary>
public class MotionData
{
    public string targetActorName;
    // 12 bytes of hip position, then 16 bytes for each bone of BoneUtility.BoneList.
    public byte[] data;
    public float upperLegLength;
    public float lowerLegLength;
    public float hipToUpperLegLength;
    public Vector3 rootPosition;
    public float heightOffset;
}
