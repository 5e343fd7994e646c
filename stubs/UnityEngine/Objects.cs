// Stand-in for the Unity engine's scene objects (Object, GameObject, Component, Transform), the
// console and the clock, written for this project's build and tests: the engine does not run
// here, and nothing is rendered. Only the members the project uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Copies a GameObject tree (names, active flags, local transforms).</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only each copy's Transform is made: other components, an Animator for one, are not
            // copied, unlike Unity, which clones them all. A Component passed as original throws
            // here, where Unity clones its GameObject.
            var copy = Copy((GameObject)(Object)original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            var from = original.transform;
            copy.transform.SetParentLocal(parent);
            copy.transform.localPosition = from.localPosition;
            copy.transform.localRotation = from.localRotation;
            copy.transform.localScale = from.localScale;
            for (int i = 0; i < from.childCount; i++)
            {
                Copy(from.GetChild(i).gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>A destroyed GameObject is deactivated, taken out of its parent and out of the scene.</summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject is handled, and at once. Unity also destroys a Component passed
            // here, waits until after the frame, and then makes the destroyed object compare equal
            // to null. References here stay non-null.
            if (obj is GameObject go)
            {
                go.SetActive(false);
                go.transform.SetParentLocal(null);
                GameObject.scene.Remove(go);
            }
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        /// <summary>The scene: every GameObject made and not destroyed, but for a loaded prefab's.</summary>
        internal static readonly List<GameObject> scene = new List<GameObject>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        /// <summary>An active GameObject of the scene with that name, or null.</summary>
        public static GameObject Find(string name) => scene.Find(g => g.activeSelf && g.name == name);

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; internal set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                var worldPosition = position;
                var worldRotation = rotation;
                SetParentLocal(value);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void SetParentLocal(Transform value)
        {
            _parent?.children.Remove(this);
            _parent = value;
            _parent?.children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = _parent == null ? point : _parent.InverseTransformPoint(point);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string childName) => children.Find(c => c.name == childName);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Time
    {
        /// <summary>
        /// Unity's Time.time holds still within a frame. This clock keeps running, so two reads in
        /// one Update can differ.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Seconds since start.</summary>
        public static float time => (float)clock.Elapsed.TotalSeconds;
    }
}
