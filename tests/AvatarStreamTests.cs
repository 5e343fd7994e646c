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
        public int entered;
        public void Enter() => entered++;
    }

    static readonly Dictionary<HumanBodyBones, Quaternion> Pose = new()
    {
        [HumanBodyBones.Hips] = Quaternion.Euler(0, 90, 0),
        [HumanBodyBones.Spine] = Quaternion.Euler(10, 0, 0),
        [HumanBodyBones.LeftUpperArm] = Quaternion.Euler(0, 0, 30),
    };

    static void SendUntilApplied(OscInputAsset osc, byte[] message)
    {
        int received = 0;
        System.Action<MotionData> count = _ => received++;
        osc.onDataReceived += count;
        Host.Send(osc.OSC_SERVER_PORT, message);
        Assert.True(Host.RunUntil(() => received == 1));
        osc.onDataReceived -= count;
    }

    [Fact]
    public async Task StreamedMotionPosesTheProxyOfThePickedActor()
    {
        var osc = Host.NewScene();
        var character = Humanoid.Build();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        var probe = avatar.Graph.AddNode<FlowProbe>();
        avatar.Graph.AddFlowConnection(avatar, nameof(avatar.onCharacterChanged), probe, "Enter");
        var lowerArm = character.Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);

        // Both T-pose modes undo a pose the character had.
        foreach (var mode in new[] { CalrirenAvatarStream.TPoseInitMode.OriginalSkeleton, CalrirenAvatarStream.TPoseInitMode.AnimatorDefault })
        {
            lowerArm.localRotation = Quaternion.Euler(0, 45, 0);
            avatar.SetDataInput(nameof(avatar.tPoseMode), mode);
            avatar.SetDataInput(nameof(avatar.targetCharacter), character);
            Host.Near(Quaternion.identity, lowerArm.localRotation);
        }
        Assert.Equal(2, probe.entered);
        Assert.True(avatar.GetIsInitialized());
        var proxy = avatar._proxyAvatarAnimator;
        Assert.Equal(proxy.GetBoneTransform(HumanBodyBones.LeftUpperArm), proxy.GetBoneTransform(HumanBodyBones.LeftLowerArm).parent);
        Host.Near(new Vector3(-0.65f, 1.5f, 0), proxy.transform.InverseTransformPoint(proxy.GetBoneTransform(HumanBodyBones.LeftHand).position));

        // Every actor heard is offered; picking one leaves its bare name and sets the data type.
        character.MainTransform.position = new Vector3(2, 0, 0);
        Host.Frames(1);
        var data = Host.MotionBytes(new Vector3(0.1f, 0.8f, 0.2f), Pose);
        SendUntilApplied(osc, Host.Motion("Bob", data));
        SendUntilApplied(osc, Host.Motion("Ann_Ani", data));
        var entries = (await avatar.GetAvailableActors()).entries;
        Assert.Equal(new[] { "Ann (Animation)", "Bob (Live)" }, entries.Select(e => e.label));
        avatar.SetDataInput(nameof(avatar.actorName), entries[0].value);
        Assert.Equal(("Ann", CalrirenAvatarStream.MotionDataType.Animation), (avatar.actorName, avatar.dataType));
        avatar.SetDataInput(nameof(avatar.actorName), entries[1].value);
        Assert.Equal(("Bob", CalrirenAvatarStream.MotionDataType.Live), (avatar.actorName, avatar.dataType));

        // Legs of 0.45 + 0.45 on a character of 0.4 + 0.4 scale the hips by 8/9; the second frame
        // stands the feet on the ground, lifted by the clearance and the 20 cm height offset.
        SendUntilApplied(osc, Host.Motion("Bob", data, heightOffset: 20f));
        SendUntilApplied(osc, Host.Motion("Bob", data, heightOffset: 20f));
        var rotations = avatar.TargetBoneRotations();
        Host.Near(new Vector3(2 + 0.1f * 8 / 9, 0.9f, 0.2f * 8 / 9), avatar.TargetBonePositions()[(int)HumanBodyBones.Hips]);
        Host.Near(Pose[HumanBodyBones.Hips], rotations[(int)HumanBodyBones.Hips]);
        Host.Near(Pose[HumanBodyBones.LeftUpperArm], rotations[(int)HumanBodyBones.LeftUpperArm]);
        Host.Near(new Vector3(-0.25f, 0, 0), avatar.TargetBonePositions()[(int)HumanBodyBones.LeftLowerArm]);

        // Another actor's motion changes nothing.
        var before = rotations.ToArray();
        SendUntilApplied(osc, Host.Motion("Ann_Ani", Host.MotionBytes(Vector3.zero)));
        Assert.Equal(before, avatar.TargetBoneRotations());

        // A new model in the same character rebuilds the proxy.
        character.Source = "another model";
        Host.Frames(1);
        Assert.Equal(3, probe.entered);
        Assert.NotSame(proxy, avatar._proxyAvatarAnimator);
    }
}
