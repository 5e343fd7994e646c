using UnityEngine;

namespace CalriRen.Core
{
    /// <summary>
    /// Leg measures taken on an animator's bones, in world space. A missing bone gives 0.
    /// </summary>
    public static class MotionCalculator
    {
        public static float CalculateUpperLegLength(Animator animator)
        {
            return Distance(animator, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg);
        }

        public static float CalculateLowerLegLength(Animator animator)
        {
            return Distance(animator, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot);
        }

        /// <summary>
        /// The vertical distance from Hips to the upper legs.
        /// </summary>
        public static float CalculateHipToUpperLegLength(Animator animator)
        {
            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            Transform upperLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            if (hips == null || upperLeg == null) return 0f;

            return Mathf.Abs(hips.position.y - upperLeg.position.y);
        }

        /// <summary>
        /// How far the hips must rise for the lowest foot to stand on groundHeight; negative when it
        /// is above the ground. 0 without feet.
        /// </summary>
        public static float CalculateHipHeightOffset(Animator animator, float groundHeight)
        {
            Transform leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            if (leftFoot == null && rightFoot == null) return 0f;

            float lowest = Mathf.Min(
                leftFoot != null ? leftFoot.position.y : float.MaxValue,
                rightFoot != null ? rightFoot.position.y : float.MaxValue);
            return groundHeight - lowest;
        }

        private static float Distance(Animator animator, HumanBodyBones from, HumanBodyBones to)
        {
            Transform a = animator.GetBoneTransform(from);
            Transform b = animator.GetBoneTransform(to);
            if (a == null || b == null) return 0f;

            return Vector3.Distance(a.position, b.position);
        }
    }
}
