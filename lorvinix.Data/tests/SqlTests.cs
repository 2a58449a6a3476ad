/*
 * Integration tests of the SQL Transaccion, Materializer and SqlCmdInsert against the database
 * named "Test" in the configuration file. Each test first drops and recreates its own table
 * through NewTable, which commits before the test starts its own work. Test parallelization is
 * turned off for the whole assembly, so tests sharing the database run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using lorvinix.Data.SQL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorvinix.Data.Tests
{
    /// <summary>
    /// Age is nullable because the Age column allows NULL.
    /// </summary>
    public class Person
    {
        public string Name;
        public int? Age;
    }

    public class PersonMaterializer : Materializer<Person>
    {
        protected override Person OnInstantiateObject(DataReader reader)
        {
            // The comparison with null means the test expects DataReader to give null for a NULL
            // column, as Cid's row needs.
            return new Person { Name = (string)reader["Name"], Age = reader["Age"] == null ? (int?)null : Convert.ToInt32(reader["Age"]) };
        }
    }

    public class SqlTests
    {
        /// <summary>
        /// The "name=" form refers to a connection string by its name in the configuration file.
        /// </summary>
        private const string Name = "name=Test";

        /// <summary>
        /// Drops and recreates the table and commits, so the test starts with an empty table. The
        /// name is returned so queries can use the same value.
        /// </summary>
        private static string NewTable(string table)
        {
            var tr = new Transaccion(Name);
            tr.ExecuteNonQuery("DROP TABLE IF EXISTS [" + table + "]");
            tr.ExecuteNonQuery("CREATE TABLE [" + table + "] (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Age INT NULL)");
            tr.Commit();
            return table;
        }

        [Fact]
        public void TransaccionRunsEveryKindOfCommand()
        {
            string table = NewTable("DTrJob");
            // A string given as it is, though "AttachDbFilename=" holds "name=".
            var tr = new Transaccion(ConfigurationManager.ConnectionStrings["Test"].ConnectionString + ";AttachDbFilename=datatests.mdf");
            // Begin with an explicit level, which the IsolationLevel property then reports.
            tr.Begin(IsolationLevel.Serializable);
            Assert.Equal(IsolationLevel.Serializable, tr.IsolationLevel);
            Assert.Equal(1, tr.ExecuteNonQuery("INSERT INTO [DTrJob] (Name, Age) VALUES ('Ann', 20)"));
            Assert.Equal(1, tr.ExecuteNonQuery("INSERT INTO [DTrJob] (Name, Age) VALUES (@name, @age)",
                new List<SqlParameter> { new SqlParameter("@name", "Bob"), new SqlParameter("@age", 30) }));
            // ExecuteScalar returns object, so COUNT is converted before the comparison.
            Assert.Equal(2, Convert.ToInt32(tr.ExecuteScalar("SELECT COUNT(1) FROM [DTrJob]")));
            // Only Bob (30) is older than 25.
            Assert.Equal("Bob", tr.ExecuteScalar("SELECT Name FROM [DTrJob] WHERE Age > @age", new List<SqlParameter> { new SqlParameter("@age", 25) }));
            Assert.Equal(2, tr.LeerTabla("SELECT * FROM [DTrJob]").Rows.Count);
            Assert.Equal("Ann", tr.LeerTabla("SELECT Name FROM [DTrJob] WHERE Age < @age", new List<SqlParameter> { new SqlParameter("@age", 25) }).Rows[0]["Name"]);

            // Each reader is closed before the next command opens another one on the same
            // connection.
            DataReader reader = tr.ExecuteReader("SELECT Name FROM [DTrJob] ORDER BY Name DESC");
            Assert.True(reader.Read());
            Assert.Equal("Bob", reader["Name"]);
            reader.Close();
            reader = tr.ExecuteReader("SELECT Age FROM [DTrJob] WHERE Name = @name", new List<SqlParameter> { new SqlParameter("@name", "Ann") });
            Assert.True(reader.Read());
            Assert.Equal(20, reader["Age"]);
            reader.Close();

            // The procedure is created inside the transaction and committed with the rows.
            tr.ExecuteNonQuery("CREATE PROCEDURE DTrJobByAge @age INT AS SELECT Name FROM [DTrJob] WHERE Age = @age");
            reader = tr.ExecuteStoredProcedure("DTrJobByAge", new List<SqlParameter> { new SqlParameter("@age", 30) });
            Assert.True(reader.Read());
            Assert.Equal("Bob", reader["Name"]);
            // Only Bob is exactly 30, so a second Read finds nothing.
            Assert.False(reader.Read());
            tr.ExecuteNonQuery("CREATE PROCEDURE DTrJobAll AS SELECT Name FROM [DTrJob]");
            reader = tr.ExecuteStoredProcedure("DTrJobAll");
            Assert.True(reader.Read());
            reader.Close();
            tr.Commit();

            // A separate Transaccion sees the two rows only because the first one committed.
            var named = new Transaccion(Name);
            named.Begin();
            Assert.Equal(2, Convert.ToInt32(named.ExecuteScalar("SELECT COUNT(1) FROM [" + table + "]")));
            named.Dispose();
        }

        [Fact]
        public void WithoutConnectionStringTheLastConfiguredOneIsUsed()
        {
            // With no argument, the test expects the "Test" entry's connection string, the last
            // one configured.
            var tr = new Transaccion();
            tr.Begin();
            Assert.Equal(ConfigurationManager.ConnectionStrings["Test"].ConnectionString, tr.ConnectionString);
            tr.RollBack();
        }

        [Fact]
        public void ConnectionStringNameMissingFromTheConfigThrows()
        {
            // The message names the missing entry between quotes.
            var ex = Assert.Throws<Exception>(() => new Transaccion("name=Missing").Begin());
            Assert.Equal("La cadena de conexión a la BD 'Missing' no existe en el archivo de configuración.", ex.Message);
        }

        [Fact]
        public void RollBackLeavesNoRowAndTheTransaccionWorksAgain()
        {
            string table = NewTable("DTrRollBack");
            var tr = new Transaccion(Name);
            // No Begin is called, yet RollBack below removes this row, so the commands ran inside
            // a transaction. A parameter whose value is null is expected to be stored as NULL.
            tr.ExecuteNonQuery("INSERT INTO [DTrRollBack] (Name, Age) VALUES ('Ann', @age)", new List<SqlParameter> { new SqlParameter("@age", null) });
            Assert.Equal(1, Convert.ToInt32(tr.ExecuteScalar("SELECT COUNT(1) FROM [DTrRollBack] WHERE Age IS NULL")));
            tr.RollBack();
            // After RollBack no transaction is open, so the level reads Unspecified.
            Assert.Equal(IsolationLevel.Unspecified, tr.IsolationLevel);

            // The same object runs new commands after the rollback and sees the table empty.
            Assert.Empty(tr.LeerTabla("SELECT * FROM [" + table + "]").Rows);
            tr.Commit();
        }

        [Fact]
        public void MaterializerReadsInstancesAndCollections()
        {
            string table = NewTable("DMatJob");
            var materializer = new PersonMaterializer();
            var tr = new Transaccion(Name);
            // Cid gets a NULL age, which exercises the nullable mapping.
            tr.ExecuteNonQuery("INSERT INTO [DMatJob] (Name, Age) VALUES ('Ann', 20), ('Bob', 30), ('Cid', NULL)");

            Assert.Equal(30, materializer.ReadInstance("SELECT * FROM [DMatJob] WHERE Name = @name", new List<SqlParameter> { new SqlParameter("@name", "Bob") }, tr).Age);
            // A query with no rows gives null instead of throwing.
            Assert.Null(materializer.ReadInstance("SELECT * FROM [DMatJob] WHERE Age > 99", tr));
            Assert.Equal(new[] { "Cid", "Bob", "Ann" }, materializer.ReadCollection("SELECT * FROM [" + table + "] ORDER BY Name DESC", tr).ConvertAll(p => p.Name));
            // Only Bob is older than 25; Cid's NULL age fails the comparison.
            Assert.Single(materializer.ReadCollection("SELECT * FROM [DMatJob] WHERE Age > @age", new List<SqlParameter> { new SqlParameter("@age", 25) }, tr));
            tr.Commit();
        }

        [Fact]
        public void SqlCmdInsertRunsThroughTransaccion()
        {
            string table = NewTable("DInsJob");
            var insert = new SqlCmdInsert("[" + table + "]");
            insert.AddFieldWithValue(new SchemaFieldName("Name"), "Ann");
            insert.AddFieldWithValue(new SchemaFieldName("Age"), 41);
            insert.AddFieldWithValue(new SchemaFieldName("Unit Price"), 9.5m);
            insert.AddFieldWithValue(new SchemaFieldName("UnitPrice"), 8m);
            insert.AddFieldWithValue(new SchemaFieldName("Unit-Price"), 7m);
            // Column names keep their brackets, but parameter names drop the space and hyphen. The
            // three "Unit…Price" names would all collide, so they become @UnitPrice, @UnitPrice2
            // and @UnitPrice3 in the order they were added.
            Assert.Equal("INSERT INTO [DInsJob] ([Name], [Age], [Unit Price], [UnitPrice], [Unit-Price]) VALUES (@Name, @Age, @UnitPrice, @UnitPrice2, @UnitPrice3)", insert.Cmd);

            var tr = new Transaccion(Name);
            // The columns are added after the command is built, which shows the command text does
            // not depend on the table's schema.
            foreach (string column in new[] { "[Unit Price]", "[UnitPrice]", "[Unit-Price]" })
            {
                tr.ExecuteNonQuery("ALTER TABLE [DInsJob] ADD " + column + " DECIMAL(9,2)");
            }
            Assert.Equal(1, tr.ExecuteNonQuery(insert.Cmd, insert.Parameters));
            Assert.Equal(41, tr.ExecuteScalar("SELECT Age FROM [DInsJob] WHERE Name = 'Ann'"));
            // Finding 7 in [Unit-Price] of the row whose [Unit Price] is 9.5 shows each numbered
            // parameter reached its own column.
            Assert.Equal(7m, tr.ExecuteScalar("SELECT [Unit-Price] FROM [DInsJob] WHERE [Unit Price] = 9.5"));
            tr.Commit();
        }
    }
}
