/*
 * Presses the two template buttons on an OscInputAsset and checks the graph each one adds. It
 * checks the node count, the wiring, the confirmation prompt and that the stream nodes are bound
 * to the asset that created them. It then runs the added graphs to see data flow through the
 * wiring.
 */
using System;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Graphs;
using Warudo.Plugins.Core.Nodes;
using Xunit;

public class TemplateTests
{
    /// <summary>
    /// Captures the prompt raised while the trigger runs and requires that exactly one graph exists
    /// afterwards.
    /// </summary>
    static (Graph graph, string prompt) Press(Action trigger)
    {
        var prompt = Host.Capture(trigger);
        return (Assert.Single(Context.OpenedScene.Graphs), prompt);
    }

    /// <summary>
    /// Lists the data links as "Type.output &gt; Type.input" and then the flow links as "=&gt;", so
    /// the expected arrays depend on this order and on the order the graph keeps its connections.
    /// </summary>
    static string[] Describe(Graph graph) =>
        graph.DataConnections.Select(c => $"{c.source.GetType().Name}.{c.output} > {c.destination.GetType().Name}.{c.input}")
            .Concat(graph.FlowConnections.Select(c => $"{c.source.GetType().Name}.{c.output} => {c.destination.GetType().Name}.{c.input}"))
            .ToArray();

    [Fact]
    public void AvatarTemplateAddsTheAvatarStreamGraph()
    {
        var osc = Host.NewScene();
        var (graph, prompt) = Press(osc.CreateCalrirenAvatarTemplate);

        // Ten nodes are created and the graph starts enabled.
        Assert.Equal(("CalriRen Avatar Stream", true, 10), (graph.Name, graph.Enabled, graph.Nodes.Count));
        Assert.Contains("CALRIREN_PLUGIN_BLUEPRINT_CREATED_TITLE", prompt);
        var stream = graph.Nodes.OfType<CalrirenAvatarStream>().Single();
        // The new stream node is bound to the asset whose button was pressed, not to some other
        // asset.
        Assert.Same(osc, stream.oscInputAsset);
        Assert.Equal(new[]
        {
            "MaximumCharacterBoneWeightsNode.Output > SwitchFloatListNode.IfTrue",
            "MinimumCharacterBoneWeightsNode.Output > SwitchFloatListNode.IfFalse",
            "SwitchFloatListNode.Output > OverrideCharacterBonePositionsNode.BonePositionWeights",
            "SwitchFloatListNode.Output > OverrideCharacterBoneRotationsNode.BoneRotationWeights",
            "CalrirenAvatarStream.GetTargetCharacter > OverrideCharacterBonePositionsNode.Character",
            "CalrirenAvatarStream.GetTargetCharacter > OverrideCharacterBoneRotationsNode.Character",
            "CalrirenAvatarStream.GetTargetCharacter > OffsetCharacterTransformNode.Character",
            "CalrirenAvatarStream.GetPreviousCharacter > ResetOverrideCharacterBonesNode.Character",
            "CalrirenAvatarStream.TargetBonePositions > OverrideCharacterBonePositionsNode.BoneLocalPositions",
            "CalrirenAvatarStream.TargetBoneRotations > OverrideCharacterBoneRotationsNode.BoneLocalRotations",
            "CalrirenAvatarStream.GetIsInitialized > SwitchFloatListNode.Condition",
            "OnDisableGraphNode.Exit => ResetOverrideCharacterBonesNode.Enter",
            "OnUpdateNode.Exit => OverrideCharacterBoneRotationsNode.Enter",
            "OverrideCharacterBoneRotationsNode.Exit => OverrideCharacterBonePositionsNode.Enter",
            "OverrideCharacterBonePositionsNode.Exit => OffsetCharacterTransformNode.Enter",
            "CalrirenAvatarStream.onCharacterChanged => ResetOverrideCharacterBonesNode.Enter",
        }, Describe(graph));

        Host.Frames(1);
        // After one frame, the rotation override node holds the very same array instance that the
        // stream outputs.
        Assert.Same(stream.TargetBoneRotations(), graph.Nodes.OfType<OverrideCharacterBoneRotationsNode>().Single().BoneLocalRotations);
    }

    [Fact]
    public void PropTemplateAddsThePropStreamGraphThatHandsOnTheActorScale()
    {
        var osc = Host.NewScene();
        var (graph, prompt) = Press(osc.CreateCalrirenPropTemplate);

        Assert.Equal(("CalriRen Prop Stream", true, 5), (graph.Name, graph.Enabled, graph.Nodes.Count));
        Assert.Contains("CALRIREN_PLUGIN_PROP_BLUEPRINT_CREATED_TITLE", prompt);
        var prop = graph.Nodes.OfType<CalriRenPropStream>().Single();
        var scale = graph.Nodes.OfType<GetActorScaleNode>().Single();
        Assert.Same(osc, prop.oscInputAsset);
        Assert.Same(osc, scale.oscInputAsset);
        // Both set nodes use Ease.Unset, so they apply each update without easing.
        Assert.Equal((Ease.Unset, Ease.Unset), (graph.Nodes.OfType<SetAssetPositionNode>().Single().TransitionEasing, graph.Nodes.OfType<SetAssetRotationNode>().Single().TransitionEasing));
        Assert.Equal(new[]
        {
            "CalriRenPropStream.GetPropPosition > SetAssetPositionNode.Position",
            "CalriRenPropStream.GetPropRotation > SetAssetRotationNode.Rotation",
            "GetActorScaleNode.GetActorScale > CalriRenPropStream.linkedAvatarScale",
            "CalriRenPropStream.GetAsset > SetAssetPositionNode.Asset",
            "CalriRenPropStream.GetAsset > SetAssetRotationNode.Asset",
            "OnUpdateNode.Exit => SetAssetPositionNode.Enter",
            "SetAssetPositionNode.Exit => SetAssetRotationNode.Enter",
        }, Describe(graph));

        // A humanoid target and the actor name "Ken" give the scale node what it needs to work out
        // a scale.
        scale.SetDataInput(nameof(scale.targetCharacter), Humanoid.Build());
        scale.SetDataInput(nameof(scale.actorName), "Ken");
        Host.Send(osc.OSC_SERVER_PORT, Host.Motion("Ken", Host.MotionBytes(Vector3.zero), 0.45f, 0.45f, 0.1f));
        // The scale passed through the data link stays at one until Ken's leg lengths arrive.
        Assert.True(Host.RunUntil(() => prop.linkedAvatarScale != Vector3.one));
        // The expected scale is not uniform: x and z are 0.9, while y is 0.4/0.45.
        Host.Near(new Vector3(0.9f, 0.4f / 0.45f, 0.9f), prop.linkedAvatarScale);
    }
}
