/*
 * Checks both read paths of Materializer, with and without parameters, against a three-row table
 * holding Ann 20, Bob 21 and Cid 22. ReadInstance gives the matching row or null when nothing
 * matches. ReadCollection returns a List in the order of the query.
 */
using System.Data.SqlClient;
using Xunit;

namespace lorvinix.Data.Sql.Tests
{
    public class MaterializerTests
    {
        [Fact]
        public void ReadsInstancesAndCollectionsThroughOnInstantiateObject()
        {
            string table = Db.Table("MatJob", "Ann", "Bob", "Cid");
            var materializer = new PersonMaterializer();
            using (var tr = new Transaccion(Db.Name))
            {
                Person bob = materializer.ReadInstance("SELECT * FROM [" + table + "] WHERE Name = @name", new[] { new SqlParameter("@name", "Bob") }, tr);
                Assert.Equal(21, bob.Age);
                Assert.Null(materializer.ReadInstance("SELECT * FROM [" + table + "] WHERE Age > 99", tr));
                // ORDER BY Name DESC gives Cid, Bob, Ann, and ConvertAll works because
                // ReadCollection returns a List<Person>.
                Assert.Equal(new[] { "Cid", "Bob", "Ann" }, materializer.ReadCollection("SELECT * FROM [" + table + "] ORDER BY Name DESC", tr).ConvertAll(p => p.Name));
                // Age > 20 keeps Bob and Cid.
                Assert.Equal(2, materializer.ReadCollection("SELECT * FROM [" + table + "] WHERE Age > @age", new[] { new SqlParameter("@age", 20) }, tr).Count);
                tr.Commit();
            }
        }
    }
}
