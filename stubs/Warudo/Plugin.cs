// Stand-in for the host program's plug-in loading (Warudo.Core.Plugins): a plug-in is created from
// its PluginType, and its mod host loads prefabs from the plug-in's folder. A prefab file is
// read for its GameObjects' names and their Transforms' parent links only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Warudo.Core.Attributes;
using YamlDotNet.RepresentationModel;

namespace Warudo.Core.Plugins
{
    public abstract class Plugin
    {
        public PluginTypeAttribute PluginType { get; private set; }
        public ModHost ModHost { get; private set; }

        protected virtual void OnCreate() { }

        protected virtual void OnDestroy() { }

        /// <summary>Loads the plug-in as the host does: its PluginType read, its asset and node
        /// types registered, OnCreate run.</summary>
        public static T Load<T>() where T : Plugin, new()
        {
            var plugin = new T
            {
                PluginType = typeof(T).GetCustomAttribute<PluginTypeAttribute>() ?? throw new InvalidOperationException($"{typeof(T).Name} has no PluginType"),
                ModHost = new ModHost(Path.GetDirectoryName(typeof(T).Assembly.Location))
            };
            Context.Plugins.Add(plugin);
            plugin.OnCreate();
            return plugin;
        }
    }

    public class ModHost
    {
        internal ModHost(string folder) { Assets = new ModAssets(folder); }

        public ModAssets Assets { get; }
    }

    public class ModAssets
    {
        readonly string folder;

        internal ModAssets(string folder) { this.folder = folder; }

        /// <summary>Builds the prefab's GameObject tree from the file at path, in the plug-in's
        /// folder, as an asset: not in the scene.</summary>
        public T Load<T>(string path) where T : UnityEngine.Object
        {
            var yaml = new YamlStream();
            using (var reader = File.OpenText(Path.Combine(folder, path))) yaml.Load(reader);

            var objects = new Dictionary<string, GameObject>();
            var transforms = new List<(string id, string gameObject, string father)>();
            foreach (var document in yaml.Documents)
            {
                var root = (YamlMappingNode)document.RootNode;
                foreach (var (kind, value) in root.Children)
                {
                    var body = (YamlMappingNode)value;
                    if (kind.ToString() == "GameObject") objects[root.Anchor.Value] = new GameObject(body["m_Name"].ToString());
                    if (kind.ToString() == "Transform") transforms.Add((root.Anchor.Value, FileId(body, "m_GameObject"), FileId(body, "m_Father")));
                }
            }

            GameObject prefab = null;
            foreach (var (_, gameObject, father) in transforms)
            {
                var parent = transforms.Find(t => t.id == father).gameObject;
                if (parent == null) prefab = objects[gameObject];
                else objects[gameObject].transform.parent = objects[parent].transform;
            }
            foreach (var gameObject in objects.Values) GameObject.scene.Remove(gameObject);
            return (T)(UnityEngine.Object)prefab;
        }

        static string FileId(YamlMappingNode body, string key) => ((YamlMappingNode)body[key])["fileID"].ToString();
    }
}
