using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalriRen.Core;
using UnityEngine;
using Warudo.Core.Graphs;
using Xunit;

public class AvatarStreamTests
{
    /// <summary>Counts the flows that reach it.</summary>
    public class FlowProbe : Node
    {
        /// <summary>
        /// How many times a flow reached Enter. The first test expects 2 after two settings of the
        /// character and 3 after a model change.
        /// </summary>
        public int entered;
        /// <summary>
        /// Reached by name: the connection stores the string "Enter" and InvokeFlow finds it by
        /// reflection. A renamed method makes GetMethod return null, so the flow quietly does
        /// nothing.
        /// </summary>
        public void Enter() => entered++;
    }

    /// <summary>
    /// Only these three bones turn. MotionBytes writes identity for every other bone.
    /// </summary>
    static readonly Dictionary<HumanBodyBones, Quaternion> Pose = new()
    {
        [HumanBodyBones.Hips] = Quaternion.Euler(0, 90, 0),
        [HumanBodyBones.Spine] = Quaternion.Euler(10, 0, 0),
        [HumanBodyBones.LeftUpperArm] = Quaternion.Euler(0, 0, 30),
    };

    [Fact]
    public async Task StreamedMotionPosesTheProxyOfThePickedActor()
    {
        var osc = Host.NewScene();
        var character = Humanoid.Build();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        var probe = avatar.Graph.AddNode<FlowProbe>();
        // Wires the node's onCharacterChanged output to the probe, so probe.entered counts how
        // often the node fires it.
        avatar.Graph.AddFlowConnection(avatar, nameof(avatar.onCharacterChanged), probe, "Enter");
        var lowerArm = character.Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);

        // Setting the input again, or another in its place, leaves one subscription, on the input in use.
        avatar.SetDataInput(nameof(avatar.oscInputAsset), new OscInputAsset());
        // A fresh asset was set in osc's place, so nothing is listening on osc. The node
        // subscribes only to the asset it currently holds.
        Assert.Null(osc.onDataReceived);
        avatar.SetDataInput(nameof(avatar.oscInputAsset), osc);
        avatar.SetDataInput(nameof(avatar.oscInputAsset), osc);
        // Setting the same asset twice must not add a second handler.
        Assert.Single(osc.onDataReceived.GetInvocationList());

        // Both T-pose modes undo a pose the character had.
        foreach (var mode in new[] { CalrirenAvatarStream.TPoseInitMode.OriginalSkeleton, CalrirenAvatarStream.TPoseInitMode.AnimatorDefault })
        {
            // The lower arm is turned before each pass, so each mode has a pose to undo. Near
            // passes when the absolute dot product exceeds 0.9999.
            lowerArm.localRotation = Quaternion.Euler(0, 45, 0);
            // The mode is set before the character, so it is already in place when the character
            // is taken.
            avatar.SetDataInput(nameof(avatar.tPoseMode), mode);
            avatar.SetDataInput(nameof(avatar.targetCharacter), character);
            Host.Near(Quaternion.identity, lowerArm.localRotation);
        }
        Assert.Equal(2, probe.entered);
        Assert.True(avatar.GetIsInitialized());
        var proxy = avatar._proxyAvatarAnimator;
        Assert.Equal(proxy.GetBoneTransform(HumanBodyBones.LeftUpperArm), proxy.GetBoneTransform(HumanBodyBones.LeftLowerArm).parent);
        // The hand is compared in the proxy's own space, so the result does not depend on where
        // the proxy sits in the world.
        Host.Near(new Vector3(-0.65f, 1.5f, 0), proxy.transform.InverseTransformPoint(proxy.GetBoneTransform(HumanBodyBones.LeftHand).position));

        // Every actor heard is offered; picking one leaves its bare name and sets the data type.
        character.MainTransform.position = new Vector3(2, 0, 0);
        Host.Frames(1);
        var data = Host.MotionBytes(new Vector3(0.1f, 0.8f, 0.2f), Pose);
        Host.SendUntilReceived(osc, Host.Motion("Bob", data));
        // A trailing _Ani marks animation data, and a bare name is live. The picker lists the
        // entries sorted, so Ann comes before Bob.
        Host.SendUntilReceived(osc, Host.Motion("Ann_Ani", data));
        var entries = (await avatar.GetAvailableActors()).entries;
        Assert.Equal(new[] { "Ann (Animation)", "Bob (Live)" }, entries.Select(e => e.label));
        avatar.SetDataInput(nameof(avatar.actorName), entries[0].value);
        Assert.Equal(("Ann", CalrirenAvatarStream.MotionDataType.Animation), (avatar.actorName, avatar.dataType));
        avatar.SetDataInput(nameof(avatar.actorName), entries[1].value);
        Assert.Equal(("Bob", CalrirenAvatarStream.MotionDataType.Live), (avatar.actorName, avatar.dataType));

        // Legs of 0.45 + 0.45 on a character of 0.4 + 0.4 scale the hips by 8/9. The hip offset
        // measured on the first posed frame stands the feet on the ground from the second on;
        // without hip correction only the 20 cm height offset lifts them.
        Host.SendUntilReceived(osc, Host.Motion("Bob", data, heightOffset: 20f));
        // A second send is needed because the hip offset measured on the first posed frame applies
        // only from the next one.
        Host.SendUntilReceived(osc, Host.Motion("Bob", data, heightOffset: 20f));
        var rotations = avatar.TargetBoneRotations();
        // Worked numbers: x = 2 + 0.1·8/9 ≈ 2.089 and z = 0.2·8/9 ≈ 0.178. The streamed hips are
        // scaled, then offset by the character's position.
        Host.Near(new Vector3(2 + 0.1f * 8 / 9, 0.9f, 0.2f * 8 / 9), avatar.TargetBonePositions()[(int)HumanBodyBones.Hips]);
        Host.Near(Pose[HumanBodyBones.Hips], rotations[(int)HumanBodyBones.Hips]);
        Host.Near(Pose[HumanBodyBones.LeftUpperArm], rotations[(int)HumanBodyBones.LeftUpperArm]);
        // Positions and rotations are read by HumanBodyBones index.
        Host.Near(new Vector3(-0.25f, 0, 0), avatar.TargetBonePositions()[(int)HumanBodyBones.LeftLowerArm]);
        avatar.SetDataInput(nameof(avatar.useHipCorrection), false);
        Host.SendUntilReceived(osc, Host.Motion("Bob", data, heightOffset: 20f));
        // Without correction, y = 0.8·8/9 + 0.2 ≈ 0.911: the scaled streamed hip height plus the
        // height offset of 20, read as 0.2 m, checked to three decimals.
        Assert.Equal(0.8f * 8 / 9 + 0.2f, avatar.TargetBonePositions()[(int)HumanBodyBones.Hips].y, 3);

        // Another actor's motion changes nothing.
        var before = rotations.ToArray();
        // Ann's message has zero hips and identity rotations, while the node stays on Bob.
        Host.SendUntilReceived(osc, Host.Motion("Ann_Ani", Host.MotionBytes(Vector3.zero)));
        Assert.Equal(before, avatar.TargetBoneRotations());

        // A new model in the same character rebuilds the proxy.
        character.Source = "another model";
        // One frame lets the node see the new Source. The expected result is a third
        // onCharacterChanged and a different proxy animator object.
        Host.Frames(1);
        Assert.Equal(3, probe.entered);
        Assert.NotSame(proxy, avatar._proxyAvatarAnimator);
    }

    [Fact]
    public async Task ActorScaleComparesTheCharactersLegsWithTheStreamedOnes()
    {
        var osc = Host.NewScene();
        var unbound = Host.AddNode<GetActorScaleNode>(null);
        // With no OSC input, the picker gives a message instead of entries.
        Assert.Equal("Please select OSC Input first", (await unbound.GetAvailableActors()).message);
        var scale = Host.AddNode<GetActorScaleNode>(osc);
        scale.SetDataInput(nameof(scale.targetCharacter), Humanoid.Build());
        Host.SendUntilReceived(osc, Host.Motion("Ken", Host.MotionBytes(Vector3.zero)));
        var entries = (await scale.GetAvailableActors()).entries;
        Assert.Equal("Ken (Live)", Assert.Single(entries).label);
        scale.SetDataInput(nameof(scale.actorName), entries[0].value);

        // Streamed legs are 0.45 + 0.45 and the character's are 0.4 + 0.4. The expected scale is
        // (0.9, 0.4/0.45 ≈ 0.889, 0.9).
        Host.SendUntilReceived(osc, Host.Motion("Ken", Host.MotionBytes(Vector3.zero), 0.45f, 0.45f, 0.1f));
        Host.Near(new Vector3(0.9f, 0.4f / 0.45f, 0.9f), scale.GetActorScale());
    }

    [Fact]
    public void ACharacterWhoseModelIsNotLoadedYetIsTakenOnceItLoads()
    {
        var osc = Host.NewScene();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        var character = Humanoid.Build();
        var animator = character.Animator;
        // A null Animator stands for a model that has not loaded yet. The frame that follows must
        // build no proxy.
        character.Animator = null;
        avatar.SetDataInput(nameof(avatar.targetCharacter), character);
        Host.Frames(1);
        Assert.Null(avatar._proxyAvatarAnimator);

        character.Animator = animator;
        // Restoring the Animator and changing Source lets the next frame take the character.
        character.Source = "loaded model";
        Host.Frames(1);
        Assert.NotNull(avatar._proxyAvatarAnimator);
    }

    [Fact]
    public void AMissingBonesRotationGoesToItsDistributionTargets()
    {
        var osc = Host.NewScene();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        // Chest and LeftToes are passed to Humanoid.Build. The checks below expect their streamed
        // rotations to land on other bones.
        avatar.SetDataInput(nameof(avatar.targetCharacter), Humanoid.Build(HumanBodyBones.Chest, HumanBodyBones.LeftToes));
        // The actor is set by bare name, without going through the picker.
        avatar.SetDataInput(nameof(avatar.actorName), "Ken");
        var pose = new Dictionary<HumanBodyBones, Quaternion>
        {
            [HumanBodyBones.Chest] = Quaternion.Euler(40, 0, 0),
            [HumanBodyBones.UpperChest] = Quaternion.Euler(0, 10, 0),
            [HumanBodyBones.LeftToes] = Quaternion.Euler(0, 30, 0),
        };
        Host.SendUntilReceived(osc, Host.Motion("Ken", Host.MotionBytes(Vector3.zero, pose)));

        // Chest is split between Spine and UpperChest; the toes go to their parent, the foot.
        var rotations = avatar.TargetBoneRotations();
        // Chest's 40° about x is halved: Spine gets 20°, and UpperChest gets 20° composed with its
        // own 10° about y.
        Host.Near(Quaternion.Euler(20, 0, 0), rotations[(int)HumanBodyBones.Spine]);
        Host.Near(Quaternion.Euler(20, 0, 0) * Quaternion.Euler(0, 10, 0), rotations[(int)HumanBodyBones.UpperChest]);
        Host.Near(Quaternion.Euler(0, 30, 0), rotations[(int)HumanBodyBones.LeftFoot]);
    }

    [Fact]
    public void AShortMotionBlobLeavesTheBonesPastItsEnd()
    {
        var osc = Host.NewScene();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        avatar.SetDataInput(nameof(avatar.targetCharacter), Humanoid.Build());
        avatar.SetDataInput(nameof(avatar.actorName), "Ken");
        Host.SendUntilReceived(osc, Host.Motion("Ken", Host.MotionBytes(Vector3.zero, Pose)));

        // Ten bones: Hips, both legs and Spine.
        var turned = Pose.ToDictionary(p => p.Key, p => Quaternion.identity);
        // Only the first ten bones of BoneList are sent. Spine falls within them and goes back to
        // identity; LeftUpperArm lies past the end and keeps the earlier Pose.
        Host.SendUntilReceived(osc, Host.Motion("Ken", Host.MotionBytes(Vector3.zero, turned, 10)));
        var rotations = avatar.TargetBoneRotations();
        Host.Near(Quaternion.identity, rotations[(int)HumanBodyBones.Spine]);
        Host.Near(Pose[HumanBodyBones.LeftUpperArm], rotations[(int)HumanBodyBones.LeftUpperArm]);
    }

    [Fact]
    public void BonesWhoseParentIsMissingTakeTheAlternativeParent()
    {
        var bones = new Dictionary<HumanBodyBones, Transform>();
        foreach (var bone in new[] { HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head, HumanBodyBones.LeftUpperArm })
        {
            bones[bone] = new GameObject(bone.ToString()).transform;
        }
        // Each transform is parented under its bone's parent when that bone is present.
        BoneUtility.SetupBoneHierarchy(bones);
        Assert.Equal(bones[HumanBodyBones.Chest], bones[HumanBodyBones.Neck].parent);
        Assert.Equal(bones[HumanBodyBones.Chest], bones[HumanBodyBones.LeftUpperArm].parent);
        Assert.Equal(bones[HumanBodyBones.Neck], bones[HumanBodyBones.Head].parent);

        bones.Remove(HumanBodyBones.Chest);
        // With Chest removed, Neck and LeftUpperArm fall back to Spine, while Head stays under
        // Neck.
        BoneUtility.SetupBoneHierarchy(bones);
        Assert.Equal(bones[HumanBodyBones.Spine], bones[HumanBodyBones.Neck].parent);
        Assert.Equal(bones[HumanBodyBones.Spine], bones[HumanBodyBones.LeftUpperArm].parent);
    }

    [Fact]
    public async Task AnAnimationActorWhoseNameHoldsAniElsewhereIsPickedAndApplied()
    {
        var osc = Host.NewScene();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        var scale = Host.AddNode<GetActorScaleNode>(osc);
        avatar.SetDataInput(nameof(avatar.targetCharacter), Humanoid.Build());
        // Only the trailing _Ani marks animation. The "_Ani" inside "_Anime" stays part of the
        // name, which detectedActors shows as "Ken_Anime(A)".
        Host.SendUntilReceived(osc, Host.Motion("Ken_Anime_Ani", Host.MotionBytes(Vector3.zero)));
        Assert.Equal("Ken_Anime(A)", osc.detectedActors);
        // Both nodes listen on the same asset, so both list the same actor.
        Assert.Equal("Ken_Anime (Animation)", Assert.Single((await scale.GetAvailableActors()).entries).label);
        var entry = Assert.Single((await avatar.GetAvailableActors()).entries);
        Assert.Equal("Ken_Anime (Animation)", entry.label);

        avatar.SetDataInput(nameof(avatar.actorName), entry.value);
        Assert.Equal(("Ken_Anime", CalrirenAvatarStream.MotionDataType.Animation), (avatar.actorName, avatar.dataType));
        Host.SendUntilReceived(osc, Host.Motion("Ken_Anime_Ani", Host.MotionBytes(Vector3.zero, Pose)));
        Host.Near(Pose[HumanBodyBones.LeftUpperArm], avatar.TargetBoneRotations()[(int)HumanBodyBones.LeftUpperArm]);
    }
}
