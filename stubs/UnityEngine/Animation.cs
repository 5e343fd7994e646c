// Stand-in for the Unity engine's humanoid animation types (Animator, Avatar, AvatarBuilder,
// HumanDescription, HumanBodyBones), written for this project's build and tests: the engine does
// not run here. Bones are bound by name, as the avatar's description gives them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        Avatar _avatar;
        readonly List<(Transform bone, Vector3 position, Quaternion rotation, Vector3 scale)> defaults = new();

        /// <summary>Setting the avatar binds it: the local transforms under the animator become the
        /// default values that WriteDefaultValues writes back.</summary>
        public Avatar avatar
        {
            get => _avatar;
            set
            {
                _avatar = value;
                defaults.Clear();
                Bind(transform);
            }
        }

        void Bind(Transform bone)
        {
            defaults.Add((bone, bone.localPosition, bone.localRotation, bone.localScale));
            for (int i = 0; i < bone.childCount; i++) Bind(bone.GetChild(i));
        }

        public void WriteDefaultValues()
        {
            foreach (var (bone, position, rotation, scale) in defaults)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
                bone.localScale = scale;
            }
        }

        /// <summary>The transform under this animator named by the avatar's entry for the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (_avatar == null) return null;
            var humanName = humanBoneId.ToString();
            foreach (var bone in _avatar.humanDescription.human)
            {
                if (bone.humanName == humanName) return FindByName(transform, bone.boneName);
            }
            return null;
        }

        static Transform FindByName(Transform root, string boneName)
        {
            if (root.name == boneName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindByName(root.GetChild(i), boneName);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Avatar : Object
    {
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// Nothing is checked here. Unity validates the description and gives an avatar that is not
        /// valid when required bones such as hips, legs or head are missing. This stub returns a
        /// working avatar whatever bones are listed.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription) =>
            new Avatar { name = go.name, humanDescription = humanDescription };
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
        public HumanLimit limit;
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }
}
