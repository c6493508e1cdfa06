// Stand-in for the test executive's framework (not the maker's code): the base of the serializers that read connection configuration XML; objects are made through the serialization manager, which names and stores them.
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Xml;
using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMComponents.Connections
{
    public abstract class ConnectionSerializer
    {
        public abstract object Deserialize(IDesignerSerializationManager manager, object value);

        public abstract object Serialize(IDesignerSerializationManager manager, object value);

        /// <summary>The serializer of the given type of object, or null.</summary>
        public static object GetSerializer(Type objectType, Type serializerType)
        {
            if (objectType != null && typeof(ConnectionModule).IsAssignableFrom(objectType)
                && (serializerType == null || serializerType.IsAssignableFrom(typeof(ConnectionModuleSerializer))))
                return new ConnectionModuleSerializer();
            return null;
        }

        /// <summary>The child elements of the node with the given local name.</summary>
        protected IList FindNodes(XmlNode node, string tag)
        {
            ArrayList nodes = new ArrayList();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.LocalName == tag)
                    nodes.Add(child);
            }
            return nodes;
        }

        /// <summary>Makes the object of the node through the manager (named by the node's Name, added to its container),
        /// then reads its attributes into the properties of the same names and its child elements.</summary>
        protected object DeserializeObject(IDesignerSerializationManager manager, Type type, XmlNode node)
        {
            XmlElement element = (XmlElement)node;
            object result = manager.CreateInstance(type, new object[0], element.GetAttribute("Name"), true);
            ReadAttributes(result, element);
            if (result is State && !element.HasAttribute("AcquisitionName"))
                ((State)result).AcquisitionName = element.GetAttribute("Name");
            if (result is ConnectionAsset && !element.HasAttribute("AcquisitionName"))
                ((ConnectionAsset)result).AcquisitionName = element.GetAttribute("Name");
            ReadChildren(result, element);
            return result;
        }

        /// <summary>Sets each attribute (but Name) on the writable property of its name, converted from its text.</summary>
        protected static void ReadAttributes(object target, XmlElement element)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(target);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                PropertyDescriptor property = properties[attribute.LocalName];
                if (attribute.LocalName == "Name" || property == null || property.IsReadOnly)
                    continue;
                property.SetValue(target, property.Converter.ConvertFromInvariantString(attribute.Value));
            }
        }

        /// <summary>Reads the child elements the object's kind has: prompts, paths, transitions, elements.</summary>
        protected static void ReadChildren(object target, XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                switch (child.LocalName)
                {
                    case "Prompt":
                        PropertyDescriptor prompt = TypeDescriptor.GetProperties(target)["Prompt"];
                        if (prompt != null)
                            prompt.SetValue(target, ReadPrompt(new Prompt(), child));
                        break;
                    case "DisconnectPrompt":
                        ((Path)target).DisconnectPrompt = (DisconnectPrompt)ReadPrompt(new DisconnectPrompt(), child);
                        break;
                    case "ConnectionPath":
                        if (target is ExclusivePaths)
                            ((ExclusivePaths)target).Paths.Add(child.InnerText.Trim());
                        break;
                    case "ConnectionPaths":
                        foreach (XmlNode pathName in child.ChildNodes)
                        {
                            if (pathName is XmlElement)
                                ((State)target).Paths.Add(pathName.InnerText.Trim());
                        }
                        break;
                    case "TransitionFrom":
                        StateTransition transition = new StateTransition();
                        ReadAttributes(transition, child);
                        ReadChildren(transition, child);
                        ((State)target).StateTransitions.Add(transition);
                        break;
                    case "PathElements":
                        PathElementCollection elements = new PathElementCollection();
                        ReadAttributes(elements, child);
                        foreach (XmlNode elementNode in child.ChildNodes)
                        {
                            if (!(elementNode is XmlElement))
                                continue;
                            PathElement pathElement = new PathElement();
                            ReadAttributes(pathElement, (XmlElement)elementNode);
                            foreach (XmlNode endNode in elementNode.ChildNodes)
                            {
                                if (endNode is XmlElement)
                                    pathElement.Ends.Add(new PathEnd(((XmlElement)endNode).GetAttribute("AssetName"),
                                        ((XmlElement)endNode).GetAttribute("PortName")));
                            }
                            elements.Add(pathElement);
                        }
                        ((Path)target).PathElements.Add(elements);
                        break;
                }
            }
        }

        private static Prompt ReadPrompt(Prompt prompt, XmlElement element)
        {
            prompt.Kind = PromptKind.Static;
            ReadAttributes(prompt, element);
            prompt.IsHtml = prompt.HtmlFile.Length > 0;
            foreach (XmlNode node in element.ChildNodes)
            {
                if (!(node is XmlElement))
                    continue;
                FilteredPromptInfo filtered = new FilteredPromptInfo();
                ReadAttributes(filtered, (XmlElement)node);
                filtered.IsHtml = filtered.HtmlFile.Length > 0;
                prompt.FilteredPrompts.Add(filtered);
            }
            return prompt;
        }
    }
}
