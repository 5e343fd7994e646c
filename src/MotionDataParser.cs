/*
 * Reads consecutive 4-byte floats from a byte buffer into Unity rotation and position values,
 * advancing the caller's offset by ref so successive reads walk one buffer.
 */
using System;
using UnityEngine;

public class MotionDataParser
{
    /// <summary>
    /// Consumes 16 bytes; an offset of 8 ends at 24.
    /// </summary>
    public static Quaternion ReadBoneRotation(byte[] data, ref int offset)
    {
        float qw = BitConverter.ToSingle(data, offset);
        offset += 4;
        float qx = BitConverter.ToSingle(data, offset);
        offset += 4;
        float qy = BitConverter.ToSingle(data, offset);
        offset += 4;
        float qz = BitConverter.ToSingle(data, offset);
        offset += 4;

        // Components are stored in the order w, x, y, z.
        return new Quaternion(qx, qy, qz, qw);
    }

    /// <summary>
    /// Consumes 12 bytes; an offset of 24 ends at 36.
    /// </summary>
    public static Vector3 ReadHipPosition(byte[] data, ref int offset)
    {
        float x = BitConverter.ToSingle(data, offset);
        offset += 4;
        float y = BitConverter.ToSingle(data, offset);
        offset += 4;
        float z = BitConverter.ToSingle(data, offset);
        offset += 4;

        return new Vector3(x, y, z);
    }
}
