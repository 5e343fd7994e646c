/*
 * Registers the plugin with Warudo and declares its OSC input asset type and its three node types;
 * its create and destroy steps only call the base class.
 */
using Warudo.Core;
using Cysharp.Threading.Tasks;
using Warudo.Core.Attributes;
using Warudo.Core.Graphs;
using Warudo.Core.Plugins;
using Warudo.Core.Data;

[PluginType(
    Id = "CalriRen.moaplugin",
    Name = "CalriRenPlugin",
    Description = "",
    Author = "Studio Example",
    Version = "1.0.2",
    SupportUrl = "https://www.studio-example.example/ko",
    AssetTypes = new[] { typeof(OscInputAsset) },
    NodeTypes = new[] { typeof(CalrirenAvatarStream), typeof(CalriRenPropStream), typeof(GetActorScaleNode) }
)]
public class CalriRenStreamPlugin : Plugin
{
    protected override void OnCreate()
    {
        base.OnCreate();
	}

    protected override void OnDestroy()
    {

        base.OnDestroy();
    }
}
