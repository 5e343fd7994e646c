using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalriRen.Core;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Graphs;
using Warudo.Core.Plugins;
using Warudo.Core.Scenes;
using Xunit;

// The host stand-in's opened scene is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part in the tests: the plug-in loaded once, a new opened scene a test,
/// frames run, and OSC sent over loopback.</summary>
static class Host
{
    static Host() => Plugin.Load<CalriRenStreamPlugin>();

    public static OscInputAsset NewScene()
    {
        Context.OpenedScene = new Scene();
        return Context.OpenedScene.AddAsset<OscInputAsset>();
    }

    public static T AddNode<T>(OscInputAsset osc) where T : Node, new()
    {
        var graph = new Graph { Name = typeof(T).Name, Enabled = true };
        Context.OpenedScene.AddGraph(graph);
        var node = graph.AddNode<T>();
        node.SetDataInput("oscInputAsset", osc);
        return node;
    }

    /// <summary>Runs frames until the condition holds; false after two seconds.</summary>
    public static bool RunUntil(Func<bool> condition, double seconds = 2)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Context.OpenedScene.Update();
            if (condition()) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Context.OpenedScene.Update();
    }

    /// <summary>Sends a motion or prop message to the asset's motion port and runs frames until it
    /// has arrived.</summary>
    public static void SendUntilReceived(OscInputAsset osc, byte[] message)
    {
        int received = 0;
        Action<MotionData> motion = _ => received++;
        Action<PropData> prop = _ => received++;
        osc.onDataReceived += motion;
        osc.onPropDataReceived += prop;
        Send(osc.OSC_SERVER_PORT, message);
        Assert.True(RunUntil(() => received == 1));
        osc.onDataReceived -= motion;
        osc.onPropDataReceived -= prop;
    }

    /// <summary>What the action prints on the console.</summary>
    public static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new System.IO.StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public static void Send(int port, byte[] datagram)
    {
        using var client = new UdpClient();
        client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    public static byte[] Message(string address, params object[] args)
    {
        var tags = new StringBuilder(",");
        var body = new List<byte>();
        foreach (var arg in args)
        {
            switch (arg)
            {
                case int i: tags.Append('i'); body.AddRange(BigEndian(i)); break;
                case float f: tags.Append('f'); body.AddRange(BigEndian(BitConverter.SingleToInt32Bits(f))); break;
                case string s: tags.Append('s'); body.AddRange(Padded(s)); break;
                case byte[] b:
                    tags.Append('b');
                    body.AddRange(BigEndian(b.Length));
                    body.AddRange(b.Concat(new byte[(4 - b.Length % 4) % 4]));
                    break;
            }
        }
        return Padded(address).Concat(Padded(tags.ToString())).Concat(body).ToArray();
    }

    public static byte[] Bundle(params byte[][] elements) =>
        Padded("#bundle").Concat(new byte[8]).Concat(elements.SelectMany(e => BigEndian(e.Length).Concat(e))).ToArray();

    /// <summary>A motion message: s name, b motion bytes, f upper leg, f lower leg, f hip to upper
    /// leg, f root x, y, z, and f height offset where given.</summary>
    public static byte[] Motion(string actor, byte[] data, float upperLeg = 0.45f, float lowerLeg = 0.45f, float hipToUpperLeg = 0.1f, Vector3 root = default, float? heightOffset = null)
    {
        var args = new List<object> { actor, data, upperLeg, lowerLeg, hipToUpperLeg, root.x, root.y, root.z };
        if (heightOffset != null) args.Add(heightOffset.Value);
        return Message("/CALRIREN/Stream/Motion", args.ToArray());
    }

    /// <summary>The motion bytes: the hip position, then w, x, y, z of each bone of
    /// BoneUtility.BoneList, little-endian floats; bones not in rotations are identity.</summary>
    public static byte[] MotionBytes(Vector3 hips, Dictionary<HumanBodyBones, Quaternion> rotations = null, int bones = -1)
    {
        var floats = new List<float> { hips.x, hips.y, hips.z };
        foreach (var bone in BoneUtility.BoneList.Take(bones < 0 ? BoneUtility.BoneList.Length : bones))
        {
            var q = rotations != null && rotations.TryGetValue(bone, out var r) ? r : Quaternion.identity;
            floats.AddRange(new[] { q.w, q.x, q.y, q.z });
        }
        return floats.SelectMany(BitConverter.GetBytes).ToArray();
    }

    public static byte[] Prop(string name, int type, Vector3 position, Quaternion rotation, Vector3 scale) =>
        Message("/CALRIREN/Stream/Motion/Props", type, 0, name, position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w, scale.x, scale.y, scale.z);

    static IEnumerable<byte> BigEndian(int value) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));

    static byte[] Padded(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return bytes.Concat(new byte[4 - bytes.Length % 4]).ToArray();
    }

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    public static void Near(Quaternion expected, Quaternion actual) =>
        Assert.True(Mathf.Abs(Quaternion.Dot(expected, actual)) > 0.9999f, $"expected {expected}, got {actual}");
}
