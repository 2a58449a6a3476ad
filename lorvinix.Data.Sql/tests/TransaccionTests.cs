/*
 * Tests Transaccion, which opens a connection and a transaction on first use and runs every
 * command inside that transaction. The tests cover an explicit Begin with an isolation level,
 * identity and timestamp reads, and scalar, table, reader and stored-procedure queries. They also
 * cover rollback, null parameter values, resolving the connection string by name or by default,
 * and reusing the object after Commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace lorvinix.Data.Sql.Tests
{
    public class TransaccionTests
    {
        [Fact]
        public void RunsEveryKindOfCommandInOneTransaction()
        {
            string table = Db.Table("TrJob", "Ann");
            // TrJob holds only Ann, with Id 1 and age 20, so Bob's insert below becomes Id 2.
            var tr = new Transaccion(Db.Name);
            // Begin runs before any command so the transaction takes Serializable. Without it the
            // first command starts one at ReadCommitted, as the last test shows.
            tr.Begin(IsolationLevel.Serializable);
            Assert.Equal(IsolationLevel.Serializable, tr.IsolationLevel);
            byte[] before = tr.GetDbTimestamp();

            Assert.Equal(1, tr.ExecuteNonQuery("INSERT INTO [TrJob] (Name, Age) VALUES (@name, 30)", new[] { new SqlParameter("@name", "Bob") }));
            Assert.Equal(2, tr.GetGeneratedIdentity<int>());
            Assert.Equal(2, Convert.ToInt32(tr.ExecuteScalar("SELECT COUNT(1) FROM [TrJob]")));
            Assert.Equal("Bob", tr.ExecuteScalar("SELECT Name FROM [TrJob] WHERE Age = @age", new[] { new SqlParameter("@age", 30) }));
            // Both byte arrays are reversed in place and then read as UInt64, so they compare as
            // big-endian numbers. The timestamp must have grown after the insert.
            Assert.True(BitConverter.ToUInt64(Reverse(tr.GetDbTimestamp()), 0) > BitConverter.ToUInt64(Reverse(before), 0));

            DataTable rows = tr.ReadTable("SELECT Id, Name FROM [TrJob] WHERE Id > @id", new[] { new SqlParameter("@id", 1) });
            // ItemArray holds a boxed 2 and "Bob", which matches the object array element by
            // element.
            Assert.Equal(new object[] { 2, "Bob" }, rows.Rows[0].ItemArray);
            Assert.Equal(2, tr.ReadTable("SELECT * FROM [TrJob]").Rows.Count);

            DataReader reader = tr.ExecuteReader("SELECT Name, Age FROM [TrJob] ORDER BY Id");
            Assert.True(reader.Read());
            Assert.Equal("Ann", reader["Name"]);
            // The reader is closed before the transaction runs its next command.
            reader.Close();

            tr.ExecuteNonQuery("CREATE PROCEDURE [TrJobOlderThan] @age INT AS SELECT Name FROM [TrJob] WHERE Age > @age ORDER BY Name");
            // With @age = 25, Ann at 20 is filtered out, so Bob is the only row, as the False on
            // the next Read confirms.
            reader = tr.ExecuteStoredProcedure("TrJobOlderThan", new List<SqlParameter> { new SqlParameter("@age", 25) });
            Assert.True(reader.Read());
            Assert.Equal("Bob", reader["Name"]);
            Assert.False(reader.Read());
            tr.ExecuteNonQuery("CREATE PROCEDURE [TrJobAll] AS SELECT Name FROM [TrJob]");
            // This is the overload for a procedure without parameters.
            reader = tr.ExecuteStoredProcedure("TrJobAll");
            Assert.True(reader.Read());
            reader.Close();
            tr.Commit();

            // A string given as it is, though "AttachDbFilename=" holds "name=".
            using (var check = new Transaccion(Db.ConnectionString + ";AttachDbFilename=sqltests.mdf"))
            {
                // A separate Transaccion sees both rows only because tr committed them.
                Assert.Equal(2, Convert.ToInt32(check.ExecuteScalar("SELECT COUNT(1) FROM [" + table + "]")));
                check.Commit();
            }
        }

        [Fact]
        public void RollBackLeavesNoRow()
        {
            string table = Db.Table("TrRollBack");
            var tr = new Transaccion(Db.Name);
            tr.ExecuteNonQuery("INSERT INTO [TrRollBack] (Name) VALUES ('Ann')");
            // RollBack discards the insert. The same object then starts a fresh transaction for
            // ReadTable, which finds the table empty.
            tr.RollBack();

            Assert.Empty(tr.ReadTable("SELECT * FROM [" + table + "]").Rows);
            tr.Dispose();
        }

        [Fact]
        public void NullParameterValueIsSentAsNull()
        {
            Db.Table("TrNull");
            using (var tr = new Transaccion(Db.Name))
            {
                // This is the (string, object) overload with a null value, and the row must end up
                // with Age IS NULL.
                tr.ExecuteNonQuery("INSERT INTO [TrNull] (Name, Age) VALUES ('Ann', @age)", new[] { new SqlParameter("@age", null) });
                Assert.Equal(1, Convert.ToInt32(tr.ExecuteScalar("SELECT COUNT(1) FROM [TrNull] WHERE Age IS NULL")));
                tr.Commit();
            }
        }

        [Fact]
        public void ConnectionStringNameMissingFromTheConfigThrows()
        {
            var ex = Assert.Throws<Exception>(() => new Transaccion("name=Missing").Begin());
            // The name after "name=" appears in the exception message, and the error is raised at
            // Begin.
            Assert.Equal("The connection string 'Missing' is not configured.", ex.Message);
        }

        [Fact]
        public void WithoutConnectionStringTheLastConfiguredOneIsUsed()
        {
            using (var tr = new Transaccion())
            {
                tr.Begin();
                // The parameterless constructor resolves to the same raw string as the Test entry.
                Assert.Equal(Db.ConnectionString, tr.ConnectionString);
                tr.Commit();
            }
        }

        [Fact]
        public void AfterCommitIsolationLevelIsUnspecifiedAndTheTransaccionWorksAgain()
        {
            string table = Db.Table("TrAgain", "Ann");
            var tr = new Transaccion(Db.Name);
            Assert.Equal(1, tr.ReadTable("SELECT * FROM [" + table + "]").Rows.Count);
            // ReadTable started the transaction implicitly, at ReadCommitted.
            Assert.Equal(IsolationLevel.ReadCommitted, tr.IsolationLevel);
            tr.Commit();
            // Between Commit and the next command there is no transaction, so the level reads
            // Unspecified. The following insert opens a new one.
            Assert.Equal(IsolationLevel.Unspecified, tr.IsolationLevel);

            tr.ExecuteNonQuery("INSERT INTO [TrAgain] (Name) VALUES ('Bob')");
            Assert.Equal(2, tr.ReadTable("SELECT * FROM [" + table + "]").Rows.Count);
            tr.Commit();
        }

        /// <summary>
        /// The array is reversed in place and the same array is returned, so the caller's bytes
        /// change too.
        /// </summary>
        private static byte[] Reverse(byte[] bytes)
        {
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
