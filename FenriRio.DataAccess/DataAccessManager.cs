/*
 * Loads a data access configuration, creates one provider object for each configured provider, and
 * serves query templates by name. Each provider receives the manager as a constructor argument,
 * which is how its QueryByName reaches back here.
 */
using System;
using System.Collections.Generic;

namespace FenriRio.DataAccess
{
    public class DataAccessManager
    {
        private static readonly object _defaultLock = new object();
        private static DataAccessManager _default;

        private IDictionary<string, QueryTemplate> _queries;

        // The manager of FenriRio.DataAccess.config in the working directory, read on first use.
        public static DataAccessManager Default
        {
            get
            {
                // The lock makes concurrent first calls share one instance and one read of the
                // configuration file.
                lock (_defaultLock)
                {
                    if (_default == null)
                    {
                        _default = new DataAccessManager();
                    }
                    return _default;
                }
            }
        }

        public IDictionary<string, DataAccessProvider> Providers { get; private set; }

        public DataAccessManager() : this(new DataAccessConfiguration())
        {
        }

        public DataAccessManager(string configurationFile) : this(new DataAccessConfiguration(configurationFile))
        {
        }

        private DataAccessManager(DataAccessConfiguration configuration)
        {
            _queries = configuration.Queries;
            Providers = new Dictionary<string, DataAccessProvider>();

            foreach (DataAccessConfiguration.ProviderElement provider in configuration.Providers)
            {
                // With throwOnError set, a type name that cannot be resolved throws instead of
                // returning null.
                Type type = Type.GetType(provider.Type, true);
                // The type needs a public constructor taking name, connection string and manager.
                // A repeated provider name makes Add throw.
                Providers.Add(provider.Name,
                    (DataAccessProvider)Activator.CreateInstance(type, provider.Name, provider.ConnectionString, this));
            }
        }

        internal QueryTemplate QueryByName(string name)
        {
            QueryTemplate template;
            if (_queries.TryGetValue(name, out template))
            {
                return template;
            }

            // Unknown names fail here rather than returning null, so callers never receive a
            // missing template.
            throw new DataAccessException($"Query {name} not found");
        }
    }
}
