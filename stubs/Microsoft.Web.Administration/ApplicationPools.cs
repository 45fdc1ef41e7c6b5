// Stand-in for Microsoft.Web.Administration's ApplicationPoolCollection and ApplicationPool (IIS host, not served):
// <add> elements under <applicationPools> of the file ServerManager keeps.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ApplicationPoolCollection
    {
        private readonly XElement _element;

        internal ApplicationPoolCollection(XElement element)
        {
            _element = element;
        }

        public ApplicationPool this[string name]
        {
            get
            {
                var pool = _element.Elements("add").FirstOrDefault(p => (string)p.Attribute("name") == name);
                return pool == null ? null : new ApplicationPool(pool);
            }
        }

        /// <summary>
        /// A name already present gets a second add element in this stub, unlike
        /// Microsoft.Web.Administration, which refuses a duplicate pool name.
        /// </summary>
        public ApplicationPool Add(string name)
        {
            var pool = new XElement("add", new XAttribute("name", name));
            _element.Add(pool);
            return new ApplicationPool(pool);
        }

        public void Remove(ApplicationPool element)
        {
            element.Element.Remove();
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }
    }
}
