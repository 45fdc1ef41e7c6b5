/*
 * Tests the FenriRio data access layer on SQLite. Each test gets a new instance, so the
 * constructor writes a config into its own temp folder with {0} replaced by that folder's database
 * path. It then opens the TEST provider and creates ITEMS, and Dispose closes the connection and
 * deletes the folder. Queries are looked up by name from the config, run with Parameter objects
 * and mapped to Item or Rowid through the Field attributes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using FenriRio.DataAccess;
using Xunit;

namespace FenriRio.DataAccess.Tests
{
    /// <summary>
    /// The field names match the SELECT columns; nullable properties receive SQL NULL as null.
    /// </summary>
    public class Item : DataObject
    {
        [Field("ID")]
        public Int32 id { get; set; }
        [FieldAttribute("NOME")]
        public String nome { get; set; }
        [FieldAttribute("LIVELLO")]
        public Int32? livello { get; set; }
        [FieldAttribute("TS")]
        public DateTime? ts { get; set; }
    }

    /// <summary>
    /// Int64 because last_insert_rowid comes back as a 64-bit integer.
    /// </summary>
    public class Rowid : DataObject
    {
        [FieldAttribute("ID")]
        public Int64 id { get; set; }
    }

    // One class: the working-directory test changes the process's current directory.
    public class DataAccessTests : IDisposable
    {
        /// <summary>
        /// string.Format fills {0} with the database file, and the template has no other braces.
        /// SelOracleOnly has SQL only for Oracle, so the Sqlite provider has nothing to run for it.
        /// </summary>
        private const string CONFIG = @"<?xml version=""1.0"" encoding=""utf-8""?>
<dataAccess>
	<!-- test database -->
	<providers>
		<provider name=""TEST"" type=""FenriRio.DataAccess.Sqlite.SqliteDataProvider, SqliteDataProvider"" connectionString=""Data Source={0}"" />
	</providers>
	<queries>
		<query name=""CreateItems"">
			<sql type=""Sqlite"">CREATE TABLE IF NOT EXISTS ITEMS (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME TEXT, LIVELLO INTEGER, TS TEXT)</sql>
		</query>
		<query name=""InsItem"">
			<sql type=""Sqlite"">INSERT INTO ITEMS (NOME, LIVELLO, TS) VALUES (@param_nome, @param_livello, @param_ts)</sql>
		</query>
		<query name=""SelItems"" commandType=""Text"">
			<sql type=""Sqlite""><![CDATA[SELECT ID, NOME, LIVELLO, TS FROM ITEMS WHERE ID >= @param_id ORDER BY ID]]></sql>
		</query>
		<query name=""SelCountItems"">
			<sql type=""Sqlite"">SELECT COUNT(*) FROM ITEMS</sql>
		</query>
		<query name=""SelTypeofLivello"">
			<sql type=""Sqlite"">SELECT typeof(LIVELLO) FROM ITEMS WHERE ID = @param_id</sql>
		</query>
		<query name=""SelLastInsertRowid"">
			<sql type=""Sqlite"">SELECT last_insert_rowid() AS ID</sql>
		</query>
		<query name=""SelOracleOnly"">
			<sql type=""Oracle"">SELECT 1 FROM DUAL</sql>
		</query>
	</queries>
</dataAccess>";

        private readonly string _dir;
        private readonly DataAccessProvider _db;

        public DataAccessTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "fenririo-dataaccess-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            string configFile = Path.Combine(_dir, "test.config");
            File.WriteAllText(configFile, string.Format(CONFIG, Path.Combine(_dir, "test.db3")));

            _db = new DataAccessManager(configFile).Providers["TEST"];
            _db.OpenConnection();
            _db.QueryByName("CreateItems").Execute();
        }

        public void Dispose()
        {
            _db.CloseConnection();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Returns Execute's result, which the tests expect to be 1 for one inserted row.
        /// </summary>
        private int Insert(DataAccessProvider db, string nome, object livello, object ts)
        {
            return db.QueryByName("InsItem").Execute(
                new Parameter("param_nome", nome, ParameterDirection.Input),
                new Parameter("param_livello", livello, ParameterDirection.Input),
                new Parameter("param_ts", ts));
        }

        [Fact]
        public void DefaultManagerReadsItsConfigFromTheWorkingDirectory()
        {
            string workDir = Path.Combine(_dir, "work");
            Directory.CreateDirectory(Path.Combine(workDir, "Databases"));
            // The connection string points to ./Databases/Work.db3, a path relative to the
            // directory that is current when the connection opens.
            File.WriteAllText(Path.Combine(workDir, "FenriRio.DataAccess.config"), string.Format(CONFIG, "./Databases/Work.db3"));
            string previous = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(workDir);
                // Clone gives a provider that is opened and closed here on its own, leaving the
                // connection from the constructor alone.
                DataAccessProvider db = DataAccessManager.Default.Providers["TEST"].Clone();
                db.OpenConnection();
                Assert.True(db.IsConnected);
                db.QueryByName("CreateItems").Execute();
                Assert.Equal(1, Insert(db, "a", 1, DBNull.Value));
                db.CloseConnection();
                Assert.False(db.IsConnected);
            }
            finally
            {
                // Restored in finally so that a failing assert does not leave the process in
                // workDir.
                Directory.SetCurrentDirectory(previous);
            }
            // The file exists under workDir, so the relative path was resolved against the
            // directory that was current when the connection opened.
            Assert.True(File.Exists(Path.Combine(workDir, "Databases", "Work.db3")));
        }

        [Fact]
        public void GetDataMapsIntegersNullsTextAndTimestampsByColumnName()
        {
            // No milliseconds, so the value stored as TEXT can compare equal when read back.
            DateTime ts = new DateTime(2024, 5, 6, 7, 8, 9);
            Insert(_db, "primo", 42, ts);
            Insert(_db, "secondo", DBNull.Value, DBNull.Value);

            // With ID >= 1, both rows come back in ID order.
            Item[] items = _db.QueryByName("SelItems").GetData<Item>(new Parameter("param_id", 1)).ToArray();

            Assert.Equal(2, items.Length);
            Assert.Equal(1, items[0].id);
            Assert.Equal("primo", items[0].nome);
            Assert.Equal(42, items[0].livello);
            Assert.Equal(ts, items[0].ts);
            Assert.Equal(2, items[1].id);
            Assert.Null(items[1].livello);
            Assert.Null(items[1].ts);
            Assert.Equal(2, _db.QueryByName("SelCountItems").GetScalar<int>());
        }

        [Fact]
        public void LastInsertRowidIsReadOnTheConnectionThatInserted()
        {
            Insert(_db, "x", 1, DBNull.Value);
            Assert.Equal(1, Insert(_db, "y", 2, DBNull.Value));

            // SQLite keeps last_insert_rowid per connection: 2 after the second insert here, and 0
            // on a fresh connection that has inserted nothing.
            Assert.Equal(2L, _db.QueryByName("SelLastInsertRowid").GetData<Rowid>().Single().id);

            DataAccessProvider other = _db.Clone();
            other.OpenConnection();
            Assert.Equal(0L, other.QueryByName("SelLastInsertRowid").GetData<Rowid>().Single().id);
            other.CloseConnection();
        }

        [Fact]
        public void RollbackDiscardsCommitKeepsAndRollbackWithoutTransactionIsHarmless()
        {
            // A rollback with no open transaction must not throw.
            _db.Rollback();

            _db.BeginTransaction(IsolationLevel.ReadUncommitted);
            Insert(_db, "annullato", 1, DBNull.Value);
            // Inside the transaction, the same connection already sees its own insert.
            Assert.Equal(1, _db.QueryByName("SelCountItems").GetScalar<int>());
            _db.Rollback();
            Assert.Equal(0, _db.QueryByName("SelCountItems").GetScalar<int>());

            _db.BeginTransaction(IsolationLevel.ReadUncommitted);
            Insert(_db, "confermato", 1, DBNull.Value);
            _db.Commit();

            DataAccessProvider other = _db.Clone();
            other.OpenConnection();
            // Read on a second connection, so the row must really be committed; the rolled-back
            // row is gone, which is why Single holds.
            Assert.Equal("confermato", other.QueryByName("SelItems").GetData<Item>(new Parameter("param_id", 0)).Single().nome);
            other.CloseConnection();
        }

        [Fact]
        public void QueryWithoutSqlForTheProviderTypeOrUnknownGivesDataAccessException()
        {
            // The message names the provider type, Sqlite, for which this query has no SQL.
            DataAccessException e = Assert.Throws<DataAccessException>(() => _db.QueryByName("SelOracleOnly"));
            Assert.Contains("Sqlite", e.Message);
            Assert.Throws<DataAccessException>(() => _db.QueryByName("NoSuchQuery"));
        }

        [Fact]
        public void NullParameterValueIsStoredAsNull()
        {
            // C# null rather than DBNull.Value goes into every parameter; typeof returning 'null'
            // shows that SQLite stored NULL, not text or zero.
            Assert.Equal(1, Insert(_db, null, null, null));

            Assert.Equal("null", _db.QueryByName("SelTypeofLivello").GetScalar<string>(new Parameter("param_id", 1)));
            Item item = _db.QueryByName("SelItems").GetData<Item>(new Parameter("param_id", 1)).Single();
            Assert.Null(item.nome);
            Assert.Null(item.livello);
        }
    }
}
