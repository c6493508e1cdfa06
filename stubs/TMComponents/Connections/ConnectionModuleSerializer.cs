// Stand-in for the test executive's framework (not the maker's code): reads a ConnectionObject element: the module of its Type (ConnectionModule by default) and its ConnectionPath elements.
using System;
using System.ComponentModel.Design.Serialization;
using System.Xml;
using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMComponents.Connections
{
    public class ConnectionModuleSerializer : ConnectionSerializer
    {
        public override object Deserialize(IDesignerSerializationManager manager, object value)
        {
            return DeserializeModule(manager, (XmlNode)value);
        }

        public override object Serialize(IDesignerSerializationManager manager, object value)
        {
            return null;
        }

        public ConnectionModule DeserializeModule(IDesignerSerializationManager manager, XmlNode node)
        {
            XmlElement element = (XmlElement)node;
            ConnectionModule module = (ConnectionModule)manager.CreateInstance(
                ResolveType(manager, element, typeof(ConnectionModule)), new object[0], element.GetAttribute("Name"), true);
            ReadAttributes(module, element);
            if (!element.HasAttribute("AcquisitionName"))
                module.AcquisitionName = element.GetAttribute("Name");
            foreach (XmlNode pathNode in FindNodes(element, "ConnectionPath"))
            {
                XmlElement pathElement = (XmlElement)pathNode;
                Path path = (Path)manager.CreateInstance(ResolveType(manager, pathElement, typeof(Path)), new object[0],
                    pathElement.GetAttribute("Name"), false);
                ReadAttributes(path, pathElement);
                ReadChildren(path, pathElement);
                module.AddPath(path);
            }
            ReadChildren(module, element);
            return module;
        }

        private static Type ResolveType(IDesignerSerializationManager manager, XmlElement element, Type defaultType)
        {
            if (!element.HasAttribute("Type"))
                return defaultType;
            Type type = manager.GetType(element.GetAttribute("Type"));
            if (type == null || !defaultType.IsAssignableFrom(type))
                throw new TypeLoadException("The type " + element.GetAttribute("Type") + " of " + element.GetAttribute("Name")
                    + " is not a " + defaultType.Name);
            return type;
        }
    }
}
