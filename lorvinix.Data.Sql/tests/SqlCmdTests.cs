/*
 * Tests the SQL command builders on tables from Db.Table, running them through a Transaccion and
 * reading the results with PersonMaterializer. The select test covers Top, a raw parameterized
 * WHERE, ORDER BY direction and a page window. The pagination rules are checked without a
 * database. Insert, update and delete are checked by affected-row counts and by the rows left
 * over.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using lorvinix.Data.Sql.Schema;
using Xunit;

namespace lorvinix.Data.Sql.Tests
{
    public class SqlCmdTests
    {
        private static readonly SqlColumnSchema Name = new SqlColumnSchema { Name = "Name" };
        private static readonly SqlColumnSchema Age = new SqlColumnSchema { Name = "Age" };

        [Fact]
        public void SelectGivesTheTopTheWhereAndTheRequestedPageInOrder()
        {
            // The ages are Gus 20, Ann 21, Fay 22, Bob 23, Eve 24, Cid 25 and Dan 26.
            string table = Db.Table("SelJob", "Gus", "Ann", "Fay", "Bob", "Eve", "Cid", "Dan");
            var materializer = new PersonMaterializer();
            using (var tr = new Transaccion(Db.Name))
            {
                var select = new SqlCmdSelect(table) { Top = 2 };
                select.WhereExpression.Set("Age > @age", new List<SqlParameter> { new SqlParameter("@age", 20) });
                select.OrderByExpression.Add(Name, false);
                // Age > 20 drops Gus, and descending names give Fay, Eve, Dan and so on, of which
                // Top 2 keeps Fay and Eve.
                Assert.Equal(new[] { "Fay", "Eve" }, materializer.ReadCollection(select.Cmd, select.Parameters, tr).Select(p => p.Name));

                select = new SqlCmdSelect(new SqlTableSchema { Name = table });
                select.WhereExpression.Set("Age > @age", new List<SqlParameter> { new SqlParameter("@age", 20) });
                select.OrderByExpression.Add(Name);
                // Ascending names are Ann, Bob, Cid, Dan, Eve, Fay. A zero-based start of 2 with a
                // count of 2 skips Ann and Bob and returns Cid and Dan.
                select.SetPagination(2, 2);
                Assert.Equal(new[] { "Cid", "Dan" }, materializer.ReadCollection(select.Cmd, select.Parameters, tr).Select(p => p.Name));
                // CountCmd ignores the page window and counts all six matches, but the @age
                // parameter still has to be supplied again here.
                Assert.Equal(6, Convert.ToInt32(tr.ExecuteScalar(select.CountCmd, new List<SqlParameter> { new SqlParameter("@age", 20) })));
                tr.Commit();
            }
        }

        [Fact]
        public void PaginationWithoutOrderByThrows()
        {
            var select = new SqlCmdSelect("T");
            select.SetPagination(0, 10);
            // The missing ORDER BY is only detected when Cmd is read, not when SetPagination is
            // called.
            Assert.Throws<Exception>(() => select.Cmd);
        }

        [Fact]
        public void SetPaginationRejectsANegativeStartAndAnEmptyPage()
        {
            var select = new SqlCmdSelect("T");
            // The start must be zero or more and the page size at least one.
            Assert.Throws<ArgumentOutOfRangeException>(() => select.SetPagination(-1, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => select.SetPagination(0, 0));
        }

        [Fact]
        public void InsertUpdateAndDeleteTouchOnlyTheirRows()
        {
            // The rows start as Ann 20, Bob 21 and Cid 22, and Dan becomes Id 4.
            string table = Db.Table("ModJob", "Ann", "Bob", "Cid");
            var materializer = new PersonMaterializer();
            using (var tr = new Transaccion(Db.Name))
            {
                var insert = new SqlCmdInsert(new SqlTableSchema { Name = table });
                insert.FieldsAndValuesExpression.Add(Name, "Dan");
                // Add also accepts a ready-made SqlCmdColumnWithValue instead of a column and a
                // value.
                insert.FieldsAndValuesExpression.Add(new SqlCmdColumnWithValue(Age, 40));
                Assert.Equal(1, tr.ExecuteNonQuery(insert.Cmd, insert.Parameters));

                var update = new SqlCmdUpdate(table);
                update.SetExpression.Add(Age, 99);
                update.WhereExpression.Set("Name = @name", new List<SqlParameter> { new SqlParameter("@name", "Bob") });
                Assert.Equal(1, tr.ExecuteNonQuery(update.Cmd, update.Parameters));

                var delete = new SqlCmdDelete(new SqlTableSchema { Name = table });
                // After the update Bob is 99, so Age < 21 matches only Ann at 20.
                delete.WhereExpression.Set("Age < @age", new List<SqlParameter> { new SqlParameter("@age", 21) });
                Assert.Equal(1, tr.ExecuteNonQuery(delete.Cmd, delete.Parameters));

                var people = materializer.ReadCollection("SELECT * FROM [" + table + "] ORDER BY Id", tr);
                // By Id, what remains is Bob with 99, Cid with his original 22 and the inserted
                // Dan with 40.
                Assert.Equal(new[] { "Bob:99", "Cid:22", "Dan:40" }, people.Select(p => p.Name + ":" + p.Age));
                tr.Commit();
            }
        }
    }
}
