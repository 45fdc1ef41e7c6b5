/*
 * Binds a data access provider, a command type and one command text, and forwards each call, with
 * the caller's parameters, to the matching provider method. Instances are built by
 * QueryTemplate.On, which has already picked the text for the provider's type. The same Query can
 * therefore run many times with different parameter sets.
 */
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace FenriRio.DataAccess
{
    public class Query
    {
        private DataAccessProvider _dataAccess;
        private CommandType _commandType;
        private string _query;

        internal Query(DataAccessProvider dataAccess, CommandType commandType, string query)
        {
            _dataAccess = dataAccess;
            _commandType = commandType;
            _query = query;
        }

        public DataSet GetDataSet(params Parameter[] parameters)
        {
            return _dataAccess.GetDataSet(_commandType, _query, parameters);
        }

        public IDataReader GetDataReader(params Parameter[] parameters)
        {
            return _dataAccess.GetDataReader(_commandType, _query, parameters);
        }

        public IEnumerable<T> GetData<T>(params Parameter[] parameters) where T : DataObject
        {
            return _dataAccess.GetData<T>(_commandType, _query, parameters);
        }

        public T GetScalar<T>(params Parameter[] parameters)
        {
            return _dataAccess.GetScalar<T>(_commandType, _query, parameters);
        }

        public IEnumerable<T> GetScalarList<T>(params Parameter[] parameters)
        {
            return _dataAccess.GetScalarList<T>(_commandType, _query, parameters);
        }

        public XmlReader GetXmlReader(params Parameter[] parameters)
        {
            return _dataAccess.GetXMLReader(_commandType, _query, parameters);
        }

        /// <summary>
        /// Stored procedures go through ExecuteStoredProcedure and always return 0. Only other
        /// command types return the provider's ExecuteQuery result, so a caller can't rely on the
        /// count for procedures.
        /// </summary>
        public int Execute(params Parameter[] parameters)
        {
            if (_commandType == CommandType.StoredProcedure)
            {
                _dataAccess.ExecuteStoredProcedure(_query, parameters);
                return 0;
            }

            return _dataAccess.ExecuteQuery(_query, parameters);
        }

    }
}
