// Stand-in for Microsoft.Web.Administration's SiteCollection, Site, ApplicationDefaults and
// SiteTraceFailedRequestsLogging (IIS host, not served): <site> elements of the file ServerManager keeps.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class SiteCollection
    {
        private readonly XElement _element;

        internal SiteCollection(XElement element)
        {
            _element = element;
        }

        // The characters IIS refuses in a site name.
        public static char[] InvalidSiteNameCharacters()
        {
            return new[] { '\\', '/', '?', ';', ':', '@', '&', '=', '+', '$', ',', '|', '"', '<', '>' };
        }

        public Site this[string name]
        {
            get
            {
                var site = _element.Elements("site").FirstOrDefault(s => (string)s.Attribute("name") == name);
                return site == null ? null : new Site(site);
            }
        }

        /// <summary>
        /// A site name already present is added again in this stub, unlike
        /// Microsoft.Web.Administration, which refuses a duplicate site name.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            var id = _element.Elements("site").Select(s => (long?)s.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            var site = new XElement("site",
                new XAttribute("name", name),
                new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation))));
            _element.Add(site);
            return new Site(site);
        }

        public void Remove(Site element)
        {
            element.Element.Remove();
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public ApplicationDefaults ApplicationDefaults => new ApplicationDefaults(GetOrAdd(Element, "applicationDefaults"));

        public SiteTraceFailedRequestsLogging TraceFailedRequestsLogging => new SiteTraceFailedRequestsLogging(GetOrAdd(Element, "traceFailedRequestsLogging"));
    }

    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get { return (string)this["applicationPool"]; }
            set { this["applicationPool"] = value; }
        }
    }

    public class SiteTraceFailedRequestsLogging : ConfigurationElement
    {
        internal SiteTraceFailedRequestsLogging(XElement element) : base(element)
        {
        }

        public bool Enabled
        {
            get { return (bool?)Element.Attribute("enabled") ?? false; }
            set { Element.SetAttributeValue("enabled", value); }
        }

        public string Directory
        {
            get { return (string)this["directory"]; }
            set { this["directory"] = value; }
        }
    }
}
