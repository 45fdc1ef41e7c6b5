/*
 * Adapts the DataAccessProvider base to SQLite: it reports the provider type, builds connections
 * from the stored connection string, formats parameter placeholders with an at sign, and binds
 * Parameter objects to commands by converting each one with ToSql.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace FenriRio.DataAccess.Sqlite
{
	public class SqliteDataProvider : DataAccessProvider
	{
		public override string ProviderType
		{
			get
			{
				return "Sqlite";
			}
		}
		public SqliteDataProvider(string name, string connectionString, DataAccessManager manager)
			: base(name, connectionString, manager) { }

		protected override string ParameterFormat
		{
			get
			{
				// Formats a parameter name into its placeholder, so id becomes @id.
				return "@{0}";
			}
		}

		protected override IDbConnection NewConnection
		{
			get
			{
				// Each read builds a new, unopened connection from ConnectionString.
				return new SqliteConnection(ConnectionString);
			}
		}

		protected override int _Delete(DataObject obj)
		{
			throw new NotImplementedException();
		}

		protected override int _Insert(DataObject obj)
		{
			throw new NotImplementedException();
		}

		protected override int _Update(DataObject obj)
		{
			throw new NotImplementedException();
		}

		protected override DataSet GetDataSet(IDbCommand selectCommand)
		{
			throw new NotSupportedException();
		}

		protected override XmlReader GetXMLReader(IDbCommand selectCommand)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The command must be a SqliteCommand, or the cast throws InvalidCastException; all
		/// parameters are converted first and then added in one AddRange call.
		/// </summary>
		protected override void SetParameters(IDbCommand command, params Parameter[] parameters)
		{
			((SqliteCommand)command).Parameters.AddRange(
				parameters.Select(p => p.ToSql()).ToArray());
		}
	}
}
