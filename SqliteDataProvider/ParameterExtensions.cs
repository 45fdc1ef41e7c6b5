/*
 * Converts between the library's Parameter and Microsoft.Data.Sqlite's SqliteParameter in both
 * directions, copying type, direction, name, size, source-column mapping and value.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace FenriRio.DataAccess.Sqlite
{
	public static class ParameterExtensions
	{
		public static SqliteParameter ToSql(this Parameter p)
		{
			SqliteParameter result = new SqliteParameter();
			// If assigning the type throws, the parameter falls back to DbType.Object.
			try
			{
				result.DbType = p.DbType;
			}
			catch
			{
				result.DbType = DbType.Object;
			}
			// Zero is not a ParameterDirection member, so an unset direction becomes Input.
			result.Direction = (p.Direction == 0)
				? ParameterDirection.Input : p.Direction;
			result.ParameterName = p.ParameterName;
			result.Size = p.Size;
			result.SourceColumn = p.SourceColumn;
			result.SourceColumnNullMapping = p.SourceColumnNullMapping;
			// Null becomes DBNull.Value so the parameter binds SQL NULL.
			result.Value = p.Value ?? DBNull.Value;

			return result;
		}

		/// <summary>
		/// Writes the values into p itself and returns that same instance.
		/// </summary>
		public static Parameter FromSql(this Parameter p, SqliteParameter sql)
		{
			try
			{
				p.DbType = sql.DbType;
			}
			catch
			{
				p.DbType = DbType.Object;
			}
			p.Direction = sql.Direction;
			p.ParameterName = sql.ParameterName;
			p.Size = sql.Size;
			p.SourceColumn = sql.SourceColumn;
			p.SourceColumnNullMapping = sql.SourceColumnNullMapping;
			p.Value = sql.Value;

			return p;
		}
	}
}
