// Stand-in for the host program (Warudo.Core): its entities, graphs, opened scene and service, kept
// to what the plug-in calls and to the host's part that the tests and the example run: loading a
// plug-in, creating an asset in the opened scene, and running a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Warudo.Core.Graphs;
using Warudo.Core.Plugins;
using Warudo.Core.Scenes;

namespace Warudo.Core
{
    /// <summary>What nodes and assets share: data inputs set by name, and watchers on them.</summary>
    public abstract class Entity
    {
        readonly Dictionary<string, List<Action>> watchers = new Dictionary<string, List<Action>>();

        protected virtual void OnCreate() { }

        protected virtual void OnDestroy() { }

        internal void Create() => OnCreate();

        /// <summary>Runs the action whenever the input is set; the stand-in ignores the flag.</summary>
        public void Watch(string dataInput, Action onChange, bool deep = false)
        {
            if (!watchers.TryGetValue(dataInput, out var list)) watchers[dataInput] = list = new List<Action>();
            list.Add(onChange);
        }

        /// <summary>Sets the input's field and runs its watchers, as when a user changes it.</summary>
        public void SetDataInput(string dataInput, object value)
        {
            var field = GetType().GetField(dataInput) ?? throw new ArgumentException($"No data input '{dataInput}' on {GetType().Name}");
            field.SetValue(this, value);
            if (watchers.TryGetValue(dataInput, out var list))
            {
                foreach (var onChange in list.ToList()) onChange();
            }
        }

        /// <summary>The host shows the input's new value in its editor; the stand-in has none.</summary>
        public void BroadcastDataInput(string dataInput) { }
    }

    public static class Context
    {
        public static Scene OpenedScene { get; set; } = new Scene();
        public static Service Service { get; } = new Service();
        internal static List<Plugin> Plugins { get; } = new List<Plugin>();
    }

    public class Service
    {
        public void PromptMessage(string title, string message) => Console.WriteLine($"[{title}] {message}");

        public void BroadcastOpenedScene() { }
    }
}

namespace Warudo.Core.Scenes
{
    public abstract class Asset : Entity
    {
        public bool Active { get; private set; }

        public void SetActive(bool active) => Active = active;

        public virtual void OnPreUpdate() { }
    }

    public class Scene
    {
        public List<Asset> Assets { get; } = new List<Asset>();
        public List<Graph> Graphs { get; } = new List<Graph>();

        /// <summary>Creates the asset in this scene and runs its OnCreate.</summary>
        public T AddAsset<T>() where T : Asset, new()
        {
            var asset = new T();
            Assets.Add(asset);
            asset.Create();
            return asset;
        }

        public void AddGraph(Graph graph) => Graphs.Add(graph);

        /// <summary>One frame: every asset's OnPreUpdate, then the enabled graphs.</summary>
        public void Update()
        {
            foreach (var asset in Assets.ToList()) asset.OnPreUpdate();
            foreach (var graph in Graphs.Where(g => g.Enabled).ToList()) graph.Update();
        }
    }
}

namespace Warudo.Core.Graphs
{
    public abstract class Node : Entity
    {
        /// <summary>The loaded plug-in whose PluginType lists this node's type.</summary>
        public Plugin Plugin { get; internal set; }
        public Graph Graph { get; internal set; }

        public virtual void OnUpdate() { }

        /// <summary>Runs the flow inputs connected to the output at once; the stand-in ignores the flag.</summary>
        public void InvokeFlow(string flowOutput, bool deferred = false)
        {
            foreach (var (source, output, destination, input) in Graph?.FlowConnections ?? new())
            {
                if (source == this && output == flowOutput) destination.GetType().GetMethod(input)?.Invoke(destination, null);
            }
        }

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public class Continuation { }

    public class Graph
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public List<Node> Nodes { get; } = new List<Node>();
        public List<(Node source, string output, Node destination, string input)> DataConnections { get; } = new();
        public List<(Node source, string output, Node destination, string input)> FlowConnections { get; } = new();

        /// <summary>Creates the node as the host does: its plug-in set, then OnCreate.</summary>
        public T AddNode<T>() where T : Node, new()
        {
            var node = new T { Graph = this, Plugin = Context.Plugins.Find(p => p.PluginType.NodeTypes.Contains(typeof(T))) };
            Nodes.Add(node);
            node.Create();
            return node;
        }

        public void AddDataConnection(Node source, string output, Node destination, string input) =>
            DataConnections.Add((source, output, destination, input));

        public void AddFlowConnection(Node source, string output, Node destination, string input) =>
            FlowConnections.Add((source, output, destination, input));

        /// <summary>Copies each connected output that its node has into its input, then runs every node's OnUpdate.</summary>
        internal void Update()
        {
            foreach (var (source, output, destination, input) in DataConnections)
            {
                switch (source.GetType().GetMember(output).FirstOrDefault())
                {
                    case MethodInfo method: destination.SetDataInput(input, method.Invoke(source, null)); break;
                    case FieldInfo field: destination.SetDataInput(input, field.GetValue(source)); break;
                }
            }
            foreach (var node in Nodes.ToList()) node.OnUpdate();
        }
    }
}
