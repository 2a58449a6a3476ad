/*
 * Holds shared fixtures for the SQL tests: a Person type with its materializer, and a helper that
 * rebuilds a named table in the Test database. Parallelization is switched off for the whole
 * assembly because every test uses that one database, and Table drops and recreates tables by
 * name.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorvinix.Data.Sql.Tests
{
    public class Person
    {
        public int Id;
        public string Name;
        public int? Age;
    }

    public class PersonMaterializer : Materializer<Person>
    {
        protected override Person OnInstantiateObject(DataReader reader)
        {
            // A null Age from the reader becomes a null int?, and any other value goes through
            // Convert.ToInt32.
            return new Person
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = (string)reader["Name"],
                Age = reader["Age"] == null ? (int?)null : Convert.ToInt32(reader["Age"])
            };
        }
    }

    /// <summary>
    /// The test database of App.config, on the SQL Server stand-in.
    /// </summary>
    internal static class Db
    {
        /// <summary>
        /// The "name=" form makes Transaccion resolve the string by its configuration name.
        /// ConnectionString below returns the raw string itself, which a test compares against
        /// tr.ConnectionString.
        /// </summary>
        public const string Name = "name=Test";

        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["Test"].ConnectionString; }
        }

        /// <summary>
        /// A new table People-like table, filled with the names given (ages 20, 21, ...).
        /// </summary>
        public static string Table(string table, params string[] names)
        {
            using (var tr = new Transaccion(Name))
            {
                // The table is dropped first so each test starts from exactly the rows it asks
                // for, whatever an earlier run left behind.
                tr.ExecuteNonQuery("DROP TABLE IF EXISTS [" + table + "]");
                tr.ExecuteNonQuery("CREATE TABLE [" + table + "] (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Age INT NULL)");
                for (int i = 0; i < names.Length; i++)
                {
                    // The i-th name gets age 20 + i and the next identity value. Db.Table("X",
                    // "Ann", "Bob") gives Ann with Id 1 and age 20, and Bob with Id 2 and age 21.
                    tr.ExecuteNonQuery("INSERT INTO [" + table + "] (Name, Age) VALUES (@name, @age)",
                        new[] { new SqlParameter("@name", names[i]), new SqlParameter("@age", 20 + i) });
                }
                // The table is committed before returning, so the caller's new Transaccion sees
                // it. The name is returned so a test can write table = Db.Table(...).
                tr.Commit();
            }
            return table;
        }
    }
}
