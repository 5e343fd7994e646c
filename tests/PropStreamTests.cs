/*
 * Checks that a CalriRenPropStream bound to an OSC asset follows only the prop it is set to. It
 * lists the detected props for picking, puts the prop where the message says with offsets and the
 * linked avatar scale, and shows only the child shape that matches the received prop type.
 */
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class PropStreamTests
{
    [Fact]
    public async Task StreamedPropMovesSizesAndShowsThePickedProp()
    {
        var osc = Host.NewScene();
        var unbound = Host.AddNode<CalriRenPropStream>(null);
        // A node with no OSC asset returns a message in place of entries.
        Assert.Equal("Please select OSC Input first", (await unbound.GetAvailableProps()).message);
        var prop = Host.AddNode<CalriRenPropStream>(osc);
        // The prefab is loaded, not put in the scene beside its clone.
        Assert.Null(GameObject.Find(prop.propPrefab.name));
        var rotation = Quaternion.Euler(0, 90, 0);
        // SendUntilReceived repeats the datagram until the asset has taken it in, so the prop is
        // listed before the query below.
        Host.SendUntilReceived(osc, Host.Prop("Ball", 0, new Vector3(1, 2, 3), rotation, new Vector3(0.2f, 0.4f, 0.6f)));
        var entries = (await prop.GetAvailableProps()).entries;
        Assert.Equal("Ball", Assert.Single(entries).label);
        prop.SetDataInput(nameof(prop.propName), entries[0].value);
        prop.SetDataInput(nameof(prop.showProp), true);
        prop.SetDataInput(nameof(prop.enableScaleSync), true);
        prop.SetDataInput(nameof(prop.linkedAvatarScale), new Vector3(2, 2, 2));
        prop.SetDataInput(nameof(prop.positionOffset), new Vector3(0, 0.1f, 0));
        prop.SetDataInput(nameof(prop.rotationOffset), new Vector3(0, 0, 90));

        // The same message is sent again so that the settings made above apply to a fresh update.
        Host.SendUntilReceived(osc, Host.Prop("Ball", 0, new Vector3(1, 2, 3), rotation, new Vector3(0.2f, 0.4f, 0.6f)));
        // The position offset turns with this message's rotation, the rotation offset included.
        Host.Near(new Vector3(2, 4, 6.2f), prop.GetPropPosition());
        // The message's Y90 is combined with the Z90 rotation offset.
        Host.Near(new Vector3(0, 90, 90), prop.GetPropRotation());
        var shapes = prop.GetSetPropProperty().ProbObjects;
        var cube = shapes[(int)PropType.Cube].transform;
        // The cube takes the message scale as it is, and the linked avatar scale is not applied
        // here.
        Host.Near(new Vector3(0.2f, 0.4f, 0.6f), cube.localScale);
        Host.Near(new Vector3(0.0625f, -0.22f, 0.27f), cube.localPosition);
        // Only the child for the received type (0, the cube) is active.
        Assert.Equal((true, false), (shapes[0].activeSelf, shapes[1].activeSelf));
        prop.SetDataInput(nameof(prop.showProp), false);
        // Turning off showProp hides the active shape, and turning it back on shows it again.
        Assert.False(shapes[0].activeSelf);
        prop.SetDataInput(nameof(prop.showProp), true);
        Assert.True(shapes[0].activeSelf);

        Host.SendUntilReceived(osc, Host.Prop("Ball", 1, new Vector3(1, 2, 3), rotation, new Vector3(0.2f, 0.4f, 0.6f)));
        // The sphere is scaled evenly to the largest of (0.2,0.4,0.6).
        Host.Near(new Vector3(0.6f, 0.6f, 0.6f), shapes[(int)PropType.Sphere].transform.localScale);
        Assert.Equal((false, true), (shapes[0].activeSelf, shapes[1].activeSelf));

        // Another prop's message changes nothing.
        Host.SendUntilReceived(osc, Host.Prop("Bat", 0, Vector3.zero, Quaternion.identity, Vector3.one));
        Assert.Equal((false, true), (shapes[0].activeSelf, shapes[1].activeSelf));
        Host.Near(new Vector3(0, 90, 90), prop.GetPropRotation());
    }
}
