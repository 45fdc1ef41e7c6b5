// Stand-in for Microsoft.Web.Administration.ServerManager (IIS management API, Windows host; not served on NuGet).
// Plain stand-in: no IIS behind it. What the callers commit is kept in an applicationHost.config-like XML file,
// <program folder>/inetsrv/config/applicationHost.config, so a later run (or a reader) finds it there.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public static readonly string ApplicationHostConfigurationPath =
            Path.Combine(AppContext.BaseDirectory, "inetsrv", "config", "applicationHost.config");

        private readonly XDocument _document;
        private readonly XElement _host;

        public ServerManager()
        {
            _document = File.Exists(ApplicationHostConfigurationPath)
                ? XDocument.Load(ApplicationHostConfigurationPath)
                : new XDocument(new XElement("configuration"));
            _host = ConfigurationElement.GetOrAdd(_document.Root, "system.applicationHost");
            Sites = new SiteCollection(ConfigurationElement.GetOrAdd(_host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(ConfigurationElement.GetOrAdd(_host, "applicationPools"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ApplicationHostConfigurationPath));
            _document.Save(ApplicationHostConfigurationPath);
        }

        // The site's web configuration, kept as <location path="siteName"> in the same file.
        public Configuration GetWebConfiguration(string siteName)
        {
            var location = _document.Root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == siteName);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", siteName));
                _document.Root.Add(location);
            }
            return new Configuration(location);
        }

        public void Dispose()
        {
        }
    }
}
