// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    // A parsed UXML file. Tags name element types by namespace and class (ui: is UnityEngine.UIElements);
    // the attributes read are name, class and text, and <Bindings> holds the element's data bindings.
    public class VisualTreeAsset : ScriptableObject
    {
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private XElement root;

        internal static VisualTreeAsset FromUxml(string text)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.root = XDocument.Parse(text).Root;
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            foreach (var x in root.Elements())
                container.Add(Create(x));
            return container;
        }

        private static VisualElement Create(XElement x)
        {
            var ve = (VisualElement)Activator.CreateInstance(ElementType(x.Name));
            ve.name = (string)x.Attribute("name");
            foreach (var cls in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                ve.AddToClassList(cls);
            if (ve is TextElement textElement && x.Attribute("text") != null)
                textElement.text = (string)x.Attribute("text");
            // Every child tag except Bindings becomes an element of the named type; the engine
            // treats Style, Template and Instance tags specially, which this stub does not.
            foreach (var child in x.Elements())
            {
                if (child.Name.LocalName == "Bindings")
                {
                    foreach (var b in child.Elements())
                        DataBinding.Bind(ve, (string)b.Attribute("property"), (string)b.Attribute("data-source-path"));
                }
                else
                    ve.Add(Create(child));
            }
            return ve;
        }

        private static Type ElementType(XName tag)
        {
            var fullName = tag.NamespaceName.Length > 0 ? tag.NamespaceName + "." + tag.LocalName : tag.LocalName;
            if (!types.TryGetValue(fullName, out var type))
            {
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
                       ?? throw new ArgumentException("Unknown UXML element type: " + fullName);
                types[fullName] = type;
            }
            return type;
        }
    }
}
