/*
 * Runs a console walk-through against the connection string named Example. It creates a Cities
 * table, inserts five rows, updates one, deletes the small ones, then counts and pages through the
 * rest. Every command goes through one Transaccion, so all of it commits together at Commit. Only
 * after that does the schema inspector open its own connection and list the tables with their
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using lorvinix.Data.Sql;
using lorvinix.Data.Sql.Schema;

namespace DataSqlExample
{
    public class City
    {
        public int Id;
        public string Name;
        public int Population;
    }

    public class CityMaterializer : Materializer<City>
    {
        protected override City OnInstantiateObject(DataReader reader)
        {
            // Each column is read by name from the current row. Id and Population go through
            // Convert.ToInt32, and Name is cast straight to string, which holds because the column
            // is NOT NULL.
            return new City { Id = Convert.ToInt32(reader["Id"]), Name = (string)reader["Name"], Population = Convert.ToInt32(reader["Population"]) };
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // These column schemas carry only a Name, which is all the insert, update and order-by
            // builders below are given.
            var name = new SqlColumnSchema { Name = "Name" };
            var population = new SqlColumnSchema { Name = "Population" };
            var tr = new Transaccion("name=Example");
            tr.ExecuteNonQuery("CREATE TABLE [Cities] (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Population INT NOT NULL)");
            // Each entry is "name:population". Split(':')[0] gives the name and [1] is parsed by
            // int.Parse, so "Toledo:85000" becomes Toledo and 85000.
            foreach (var city in new[] { "Madrid:3300000", "Sevilla:690000", "Bilbao:345000", "Toledo:85000", "Cuenca:54000" })
            {
                var insert = new SqlCmdInsert("[Cities]");
                insert.FieldsAndValuesExpression.Add(name, city.Split(':')[0]);
                insert.FieldsAndValuesExpression.Add(population, int.Parse(city.Split(':')[1]));
                tr.ExecuteNonQuery(insert.Cmd, insert.Parameters);
                // GetGeneratedIdentity is read right after the insert on the same transaction. On
                // the new table the five cities get Ids 1 to 5.
                Console.WriteLine("Inserted {0} with Id {1}", city.Split(':')[0], tr.GetGeneratedIdentity<int>());
            }

            var update = new SqlCmdUpdate("[Cities]");
            update.SetExpression.Add(population, 700000);
            // The WHERE is raw SQL text with its own parameter list, and update.Parameters is what
            // carries @name to the command.
            update.WhereExpression.Set("Name = @name", new List<SqlParameter> { new SqlParameter("@name", "Sevilla") });
            Console.WriteLine("Updated {0} row(s)", tr.ExecuteNonQuery(update.Cmd, update.Parameters));

            var delete = new SqlCmdDelete("[Cities]");
            // Sevilla is now 700000, so only Cuenca at 54000 is below 60000, and one row is
            // deleted, leaving four.
            delete.WhereExpression.Set("Population < @population", new List<SqlParameter> { new SqlParameter("@population", 60000) });
            Console.WriteLine("Deleted {0} row(s)", tr.ExecuteNonQuery(delete.Cmd, delete.Parameters));

            var select = new SqlCmdSelect("[Cities]");
            // Passing false sorts descending, as the select test shows with names. Pagination also
            // needs an ORDER BY, since reading Cmd without one throws.
            select.OrderByExpression.Add(population, false);
            // CountCmd counts the table's rows regardless of the page window, which gives 4 here.
            Console.WriteLine("{0} cities", tr.ExecuteScalar(select.CountCmd));
            // With a page size of 2, start 0 and start 2 give pages 1 and 2. Page 1 is Madrid
            // 3300000 and Sevilla 700000, and page 2 is Bilbao 345000 and Toledo 85000.
            for (int start = 0; start < 4; start += 2)
            {
                select.SetPagination(start, 2);
                foreach (City city in new CityMaterializer().ReadCollection(select.Cmd, select.Parameters, tr))
                {
                    Console.WriteLine("Page {0}: {1} {2}", start / 2 + 1, city.Name, city.Population);
                }
            }
            tr.Commit();

            // The inspector takes a raw connection string rather than the "name=" form, so it is
            // looked up in the configuration here.
            var inspector = new SqlSchemaInspector(ConfigurationManager.ConnectionStrings["Example"].ConnectionString);
            foreach (SqlTableSchema table in inspector.GetCurrentDatabase(true, true).Tables)
            {
                Console.WriteLine("Table {0}: {1}", table, table.ColumnsFormattedNamesString);
            }
        }
    }
}
