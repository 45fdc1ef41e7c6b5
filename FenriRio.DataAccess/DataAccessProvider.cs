/*
 * Subclasses supply the concrete connection, the parameter name format, and the data set, XML
 * reader and parameter binding for their database. This base class builds every command from a
 * query text, a command type and parameters. Query templates bound to this provider call the
 * internal Get and Execute methods, and each of these creates, runs and disposes one command.
 * Results are mapped into DataObject types, scalars or readers. OpenConnection must come before
 * any command, and BeginTransaction must come before Commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace FenriRio.DataAccess
{
    // One database reached through one ADO.NET provider. OpenConnection opens the connection every command
    // then runs on (inside the transaction, when one is begun) until CloseConnection.
    public abstract class DataAccessProvider
    {
        /// <summary>
        /// Owned by this provider: only OpenConnection replaces it, and CloseConnection disposes
        /// it.
        /// </summary>
        private IDbConnection _connection;
        /// <summary>
        /// Attached to every command CreateCommand builds; null while no transaction is open.
        /// </summary>
        private IDbTransaction _transaction;

        public string Name { get; private set; }

        public string ConnectionString { get; private set; }

        protected DataAccessManager Manager { get; private set; }

        public abstract string ProviderType { get; }

        protected abstract string ParameterFormat { get; }

        /// <summary>
        /// Read once per OpenConnection; the unopened connection it returns is opened and then kept
        /// in _connection.
        /// </summary>
        protected abstract IDbConnection NewConnection { get; }

        public bool IsConnected
        {
            get
            {
                // False before OpenConnection, after CloseConnection, and whenever the
                // connection's own state is no longer Open.
                return _connection != null && _connection.State == ConnectionState.Open;
            }
        }

        protected DataAccessProvider(string name, string connectionString, DataAccessManager manager)
        {
            Name = name;
            ConnectionString = connectionString;
            Manager = manager;
        }

        protected abstract int _Delete(DataObject obj);

        protected abstract int _Insert(DataObject obj);

        protected abstract int _Update(DataObject obj);

        protected abstract DataSet GetDataSet(IDbCommand selectCommand);

        protected abstract XmlReader GetXMLReader(IDbCommand selectCommand);

        protected abstract void SetParameters(IDbCommand command, params Parameter[] parameters);

        // A new provider of the same type on the same database, with a connection of its own.
        public DataAccessProvider Clone()
        {
            // Needs a public constructor taking name, connection string and manager, the same one
            // the manager uses to create providers.
            return (DataAccessProvider)Activator.CreateInstance(GetType(), Name, ConnectionString, Manager);
        }

        public Query QueryByName(string name)
        {
            // An unknown name throws DataAccessException from the manager.
            return Manager.QueryByName(name).On(this);
        }

        public void OpenConnection()
        {
            IDbConnection connection = NewConnection;
            // The new connection is opened before the old one is touched. A failed open therefore
            // disposes only the new connection and leaves any current connection and transaction
            // in place.
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            // The previous connection is closed only after a successful open, and any transaction
            // on it is dropped without a commit.
            CloseConnection();
            _connection = connection;
        }

        public void CloseConnection()
        {
            // The transaction is disposed before the connection it belongs to. Calling this when
            // nothing is open does nothing.
            if (_transaction != null)
            {
                _transaction.Dispose();
                _transaction = null;
            }
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            // Throws DataAccessException when no connection is open.
            _transaction = Connection.BeginTransaction(isolationLevel);
        }

        public void Commit()
        {
            // Requires a begun transaction: with none, _transaction is null and this call throws
            // NullReferenceException.
            _transaction.Commit();
            _transaction.Dispose();
            _transaction = null;
        }

        // Without a transaction there is nothing to undo.
        public void Rollback()
        {
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction.Dispose();
                _transaction = null;
            }
        }

        internal DataSet GetDataSet(CommandType commandType, string query, Parameter[] parameters)
        {
            using (IDbCommand command = CreateCommand(commandType, query, parameters))
            {
                // The command is disposed once the subclass has filled the data set.
                return GetDataSet(command);
            }
        }

        // The command is left to the reader: disposing it would close the reader.
        internal IDataReader GetDataReader(CommandType commandType, string query, Parameter[] parameters)
        {
            // The caller owns the returned reader and must dispose it.
            IDbCommand command = CreateCommand(commandType, query, parameters);
            try
            {
                return command.ExecuteReader();
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        internal IEnumerable<T> GetData<T>(CommandType commandType, string query, Parameter[] parameters) where T : DataObject
        {
            List<T> result = new List<T>();
            using (IDbCommand command = CreateCommand(commandType, query, parameters))
            using (IDataReader reader = command.ExecuteReader())
            {
                // Column names are matched ignoring case. If two columns share a name, the later
                // ordinal wins.
                Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    columns[reader.GetName(i)] = i;
                }

                List<KeyValuePair<PropertyInfo, int>> fields = new List<KeyValuePair<PropertyInfo, int>>();
                // Ordinals are resolved once per call. Only public properties with a
                // FieldAttribute, inherited ones included, whose column appears in the result are
                // filled; all others keep their default value.
                foreach (PropertyInfo property in typeof(T).GetProperties())
                {
                    FieldAttribute field = property.GetCustomAttribute<FieldAttribute>(true);
                    int ordinal;
                    if (field != null && columns.TryGetValue(field.Name, out ordinal))
                    {
                        fields.Add(new KeyValuePair<PropertyInfo, int>(property, ordinal));
                    }
                }

                while (reader.Read())
                {
                    // T needs a public parameterless constructor; one new object is created per
                    // row.
                    T item = (T)Activator.CreateInstance(typeof(T));
                    foreach (KeyValuePair<PropertyInfo, int> field in fields)
                    {
                        field.Key.SetValue(item, ConvertValue(reader.GetValue(field.Value), field.Key.PropertyType));
                    }
                    result.Add(item);
                }
            }
            return result;
        }

        internal T GetScalar<T>(CommandType commandType, string query, Parameter[] parameters)
        {
            using (IDbCommand command = CreateCommand(commandType, query, parameters))
            {
                // With no rows, ExecuteScalar gives null, so a non-nullable value type T comes
                // back as its default, for example 0 for int.
                return (T)ConvertValue(command.ExecuteScalar(), typeof(T));
            }
        }

        internal IEnumerable<T> GetScalarList<T>(CommandType commandType, string query, Parameter[] parameters)
        {
            List<T> result = new List<T>();
            using (IDbCommand command = CreateCommand(commandType, query, parameters))
            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Only the first column of each row is read.
                    result.Add((T)ConvertValue(reader.GetValue(0), typeof(T)));
                }
            }
            return result;
        }

        internal XmlReader GetXMLReader(CommandType commandType, string query, Parameter[] parameters)
        {
            using (IDbCommand command = CreateCommand(commandType, query, parameters))
            {
                // The command is disposed as soon as the subclass returns its XML reader.
                return GetXMLReader(command);
            }
        }

        internal void ExecuteStoredProcedure(string procedure, Parameter[] parameters)
        {
            using (IDbCommand command = CreateCommand(CommandType.StoredProcedure, procedure, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        // Returns the number of rows affected.
        internal int ExecuteQuery(string query, Parameter[] parameters)
        {
            using (IDbCommand command = CreateCommand(CommandType.Text, query, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        private IDbConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    throw new DataAccessException($"Connection of {Name} not open");
                }
                return _connection;
            }
        }

        private IDbCommand CreateCommand(CommandType commandType, string query, Parameter[] parameters)
        {
            // Throws DataAccessException if no connection is open.
            IDbCommand command = Connection.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = query;
            // Null when no transaction is open, so the command then runs outside any transaction.
            command.Transaction = _transaction;
            // parameters must not be null (pass an empty array instead); each one is renamed
            // before binding.
            SetParameters(command, parameters.Select(FormatName).ToArray());
            return command;
        }

        // A copy of the parameter named as the provider's SQL writes it (ParameterFormat): param_x -> @param_x.
        private Parameter FormatName(Parameter parameter)
        {
            // Returns a copy, so the caller's Parameter keeps its bare name and can be reused with
            // another provider's format. Its other properties are carried over unchanged.
            return new Parameter(string.Format(ParameterFormat, parameter.ParameterName), parameter.Value, parameter.Direction)
            {
                DbType = parameter.DbType,
                Size = parameter.Size,
                SourceColumn = parameter.SourceColumn,
                SourceColumnNullMapping = parameter.SourceColumnNullMapping
            };
        }

        // A column value as the property type wants it: DBNull as null, integers of any width, TEXT timestamps as DateTime.
        private static object ConvertValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                // Non-nullable value types get their default, for example 0 for int or false for
                // bool. Nullable and reference types get null.
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                // A value already of the target type is returned unchanged; for example, a long
                // column into a long property needs no conversion.
                return value;
            }
            if (target == typeof(DateTime) && value is string)
            {
                // Parsed with the invariant culture; a string that cannot be read as a date and
                // time throws FormatException.
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            // Other cases convert through IConvertible; for example, a long 5 into an int property
            // gives 5. A value outside the target range throws OverflowException.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
