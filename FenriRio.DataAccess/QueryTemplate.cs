/*
 * Holds one named query's command text for each provider type string, kept in a dictionary, and
 * turns it into a runnable Query for a given provider. Texts are registered with AddForType. On
 * then looks up the provider's ProviderType and throws DataAccessException, naming both the type
 * and the query, when no text was registered. QueryType names two kinds of query: by name or
 * custom.
 */
using System.Collections.Generic;
using System.Data;

namespace FenriRio.DataAccess
{
    internal class QueryTemplate
    {
        private IDictionary<string, string> _sqlCommands;

        public string Name { get; private set; }

        public CommandType CommandType { get; private set; }

        public QueryTemplate(string name, CommandType commandType)
        {
            Name = name;
            CommandType = commandType;
            _sqlCommands = new Dictionary<string, string>();
        }

        internal QueryTemplate(string name, CommandType commandType, string dataAccessType, string queryText) : this(name, commandType)
        {
            AddForType(dataAccessType, queryText);
        }

        /// <summary>
        /// Adding again for the same type overwrites the earlier text rather than throwing.
        /// </summary>
        internal void AddForType(string type, string queryText)
        {
            _sqlCommands[type] = queryText;
        }

        internal bool ExistsForType(string type)
        {
            return _sqlCommands.ContainsKey(type);
        }

        public Query On(DataAccessProvider dataAccess)
        {
            if (ExistsForType(dataAccess.ProviderType))
            {
                return new Query(dataAccess, CommandType, _sqlCommands[dataAccess.ProviderType]);
            }

            throw new DataAccessException($"No command found for dataAccessType {dataAccess.ProviderType} in query {Name}");
        }

    }

    public enum QueryType
    {
        ByName,
        Custom
    }
}
