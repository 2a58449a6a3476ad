/*
 * Walks through the lorvinix.Data library in four steps run in order. SQL Server is reached
 * through Transaccion and SqlCmdInsert, and an Excel workbook through its own Transaccion. An
 * Azure storage queue is drained by a background processor, and Azure table storage is used
 * through a table context. The SQL step reads the Example connection string, and the two Azure
 * steps share one CloudStorageAccount parsed from the StorageConnectionString app setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using lorvinix.Data.Azure.Queues;
using lorvinix.Data.Azure.Tables;
using lorvinix.Data.SQL;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace DataExample
{
    public class Product
    {
        public string Name;
        public decimal Price;
    }

    public class ProductMaterializer : Materializer<Product>
    {
        protected override Product OnInstantiateObject(DataReader reader)
        {
            // Price goes through Convert.ToDecimal, and Name is cast directly to string.
            return new Product { Name = (string)reader["Name"], Price = Convert.ToDecimal(reader["Price"]) };
        }
    }

    /// <summary>
    /// Works on the queue named "orders". Each message body is the order string itself, in both
    /// directions.
    /// </summary>
    public class OrderQueue : GenericQueue<string>
    {
        public OrderQueue(CloudStorageAccount account) : base(account, "orders") { }

        protected override string GetMessageFromObj(string obj) { return obj; }
        protected override string GetObjFromMessage(CloudQueueMessage message) { return message.AsString; }
        /// <summary>
        /// A message with an empty body counts as poison. The queue tests show such messages are
        /// deleted and reported through PoisonMessageFound instead of being returned.
        /// </summary>
        protected override bool IsPoisonMessage(CloudQueueMessage message) { return message.AsString.Length == 0; }
    }

    /// <summary>
    /// PartitionKey and RowKey come from TableServiceEntity, and Name and City are the extra stored
    /// properties.
    /// </summary>
    public class Customer : TableServiceEntity
    {
        public string Name { get; set; }
        public string City { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            Sql();
            Excel();
            var account = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["StorageConnectionString"]);
            Queue(account);
            Tables(account);
        }

        private static void Sql()
        {
            // The Example entry is resolved from configuration, and everything up to Commit runs
            // in this one transaction.
            var tr = new Transaccion("name=Example");
            tr.ExecuteNonQuery("CREATE TABLE Products (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Price DECIMAL(10,2))");
            foreach (var product in new[] { new Product { Name = "Pen", Price = 1.5m }, new Product { Name = "Book", Price = 12.9m } })
            {
                var insert = new SqlCmdInsert("Products");
                // Each field is paired with its value here, and the values travel to the command
                // in insert.Parameters.
                insert.AddFieldWithValue(new SchemaFieldName("Name"), product.Name);
                insert.AddFieldWithValue(new SchemaFieldName("Price"), product.Price);
                tr.ExecuteNonQuery(insert.Cmd, insert.Parameters);
            }
            // ORDER BY Name prints Book at 12.9 before Pen at 1.5.
            foreach (Product product in new ProductMaterializer().ReadCollection("SELECT Name, Price FROM Products ORDER BY Name", tr))
            {
                Console.WriteLine("SQL: {0} costs {1}", product.Name, product.Price);
            }
            tr.Commit();
        }

        private static void Excel()
        {
            // The workbook lives in the temp folder and is deleted first, so CrearTabla always
            // starts from a new file. File.Delete does not throw when the file is absent.
            string file = Path.Combine(Path.GetTempPath(), "lorvinix-example.xlsx");
            File.Delete(file);
            using (var tr = new lorvinix.Data.Excel.Transaccion(file))
            {
                // CrearTabla takes each column name paired with a type name.
                tr.CrearTabla("Stock", new NameValueCollection { { "Item", "TEXT" }, { "Units", "INTEGER" } });
                // Each row is a map from column name to value.
                tr.Insert("Stock", new SortedList<string, object> { { "Item", "Pen" }, { "Units", 10 } });
                tr.Insert("Stock", new SortedList<string, object> { { "Item", "Book" }, { "Units", 3 } });
                // Only Units is set, for rows matching the raw condition, so Book goes from 3 to 4
                // while Pen keeps 10.
                tr.Update("Stock", new SortedList<string, object> { { "Units", 4 } }, "Item = 'Book'");
                Console.WriteLine("Excel: tables {0}", string.Join(", ", tr.ObtenerNombresDeTablas()));
                var lector = tr.Select("Stock", new List<string> { "Item", "Units" }, string.Empty, "Item");
                while (lector.Read())
                {
                    Console.WriteLine("Excel: {0} has {1} units", lector["Item"], lector["Units"]);
                }
            }
        }

        private static void Queue(CloudStorageAccount account)
        {
            var queue = new OrderQueue(account);
            // This Enqueue overload takes a whole sequence of orders.
            queue.Enqueue(new[] { "order 1", "order 2", "order 3" });
            int handled = 0;
            // Processing runs on the processor's thread while Main polls, so the count is bumped
            // with Interlocked.Increment.
            queue.Processor.Processing += (s, e) => { Console.WriteLine("Queue: processing {0}", e.Item); Interlocked.Increment(ref handled); };
            queue.Processor.Start(1, 100, 100);
            // The loop waits, with no time limit, until all three orders have been handled, and
            // only then stops the processor.
            while (handled < 3)
            {
                Thread.Sleep(100);
            }
            queue.Processor.Stop();
        }

        private static void Tables(CloudStorageAccount account)
        {
            // The model lists the wanted table names, and Synchronize creates the ones missing
            // from the account, as the TableModel test shows.
            var model = new TableModel(account);
            model.TableNames.Add("Customers");
            model.Synchronize();
            var customers = new GenericTableContext<Customer>(account, "Customers");
            customers.Add(new Customer { PartitionKey = "es", RowKey = "1", Name = "Ana", City = "Madrid" });
            customers.Add(new Customer { PartitionKey = "es", RowKey = "2", Name = "Luis", City = "Sevilla" });
            // Update replaces row 2, so Luis now lives in Bilbao.
            customers.Update(new Customer { PartitionKey = "es", RowKey = "2", Name = "Luis", City = "Bilbao" });
            // Removing Ana's row by its keys leaves only Luis, so the final count is 1.
            customers.Delete("es", "1");
            foreach (Customer customer in customers.GetByPartitionKey("es"))
            {
                Console.WriteLine("Tables: {0} lives in {1}", customer.Name, customer.City);
            }
            Console.WriteLine("Tables: {0} customer(s) left", customers.Count());
        }
    }
}
