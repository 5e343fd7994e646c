/*
 * Provides static helpers for humanoid skeletons described by a map from HumanBodyBones to
 * Transforms: counting which required bones are missing, finding Transforms by name, and relinking
 * bones into a standard parent chain. Name lookup is a case-insensitive depth-first search.
 * CreateBoneCache builds a lowercase-keyed dictionary from that same traversal, and
 * FindBoneWithCache reads it first and adds to it after a successful search. SetupBoneHierarchy
 * walks the child-to-parent table from GetBoneHierarchy. When a listed parent is absent from the
 * map, it falls back through TrySetAlternativeParent to the ordered table from
 * GetAlternativeBoneHierarchy.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace CalriRen.Core
{
    /// <summary>
    /// 骨骼相关的工具类，提供骨骼查找、缓存和层级结构管理功能
    /// </summary>
    public static class BoneUtility
    {
        /// <summary>
        /// 必需的骨骼列表（Unity标准人形骨骼的核心骨骼）
        /// </summary>
        public static readonly HumanBodyBones[] RequiredBones = new HumanBodyBones[] {
            HumanBodyBones.Hips,
            HumanBodyBones.Spine,
            HumanBodyBones.LeftUpperLeg,
            HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg,
            HumanBodyBones.RightLowerLeg,
            HumanBodyBones.RightFoot,
            HumanBodyBones.LeftUpperArm,
            HumanBodyBones.LeftLowerArm,
            HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm,
            HumanBodyBones.RightLowerArm,
            HumanBodyBones.RightHand,
            HumanBodyBones.Head
        };
        
        /// <summary>
        /// 完整的骨骼列表（包含所有支持的骨骼节点）
        /// </summary>
        public static readonly HumanBodyBones[] BoneList = new HumanBodyBones[] {
            HumanBodyBones.Hips,
            
            // 左腿骨骼
            HumanBodyBones.LeftUpperLeg,
            HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.LeftFoot,
            HumanBodyBones.LeftToes,
            
            // 右腿骨骼
            HumanBodyBones.RightUpperLeg,
            HumanBodyBones.RightLowerLeg,
            HumanBodyBones.RightFoot,
            HumanBodyBones.RightToes,
            
            // 躯干骨骼链
            HumanBodyBones.Spine,
            HumanBodyBones.Chest,
            HumanBodyBones.UpperChest,
            
            // 左臂骨骼
            HumanBodyBones.LeftShoulder,
            HumanBodyBones.LeftUpperArm,
            HumanBodyBones.LeftLowerArm,
            HumanBodyBones.LeftHand,
            
            // 颈部和头部骨骼
            HumanBodyBones.Neck,
            HumanBodyBones.Head,
            
            // 右臂骨骼
            HumanBodyBones.RightShoulder,
            HumanBodyBones.RightUpperArm,
            HumanBodyBones.RightLowerArm,
            HumanBodyBones.RightHand,
            
            // 左手手指骨骼
            HumanBodyBones.LeftThumbProximal,
            HumanBodyBones.LeftThumbIntermediate,
            HumanBodyBones.LeftThumbDistal,
            HumanBodyBones.LeftIndexProximal,
            HumanBodyBones.LeftIndexIntermediate,
            HumanBodyBones.LeftIndexDistal,
            HumanBodyBones.LeftMiddleProximal,
            HumanBodyBones.LeftMiddleIntermediate,
            HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingProximal,
            HumanBodyBones.LeftRingIntermediate,
            HumanBodyBones.LeftRingDistal,
            HumanBodyBones.LeftLittleProximal,
            HumanBodyBones.LeftLittleIntermediate,
            HumanBodyBones.LeftLittleDistal,
            
            // 右手手指骨骼
            HumanBodyBones.RightThumbProximal,
            HumanBodyBones.RightThumbIntermediate,
            HumanBodyBones.RightThumbDistal,
            HumanBodyBones.RightIndexProximal,
            HumanBodyBones.RightIndexIntermediate,
            HumanBodyBones.RightIndexDistal,
            HumanBodyBones.RightMiddleProximal,
            HumanBodyBones.RightMiddleIntermediate,
            HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingProximal,
            HumanBodyBones.RightRingIntermediate,
            HumanBodyBones.RightRingDistal,
            HumanBodyBones.RightLittleProximal,
            HumanBodyBones.RightLittleIntermediate,
            HumanBodyBones.RightLittleDistal
        };

        /// <summary>
        /// 验证必需骨骼的完整性
        /// </summary>
        /// <param name="boneCollection">骨骼集合字典</param>
        /// <returns>验证结果和缺失骨骼数量</returns>
        public static (bool isComplete, int missingCount) ValidateRequiredBones(Dictionary<HumanBodyBones, Transform> boneCollection)
        {
            // Only the 15 entries of RequiredBones are counted, so extra keys and optional bones
            // such as Chest, Neck or the fingers never affect the result.
            int missingCount = 0;
            
            foreach (var requiredBone in RequiredBones)
            {
                // A key mapped to null counts as missing too, and Unity's overloaded == also
                // treats a destroyed Transform as null. For example, a map lacking Head and
                // holding null for LeftFoot yields (false, 2).
                if (!boneCollection.ContainsKey(requiredBone) || boneCollection[requiredBone] == null)
                {
                    missingCount++;
                }
            }
            
            // isComplete is derived from missingCount, so the two values always agree; a map with
            // every required bone returns (true, 0).
            return (missingCount == 0, missingCount);
        }

        /// <summary>
        /// 通过名称遍历骨骼层次结构中查找骨骼的Transform引用
        /// </summary>
        /// <param name="root">要搜索的根Transform</param>
        /// <param name="boneName">骨骼名称</param>
        /// <returns>找到的骨骼Transform，如果未找到则返回null</returns>
        public static Transform FindBoneByName(Transform root, string boneName)
        {
            if (root == null || string.IsNullOrEmpty(boneName))
                return null;
                
            // The comparison is ordinal and case-insensitive, so "hips" matches a Transform named
            // "Hips". The root is tested before any child, which makes this a pre-order
            // depth-first search.
            if (root.name.Equals(boneName, StringComparison.OrdinalIgnoreCase))
                return root;
            
            // Each subtree is searched completely before the next sibling. When several Transforms
            // share the name, the first in that order is returned, even if a shallower match sits
            // in a later sibling's subtree.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindBoneByName(root.GetChild(i), boneName);
                if (result != null)
                    return result;
            }
            
            return null;
        }

        /// <summary>
        /// 创建骨骼名称到Transform的缓存查找表
        /// </summary>
        /// <param name="root">要扫描的根Transform</param>
        /// <returns>骨骼名称到Transform的映射字典</returns>
        public static Dictionary<string, Transform> CreateBoneCache(Transform root)
        {
            // The dictionary is always new, so a null root gives an empty cache rather than null.
            var cache = new Dictionary<string, Transform>();
            CacheBoneRecursive(root, cache);
            return cache;
        }

        /// <summary>
        /// 递归缓存骨骼信息
        /// </summary>
        private static void CacheBoneRecursive(Transform transform, Dictionary<string, Transform> cache)
        {
            if (transform == null) return;
            
            // Keys are lowercased with the invariant culture, the same way FindBoneWithCache
            // lowercases its query, so lookups ignore case.
            string boneName = transform.name.ToLowerInvariant();
            // The first Transform seen for a name is kept and later duplicates are ignored.
            // Because this walk uses the same pre-order as FindBoneByName, the cached entry
            // matches what a plain search would return instead of the last duplicate.
            if (!cache.ContainsKey(boneName))
            {
                cache[boneName] = transform;
            }

            // Children are added after their parent and in sibling order, mirroring
            // FindBoneByName's traversal.
            for (int i = 0; i < transform.childCount; i++)
            {
                CacheBoneRecursive(transform.GetChild(i), cache);
            }
        }

        /// <summary>
        /// 使用缓存查找骨骼
        /// </summary>
        /// <param name="root">根Transform</param>
        /// <param name="boneName">骨骼名称</param>
        /// <param name="cache">骨骼缓存字典</param>
        /// <returns>找到的骨骼Transform</returns>
        public static Transform FindBoneWithCache(Transform root, string boneName, Dictionary<string, Transform> cache)
        {
            // Invalid input returns null before the cache is read, so a null root yields null even
            // when the cache holds the name.
            if (string.IsNullOrEmpty(boneName) || root == null)
                return null;
            
            // For example, "LeftHand" and "LEFTHAND" both look up the key "lefthand".
            string key = boneName.ToLowerInvariant();
            // A null cache is allowed and goes straight to the full search. A hit is returned
            // without checking that it lies under root, so the result comes from whatever
            // hierarchy filled the cache.
            if (cache != null && cache.TryGetValue(key, out Transform cachedBone))
                return cachedBone;
            
            // 缓存未命中，执行传统搜索
            Transform result = FindBoneByName(root, boneName);
            
            // 将结果加入缓存
            if (result != null && cache != null)
            {
                // Only successful searches are stored, so a name that is not found is searched
                // again on every call.
                cache[key] = result;
            }
            
            return result;
        }

        /// <summary>
        /// 获取按层级排序的骨骼父子关系定义
        /// </summary>
        /// <returns>骨骼层级关系列表（子骨骼 -> 父骨骼）</returns>
        public static List<(HumanBodyBones bone, HumanBodyBones parent)> GetBoneHierarchy()
        {
            // A fresh list is built on each call. Each entry's parent is either Hips or a bone
            // that appears earlier as a child, so the table reads top-down. Hips never appears as
            // a child and is never reparented.
            var hierarchy = new List<(HumanBodyBones bone, HumanBodyBones parent)>();
            
            // 躯干骨骼链
            hierarchy.Add((HumanBodyBones.Spine, HumanBodyBones.Hips));       // 脊柱
            hierarchy.Add((HumanBodyBones.Chest, HumanBodyBones.Spine));      // 胸部
            hierarchy.Add((HumanBodyBones.UpperChest, HumanBodyBones.Chest)); // 上胸部
            // Neck hangs from UpperChest here. Without UpperChest, the alternative table relinks
            // it to Chest or else to Spine.
            hierarchy.Add((HumanBodyBones.Neck, HumanBodyBones.UpperChest));  // 颈部
            hierarchy.Add((HumanBodyBones.Head, HumanBodyBones.Neck));        // 头部
            
            // 左腿骨骼链
            hierarchy.Add((HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips));  // 左大腿
            // Legs have no alternative entries. A bone directly below a missing link keeps its
            // current parent, while links further down are still set. For example, without
            // LeftLowerLeg, LeftFoot stays put but LeftToes still goes under LeftFoot.
            hierarchy.Add((HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg)); // 左小腿
            hierarchy.Add((HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg));     // 左脚
            hierarchy.Add((HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot));         // 左脚趾
            
            // 右腿骨骼链
            hierarchy.Add((HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips));  // 右大腿
            hierarchy.Add((HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg)); // 右小腿
            hierarchy.Add((HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg));     // 右脚
            hierarchy.Add((HumanBodyBones.RightToes, HumanBodyBones.RightFoot));         // 右脚趾
            
            // 左臂骨骼链
            hierarchy.Add((HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest));     // 左肩
            // The shoulder is the upper arm's primary parent; the alternative table covers the
            // case where it is absent.
            hierarchy.Add((HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder));   // 左上臂
            hierarchy.Add((HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm));   // 左下臂
            // The hand closes the arm chain and is the parent of each Proximal finger bone on its
            // side.
            hierarchy.Add((HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm));       // 左手
            
            // 右臂骨骼链
            hierarchy.Add((HumanBodyBones.RightShoulder, HumanBodyBones.UpperChest));    // 右肩
            hierarchy.Add((HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder)); // 右上臂
            hierarchy.Add((HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm)); // 右下臂
            hierarchy.Add((HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm));     // 右手
            
            // 左手手指骨骼链
            hierarchy.Add((HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftHand));
            // Each finger is a Proximal, Intermediate, Distal chain. Fingers have no alternatives,
            // so with a Proximal missing, its Intermediate keeps its current parent.
            hierarchy.Add((HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbProximal));
            hierarchy.Add((HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftThumbIntermediate));
            hierarchy.Add((HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftHand));
            hierarchy.Add((HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexProximal));
            hierarchy.Add((HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftIndexIntermediate));
            hierarchy.Add((HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftHand));
            hierarchy.Add((HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleProximal));
            hierarchy.Add((HumanBodyBones.LeftMiddleDistal, HumanBodyBones.LeftMiddleIntermediate));
            hierarchy.Add((HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftHand));
            hierarchy.Add((HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingProximal));
            hierarchy.Add((HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftRingIntermediate));
            hierarchy.Add((HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftHand));
            hierarchy.Add((HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleProximal));
            hierarchy.Add((HumanBodyBones.LeftLittleDistal, HumanBodyBones.LeftLittleIntermediate));
            
            // 右手手指骨骼链
            hierarchy.Add((HumanBodyBones.RightThumbProximal, HumanBodyBones.RightHand));
            hierarchy.Add((HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbProximal));
            hierarchy.Add((HumanBodyBones.RightThumbDistal, HumanBodyBones.RightThumbIntermediate));
            hierarchy.Add((HumanBodyBones.RightIndexProximal, HumanBodyBones.RightHand));
            hierarchy.Add((HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexProximal));
            hierarchy.Add((HumanBodyBones.RightIndexDistal, HumanBodyBones.RightIndexIntermediate));
            hierarchy.Add((HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightHand));
            hierarchy.Add((HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleProximal));
            hierarchy.Add((HumanBodyBones.RightMiddleDistal, HumanBodyBones.RightMiddleIntermediate));
            hierarchy.Add((HumanBodyBones.RightRingProximal, HumanBodyBones.RightHand));
            hierarchy.Add((HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingProximal));
            hierarchy.Add((HumanBodyBones.RightRingDistal, HumanBodyBones.RightRingIntermediate));
            hierarchy.Add((HumanBodyBones.RightLittleProximal, HumanBodyBones.RightHand));
            hierarchy.Add((HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleProximal));
            hierarchy.Add((HumanBodyBones.RightLittleDistal, HumanBodyBones.RightLittleIntermediate));
            
            // The table holds 51 pairs, one for every bone in BoneList except Hips.
            return hierarchy;
        }

        /// <summary>
        /// 获取备选的骨骼层级结构（用于处理缺少中间骨骼的骨骼系统）
        /// </summary>
        /// <returns>备选骨骼层级关系列表</returns>
        public static List<(HumanBodyBones bone, HumanBodyBones altParent)> GetAlternativeBoneHierarchy()
        {
            // Entries are tried in list order and the first whose parent is present wins, so the
            // order encodes preference, with nearer bones before Spine.
            var alternativeHierarchy = new List<(HumanBodyBones bone, HumanBodyBones altParent)>();
            
            // 备选方案1：连接到胸部或上胸部
            alternativeHierarchy.Add((HumanBodyBones.Neck, HumanBodyBones.Chest));
            alternativeHierarchy.Add((HumanBodyBones.LeftShoulder, HumanBodyBones.Chest));
            alternativeHierarchy.Add((HumanBodyBones.RightShoulder, HumanBodyBones.Chest));
            // This applies only when LeftShoulder is absent. For example, with no shoulder and no
            // UpperChest, the arm goes to Chest, and to Spine only when Chest is missing too.
            alternativeHierarchy.Add((HumanBodyBones.LeftUpperArm, HumanBodyBones.UpperChest));
            alternativeHierarchy.Add((HumanBodyBones.RightUpperArm, HumanBodyBones.UpperChest));
            alternativeHierarchy.Add((HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest));
            alternativeHierarchy.Add((HumanBodyBones.RightUpperArm, HumanBodyBones.Chest));
            
            // 备选方案2：连接到脊柱
            alternativeHierarchy.Add((HumanBodyBones.Neck, HumanBodyBones.Spine));
            // Spine is reached only when the earlier candidates for that bone are absent. If Spine
            // is missing too, the bone keeps its current parent.
            alternativeHierarchy.Add((HumanBodyBones.LeftShoulder, HumanBodyBones.Spine));
            alternativeHierarchy.Add((HumanBodyBones.RightShoulder, HumanBodyBones.Spine));
            alternativeHierarchy.Add((HumanBodyBones.LeftUpperArm, HumanBodyBones.Spine));
            alternativeHierarchy.Add((HumanBodyBones.RightUpperArm, HumanBodyBones.Spine));
            
            // Chest, UpperChest, Head, hands, legs and fingers have no entries here, so a missing
            // primary parent leaves them unchanged.
            return alternativeHierarchy;
        }

        /// <summary>
        /// 设置骨骼层次结构的父子关系
        /// </summary>
        /// <param name="bones">骨骼Transform字典</param>
        public static void SetupBoneHierarchy(Dictionary<HumanBodyBones, Transform> bones)
        {
            var hierarchy = GetBoneHierarchy();
            var alternativeHierarchy = GetAlternativeBoneHierarchy();

            // Pairs are handled one at a time, so a missing bone affects only the link from its
            // direct child.
            foreach (var (bone, parent) in hierarchy)
            {
                // Presence is tested by key only. A bone whose key is absent is skipped and keeps
                // whatever parent it had.
                if (bones.ContainsKey(bone) && bones.ContainsKey(parent))
                {
                    // Setting Transform.parent keeps the bone's world position, rotation and
                    // scale, so only the hierarchy changes, not the visible pose.
                    bones[bone].parent = bones[parent];
                }
                else if (bones.ContainsKey(bone))
                {
                    // 尝试使用备选骨骼关系
                    TrySetAlternativeParent(bone, bones, alternativeHierarchy);
                }
            }
        }

        /// <summary>
        /// 尝试使用备选骨骼关系设置父子关系
        /// </summary>
        /// <param name="childBone">子骨骼</param>
        /// <param name="bones">骨骼Transform字典</param>
        /// <param name="alternativeHierarchy">备选骨骼层级关系列表</param>
        private static void TrySetAlternativeParent(
            HumanBodyBones childBone, 
            Dictionary<HumanBodyBones, Transform> bones, 
            List<(HumanBodyBones bone, HumanBodyBones altParent)> alternativeHierarchy)
        {
            // For example, with UpperChest absent but Chest present, Neck and both shoulders end
            // up under Chest. With Chest absent as well, they end up under Spine.
            foreach (var (bone, altParent) in alternativeHierarchy)
            {
                if (bone == childBone && bones.ContainsKey(altParent))
                {
                    bones[childBone].parent = bones[altParent];
                    // Stopping at the first match keeps the nearer parent, since otherwise a later
                    // Spine entry would override Chest. If no entry matches, the parent stays
                    // unchanged.
                    break;
                }
            }
        }
    }
}
