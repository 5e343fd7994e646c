/*
 * Drives a live OscInputAsset through the Host helpers by sending real datagrams to its ports,
 * running frames until a condition holds, and then reading its events, handlers and status
 * strings. The tests cover the decoded motion and prop events, bundle unpacking, address-pattern
 * dispatch, dropped input, falling back to a free port and the expiry of detected actors and
 * props.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class OscInputAssetTests
{
    [Fact]
    public void MotionAndPropMessagesReachTheirEventsAndTheStatus()
    {
        var osc = Host.NewScene();
        // With one port the status shows a single number; turning on useSeparatePropPort below
        // restarts it so that the status names both ports.
        Assert.Equal($"● Running (Port: {osc.OSC_SERVER_PORT})", osc.serverStatus);
        osc.SetDataInput(nameof(osc.useSeparatePropPort), true);
        Assert.Equal($"● Running (Motion: {osc.OSC_SERVER_PORT}, Prop: {osc.OSC_PROP_PORT})", osc.serverStatus);
        var motions = new List<MotionData>();
        var props = new List<PropData>();
        osc.onDataReceived += motions.Add;
        osc.onPropDataReceived += props.Add;
        // Waiting for "No Data" first means the later check on dataRate can only pass because of
        // the messages sent in this test.
        Host.RunUntil(() => osc.dataRate == "No Data");

        var data = Host.MotionBytes(new Vector3(0, 1, 0));
        // The trailing 150 is expected back as a heightOffset of 1.5 further down, so the value
        // arrives divided by 100.
        Host.Send(osc.OSC_SERVER_PORT, Host.Motion("Ken", data, 0.4f, 0.5f, 0.1f, new Vector3(1, 2, 3), 150f));
        Host.Send(osc.OSC_PROP_PORT, Host.Prop("Ball", 1, new Vector3(4, 5, 6), new Quaternion(0, 0.6f, 0, 0.8f), new Vector3(0.2f, 0.3f, 0.4f)));
        // RunUntil's result is asserted, so a timeout fails here rather than at an index into an
        // empty list.
        Assert.True(Host.RunUntil(() => motions.Count == 1 && props.Count == 1));

        var motion = motions[0];
        Assert.Equal("Ken", motion.targetActorName);
        Assert.Equal(data, motion.data);
        Assert.Equal((0.4f, 0.5f, 0.1f), (motion.upperLegLength, motion.lowerLegLength, motion.hipToUpperLegLength));
        Host.Near(new Vector3(1, 2, 3), motion.rootPosition);
        Assert.Equal(1.5f, motion.heightOffset, 5);
        var prop = props[0];
        Assert.Equal((1, "Ball"), (prop.propType, prop.propName));
        Host.Near(new Vector3(4, 5, 6), prop.propPosition);
        Host.Near(new Quaternion(0, 0.6f, 0, 0.8f), prop.propRotation);
        Host.Near(new Vector3(0.2f, 0.3f, 0.4f), prop.propScale);
        Assert.True(Host.RunUntil(() => osc.dataRate != "No Data"));
        // The rate must be a whole number of one or more followed by " FPS", so a zero rate fails.
        Assert.Matches(@"^[1-9]\d* FPS$", osc.dataRate);

        // A bundle's messages, nested bundles included, are each dispatched; no height offset is 0.
        Host.Send(osc.OSC_SERVER_PORT, Host.Bundle(Host.Motion("Ann_Ani", data), Host.Bundle(Host.Prop("Bat", 0, Vector3.zero, Quaternion.identity, Vector3.one))));
        // The bundle went to the motion port, yet its nested prop still reaches
        // onPropDataReceived.
        Assert.True(Host.RunUntil(() => motions.Count == 2 && props.Count == 2));
        Assert.Equal(0f, motions[1].heightOffset);
        // The list is sorted by name and tagged from the name: "Ann_Ani" is shown as "Ann(A)", and
        // the plain "Ken" as "Ken(L)".
        Assert.Equal(("Ann(A), Ken(L)", "2"), (osc.detectedActors, osc.actorCount));
        Assert.Equal(("Ball, Bat", "2"), (osc.detectedProps, osc.propCount));
        Assert.True(Host.RunUntil(() => osc.dataRate.EndsWith("× 2 actors")));
    }

    [Fact]
    public void PatternAddressesReachEveryMatchingHandlerOnce()
    {
        var osc = Host.NewScene();
        var got = new List<string>();
        OscInputAsset.OscMessageHandler alpha = m => got.Add("alpha " + m.Address);
        OscInputAsset.OscMessageHandler beta = m => got.Add("beta " + m.Address);
        Assert.True(osc.AddHandler("/test/alpha", alpha));
        // Adding the same delegate to the same address again is refused and reports false.
        Assert.False(osc.AddHandler("/test/alpha", alpha));
        osc.AddHandler("/test/beta", beta);

        foreach (var address in new[] { "/test/alpha", "/test/{gamma,alpha}", "/test/*", "/test/[a-c]eta", "/test/[!b]lpha", "/test/?eta", "/other/*" })
        {
            Host.Send(osc.OSC_SERVER_PORT, Host.Message(address));
        }
        Assert.True(Host.RunUntil(() => got.Count == 7));
        Assert.Equal(new[] { "alpha /test/alpha", "alpha /test/{gamma,alpha}", "alpha /test/*", "beta /test/*", "beta /test/[a-c]eta", "alpha /test/[!b]lpha", "beta /test/?eta" }, got);

        Assert.True(osc.RemoveHandler("/test/alpha", alpha));
        // A second removal finds nothing and reports false.
        Assert.False(osc.RemoveHandler("/test/alpha", alpha));
        got.Clear();
        Host.Send(osc.OSC_SERVER_PORT, Host.Message("/test/*"));
        Assert.True(Host.RunUntil(() => got.Count == 1));
        // The extra frames give a stale second delivery time to appear before the exact list is
        // checked.
        Host.Frames(3);
        Assert.Equal(new[] { "beta /test/*" }, got);
    }

    [Fact]
    public void DatagramsThatAreNotOscAndUnreadableAddressesAreDropped()
    {
        var osc = Host.NewScene();
        var got = new List<string>();
        osc.AddHandler("/test/alpha", m => got.Add(m.Address));
        // Bytes that do not form an OSC packet are ignored.
        Host.Send(osc.OSC_SERVER_PORT, Encoding.ASCII.GetBytes("hello"));
        // An address with a space is dropped, and no handler sees it.
        Host.Send(osc.OSC_SERVER_PORT, Host.Message("/test/al pha"));
        Host.Send(osc.OSC_SERVER_PORT, Host.Message("/test/alpha"));
        Assert.True(Host.RunUntil(() => got.Count == 1));
        Host.Frames(3);
        Assert.Equal(new[] { "/test/alpha" }, got);
    }

    [Fact]
    public void APortInUseFallsBackToAFreeOne()
    {
        var first = Host.NewScene();
        var second = Host.NewScene();
        // The first scene already holds this port, so the second asset has to pick another one and
        // report it.
        second.SetDataInput(nameof(second.OSC_SERVER_PORT), first.OSC_SERVER_PORT);
        Assert.NotEqual(first.OSC_SERVER_PORT, second.OSC_SERVER_PORT);
        Assert.Equal($"● Running (Port: {second.OSC_SERVER_PORT})", second.serverStatus);
    }

    [Fact]
    public async Task ActorsAndPropsExpireAfterTheirTimeouts()
    {
        var osc = Host.NewScene();
        var avatar = Host.AddNode<CalrirenAvatarStream>(osc);
        Host.Send(osc.OSC_SERVER_PORT, Host.Motion("Ken", Host.MotionBytes(Vector3.zero)));
        Host.Send(osc.OSC_SERVER_PORT, Host.Prop("Ball", 0, Vector3.zero, Quaternion.identity, Vector3.one));
        Assert.True(Host.RunUntil(() => osc.propCount == "1" && osc.actorCount == "1"));

        // After 3.1 s with no traffic, one frame is enough for the asset to clear both its actor
        // and its prop lists.
        Thread.Sleep(3100);
        Host.Frames(1);
        Assert.Equal(("None", "0", "None", "0"), (osc.detectedActors, osc.actorCount, osc.detectedProps, osc.propCount));
        // The avatar stream keeps "Ken" as live for longer than the asset keeps its own detection
        // lists.
        Assert.Equal("Ken (Live)", (await avatar.GetAvailableActors()).entries[0].label);

        // At about 5.1 s without data the avatar stream reports no actors, and no frame runs
        // before this query.
        Thread.Sleep(2000);
        Assert.Equal("No actors detected. Please start CalriRen streaming.", (await avatar.GetAvailableActors()).message);
    }
}
