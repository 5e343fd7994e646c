/*
 * Builds a test humanoid from a fixed bone table. Build creates one GameObject for each table
 * entry that is not excluded and hangs it on its nearest kept ancestor. AddSkeleton then records
 * the finished hierarchy. Build adds an Animator whose human avatar maps each bone to its
 * GameObject by name, and registers a CharacterAsset in the opened scene.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Warudo.Core;
using Warudo.Plugins.Core.Assets.Character;

/// <summary>
/// A small humanoid character in the opened scene: named bones in a T-pose, 1 m hips, legs of
/// 0.1 + 0.4 + 0.4 m, no fingers, and a human avatar on its animator. Bones named in without are
/// left out, their children hung on the nearest bone above.
/// </summary>
public static class Humanoid
{
    /// <summary>
    /// Each entry's parent comes earlier in the table, because Build looks the parent up in its
    /// dictionary. LastBone marks the root. Offsets are local, so the left foot sits at (-0.1, 0.1,
    /// 0) and its toes at (-0.1, 0.05, 0.1).
    /// </summary>
    static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 offset)[] Skeleton =
    {
        (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0, 1f, 0)),
        (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.1f, 0)),
        (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0, -0.4f, 0)),
        (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0, -0.4f, 0)),
        (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, new Vector3(0, -0.05f, 0.1f)),
        (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.1f, 0)),
        (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0, -0.4f, 0)),
        (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0, -0.4f, 0)),
        (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, new Vector3(0, -0.05f, 0.1f)),
        (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 0.1f, 0)),
        (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 0.15f, 0)),
        (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0, 0.15f, 0)),
        (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0, 0.15f, 0)),
        (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 0.1f, 0)),
        (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, new Vector3(-0.05f, 0.1f, 0)),
        (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, new Vector3(-0.1f, 0, 0)),
        (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.25f, 0, 0)),
        (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0, 0)),
        (HumanBodyBones.RightShoulder, HumanBodyBones.UpperChest, new Vector3(0.05f, 0.1f, 0)),
        (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, new Vector3(0.1f, 0, 0)),
        (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.25f, 0, 0)),
        (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.25f, 0, 0)),
    };

    public static CharacterAsset Build(params HumanBodyBones[] without)
    {
        var root = new GameObject("Humanoid");
        var bones = new Dictionary<HumanBodyBones, Transform>();
        foreach (var (bone, parent, offset) in Skeleton.Where(b => !without.Contains(b.bone)))
        {
            var p = parent;
            while (p != HumanBodyBones.LastBone && !bones.ContainsKey(p)) p = Skeleton.First(b => b.bone == p).parent;
            var t = new GameObject("J_" + bone).transform;
            // The parent is set before localPosition because setting a parent keeps the world
            // position. In the other order, the offset would end up as a world position.
            t.parent = p == HumanBodyBones.LastBone ? root.transform : bones[p];
            t.localPosition = offset;
            bones[bone] = t;
        }

        var skeleton = new List<SkeletonBone>();
        AddSkeleton(root.transform, skeleton);
        var animator = root.AddComponent<Animator>();
        animator.avatar = AvatarBuilder.BuildHumanAvatar(root, new HumanDescription
        {
            human = bones.Select(b => new HumanBone { humanName = b.Key.ToString(), boneName = b.Value.name }).ToArray(),
            skeleton = skeleton.ToArray()
        });

        var character = Context.OpenedScene.AddAsset<CharacterAsset>();
        character.Animator = animator;
        character.MainTransform = root.transform;
        character.Source = "humanoid";
        return character;
    }

    static void AddSkeleton(Transform bone, List<SkeletonBone> skeleton)
    {
        // Depth first, so the root and every parent are recorded before their children.
        skeleton.Add(new SkeletonBone { name = bone.name, position = bone.localPosition, rotation = bone.localRotation, scale = bone.localScale });
        for (int i = 0; i < bone.childCount; i++) AddSkeleton(bone.GetChild(i), skeleton);
    }
}
