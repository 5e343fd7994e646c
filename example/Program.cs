// The host's part, and no more: loads the plug-in, creates its OSC input with the default ports,
// loads a character, presses both template triggers, sets what a user sets by hand, and runs
// frames for the seconds given, printing what the plug-in shows once a second.
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Data;
using Warudo.Core.Graphs;
using Warudo.Core.Plugins;

int seconds = args.Length > 0 ? int.Parse(args[0]) : 20;

Plugin.Load<CalriRenStreamPlugin>();
var scene = Context.OpenedScene;
var osc = scene.AddAsset<OscInputAsset>();
var character = Humanoid.Build();

osc.CreateCalrirenAvatarTemplate();
osc.CreateCalrirenPropTemplate();
var nodes = scene.Graphs.SelectMany(g => g.Nodes).ToList();
var avatar = nodes.OfType<CalrirenAvatarStream>().First();
var scale = nodes.OfType<GetActorScaleNode>().First();
var prop = nodes.OfType<CalriRenPropStream>().First();
avatar.SetDataInput(nameof(avatar.targetCharacter), character);
scale.SetDataInput(nameof(scale.targetCharacter), character);
prop.SetDataInput(nameof(prop.showProp), true);
prop.SetDataInput(nameof(prop.enableScaleSync), true);

Console.WriteLine($"Send OSC to UDP port {osc.OSC_SERVER_PORT}; running {seconds} s.");
for (int frame = 1; frame <= seconds * 60; frame++)
{
    scene.Update();
    PickFirst(avatar, nameof(avatar.actorName), avatar.actorName, avatar.GetAvailableActors().GetAwaiter().GetResult());
    PickFirst(scale, nameof(scale.actorName), scale.actorName, scale.GetAvailableActors().GetAwaiter().GetResult());
    PickFirst(prop, nameof(prop.propName), prop.propName, prop.GetAvailableProps().GetAwaiter().GetResult());
    if (frame % 60 == 0)
    {
        var rotations = avatar.TargetBoneRotations();
        Console.WriteLine($"{frame / 60,3}s {osc.serverStatus} | {osc.dataRate} | actors: {osc.detectedActors} | props: {osc.detectedProps}");
        Console.WriteLine($"     hips {avatar.TargetBonePositions()[(int)HumanBodyBones.Hips]} {rotations[(int)HumanBodyBones.Hips]}"
            + $" | left upper arm {rotations[(int)HumanBodyBones.LeftUpperArm]} | actor scale {scale.GetActorScale()}"
            + $" | prop {prop.GetPropPosition()} {prop.GetPropRotation()}");
    }
    Thread.Sleep(1000 / 60);
}

// As a user would: the first entry that the picker offers, once it offers one.
static void PickFirst(Node node, string input, string current, AutoCompleteList list)
{
    if (current == "" && list.entries.Count > 0) node.SetDataInput(input, list.entries[0].value);
}
