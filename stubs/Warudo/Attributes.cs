// Stand-in for the host program's attributes (Warudo.Core.Attributes): the host reads them to
// register and show plug-ins, assets, nodes and their ports. Only the ones the project puts on;
// the stand-in reads PluginType alone, and the others keep no values.
using System;

namespace Warudo.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginTypeAttribute : Attribute
    {
        public string Id, Name, Description, Author, Version, SupportUrl;
        public Type[] AssetTypes = Array.Empty<Type>();
        public Type[] NodeTypes = Array.Empty<Type>();
    }

    public class NodeTypeAttribute : Attribute
    {
        public string Id, Title, Category;
    }

    public class AssetTypeAttribute : Attribute
    {
        public string Id, Title, Category;
    }

    public class DataInputAttribute : Attribute
    {
        public DataInputAttribute(int order = 0) { }
    }

    public class DataOutputAttribute : Attribute
    {
        public DataOutputAttribute(int order = 0) { }
    }

    public class FlowOutputAttribute : Attribute { }

    public class TriggerAttribute : Attribute { }

    public class LabelAttribute : Attribute
    {
        public LabelAttribute(string label) { }
    }

    public class SectionAttribute : Attribute
    {
        public SectionAttribute(string title) { }
    }

    public class HiddenIfAttribute : Attribute
    {
        public HiddenIfAttribute(string method) { }
    }

    public class DisabledIfAttribute : Attribute
    {
        public DisabledIfAttribute(string method) { }
    }

    public class AutoCompleteAttribute : Attribute
    {
        public AutoCompleteAttribute(string method, bool forceSelection = false, string placeholder = null) { }
    }

    public class FloatSliderAttribute : Attribute
    {
        public FloatSliderAttribute(float min, float max, float step) { }
    }
}
