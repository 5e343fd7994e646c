// Stand-in for the host program's own assets and nodes (Warudo.Plugins.Core): only the members that
// the plug-in's template triggers and nodes name. The host's nodes do nothing when they run.
using DG.Tweening;
using UnityEngine;
using Warudo.Core.Graphs;
using Warudo.Core.Scenes;
using Warudo.Plugins.Core.Assets;
using Warudo.Plugins.Core.Assets.Character;

namespace Warudo.Plugins.Core.Assets
{
    public class GameObjectAsset : Asset { }
}

namespace Warudo.Plugins.Core.Assets.Character
{
    public class CharacterAsset : GameObjectAsset
    {
        public Animator Animator { get; set; }
        /// <summary>The loaded model's source; a new one means a new model in the same asset.</summary>
        public string Source { get; set; }
        public Transform MainTransform { get; set; }
    }
}

namespace Warudo.Plugins.Core.Nodes
{
    public class ResetOverrideCharacterBonesNode : Node
    {
        public CharacterAsset Character;
    }

    public class OverrideCharacterBonePositionsNode : Node
    {
        public CharacterAsset Character;
        public Vector3[] BoneLocalPositions;
        public float[] BonePositionWeights;
    }

    public class OverrideCharacterBoneRotationsNode : Node
    {
        public CharacterAsset Character;
        public Quaternion[] BoneLocalRotations;
        public float[] BoneRotationWeights;
    }

    public class OffsetCharacterTransformNode : Node
    {
        public CharacterAsset Character;
    }

    public class MaximumCharacterBoneWeightsNode : Node { }

    public class MinimumCharacterBoneWeightsNode : Node { }

    public class SwitchFloatListNode : Node
    {
        public bool Condition;
        public float[] IfTrue;
        public float[] IfFalse;
    }

    public class SetAssetPositionNode : Node
    {
        public GameObjectAsset Asset;
        public Vector3 Position;
        public Ease TransitionEasing;

        public Continuation Enter() => null;
    }

    public class SetAssetRotationNode : Node
    {
        public GameObjectAsset Asset;
        public Vector3 Rotation;
        public Ease TransitionEasing;

        public Continuation Enter() => null;
    }
}

namespace Warudo.Plugins.Core.Nodes.Event
{
    public class OnUpdateNode : Node { }

    public class OnDisableGraphNode : Node { }
}
