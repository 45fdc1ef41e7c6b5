// Stand-in for Microsoft.Web.Administration's configuration classes (Configuration, ConfigurationSection,
// ConfigurationElement, ConfigurationAttribute(Collection), ConfigurationElementCollection), IIS host, not served.
// Each element is a view over an XML element of the file ServerManager keeps (see ServerManager.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Wraps each configuration object around an XML element of the document ServerManager loads,
    /// so reads and writes change that document directly.
    /// </summary>
    public class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        // sectionPath as "system.webServer/staticContent"
        public ConfigurationSection GetSection(string sectionPath)
        {
            var element = _root;
            // Each path segment is found or created as a child element, so any path succeeds here,
            // unlike the real GetSection, which throws for an undeclared section.
            foreach (var name in sectionPath.Split('/'))
            {
                element = ConfigurationElement.GetOrAdd(element, name);
            }
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
            Attributes = new ConfigurationAttributeCollection(element);
        }

        internal XElement Element { get; }

        public ConfigurationAttributeCollection Attributes { get; }

        public object this[string attributeName]
        {
            get { return Attributes[attributeName].Value; }
            set { Attributes[attributeName].Value = value; }
        }

        internal static XElement GetOrAdd(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            Element.Add(element.Element);
            return element;
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Element.Elements().Select(e => new ConfigurationElement(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        internal ConfigurationAttributeCollection(XElement element)
        {
            _element = element;
        }

        public ConfigurationAttribute this[string name] => new ConfigurationAttribute(_element, name);
    }

    public class ConfigurationAttribute
    {
        private readonly XElement _element;
        private readonly string _name;

        internal ConfigurationAttribute(XElement element, string name)
        {
            _element = element;
            _name = name;
        }

        public object Value
        {
            // Gives the attribute's raw string, or null when it is absent, whereas the real class
            // returns a schema-typed value and falls back to the schema default.
            get { return (string)_element.Attribute(_name); }
            set { _element.SetAttributeValue(_name, value); }
        }
    }
}
