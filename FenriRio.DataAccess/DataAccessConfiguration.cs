/*
 * Builds, from the XML configuration the base class loads, the list of database providers and the
 * named query templates that DataAccessManager uses. CompleteConfiguration fills both collections
 * from the providers and queries sections. For each query it reads the command type and one SQL
 * text per provider type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FenriRio.Core.Configuration;

namespace FenriRio.DataAccess
{
    // Reads FenriRio.DataAccess.config:
    // <dataAccess>
    //   <providers><provider name="..." type="assembly-qualified type" connectionString="..." /></providers>
    //   <queries><query name="..." commandType="Text"><sql type="Sqlite">...</sql></query></queries>
    // </dataAccess>
    internal class DataAccessConfiguration : XmlConfiguration
    {
        /// <summary>
        /// One provider entry as written in the file; its type name is resolved only when the
        /// manager builds the provider.
        /// </summary>
        internal class ProviderElement
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string ConnectionString { get; set; }
        }

        public IList<ProviderElement> Providers { get; private set; }

        /// <summary>
        /// Keyed by query name; each template holds one SQL text per provider type.
        /// </summary>
        public IDictionary<string, QueryTemplate> Queries { get; private set; }

        public DataAccessConfiguration()
        {
        }

        public DataAccessConfiguration(string filename) : base(filename)
        {
        }

        protected override void CompleteConfiguration()
        {
            Providers = new List<ProviderElement>();
            Queries = new Dictionary<string, QueryTemplate>();

            // A missing providers or queries section yields no entries rather than an error,
            // because ChildrenNamed stops on a null parent.
            foreach (ConfigurationElement provider in ChildrenNamed(Root["providers"], "provider"))
            {
                Providers.Add(new ProviderElement
                {
                    Name = provider.Attributes["name"],
                    Type = provider.Attributes["type"],
                    ConnectionString = provider.Attributes["connectionString"]
                });
            }

            foreach (ConfigurationElement query in ChildrenNamed(Root["queries"], "query"))
            {
                string commandType;
                // Without a commandType attribute the query is Text. A given value must name a
                // CommandType member exactly, such as StoredProcedure, or Enum.Parse throws.
                QueryTemplate template = new QueryTemplate(query.Attributes["name"],
                    query.Attributes.TryGetValue("commandType", out commandType)
                        ? (CommandType)Enum.Parse(typeof(CommandType), commandType)
                        : CommandType.Text);

                foreach (ConfigurationElement sql in ChildrenNamed(query, "sql"))
                {
                    // Each sql child adds the text to run when the provider's type matches its
                    // type attribute.
                    template.AddForType(sql.Attributes["type"], sql.Value);
                }

                // A repeated query name makes Dictionary.Add throw, so query names must be unique
                // in the file.
                Queries.Add(template.Name, template);
            }
        }

        // Comments are read as "#comment" children: only elements of the given name count.
        private static IEnumerable<ConfigurationElement> ChildrenNamed(ConfigurationElement parent, string name)
        {
            if (parent == null)
            {
                yield break;
            }

            foreach (ConfigurationElement child in parent.Children)
            {
                if (child != null && child.Name == name)
                {
                    yield return child;
                }
            }
        }
    }
}
