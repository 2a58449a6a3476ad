/*
 * Integration tests for the Azure queue and table helpers, run against the account from the
 * StorageConnectionString app setting. Each test makes its own queue or table with a GUID-based
 * name so runs do not read each other's data. Queues are read through the BeginDequeue/EndDequeue
 * receipt pair or through a background processor. Tables are used through GenericTableContext,
 * TableManager and TableModel.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using lorvinix.Data.Azure.Queues;
using lorvinix.Data.Azure.Tables;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using Xunit;

namespace lorvinix.Data.Tests
{
    public class TextQueue : GenericQueue<string>
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so "q" plus the GUID makes a fresh
        /// alphanumeric queue name for each instance.
        /// </summary>
        public TextQueue() : base(AzureTests.Account, "q" + Guid.NewGuid().ToString("N")) { }

        protected override string GetMessageFromObj(string obj) { return obj; }
        protected override string GetObjFromMessage(CloudQueueMessage message) { return message.AsString; }
        /// <summary>
        /// Any message whose body begins with "poison" is treated as poison.
        /// </summary>
        protected override bool IsPoisonMessage(CloudQueueMessage message) { return message.AsString.StartsWith("poison"); }
    }

    public class NumberQueue : GenericQueue<int>
    {
        public NumberQueue() : base(AzureTests.Account, "q" + Guid.NewGuid().ToString("N")) { }

        /// <summary>
        /// The number travels as its decimal text and is parsed back with int.Parse.
        /// </summary>
        protected override string GetMessageFromObj(int obj) { return obj.ToString(); }
        protected override int GetObjFromMessage(CloudQueueMessage message) { return int.Parse(message.AsString); }
        protected override bool IsPoisonMessage(CloudQueueMessage message) { return false; }
    }

    public class Customer : TableServiceEntity
    {
        public Customer() { }
        public Customer(string partitionKey, string rowKey, string name) { PartitionKey = partitionKey; RowKey = rowKey; Name = name; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class AzureTests
    {
        /// <summary>
        /// This one account is shared by both queue classes, NewTable and every test.
        /// </summary>
        public static readonly CloudStorageAccount Account = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["StorageConnectionString"]);

        private static GenericTableContext<Customer> NewTable()
        {
            string name = "t" + Guid.NewGuid().ToString("N");
            // The table is created through TableManager before the context is bound to it, since
            // the context itself is not asked to create it.
            new TableManager(Account).Add(name);
            return new GenericTableContext<Customer>(Account, name);
        }

        [Fact]
        public void QueueEnqueuesAndDequeues()
        {
            var queue = new TextQueue();
            queue.Enqueue("one");
            // The TimeSpan overloads still leave the message readable at once, as the dequeue loop
            // below shows.
            queue.Enqueue("two", TimeSpan.FromMinutes(5));
            queue.Enqueue(new[] { "three", "four" });
            queue.Enqueue(new List<string> { "five" }, TimeSpan.FromMinutes(5));

            var items = new List<string>();
            DequeueReceipt receipt;
            string item;
            // BeginDequeue returns null once nothing is left, and EndDequeue is handed each
            // receipt in turn. The five items come back in the order they were sent.
            while ((item = queue.BeginDequeue(out receipt)) != null)
            {
                items.Add(item);
                queue.EndDequeue(receipt);
            }
            Assert.Equal(new[] { "one", "two", "three", "four", "five" }, items);
            Assert.Null(queue.BeginDequeue(TimeSpan.FromSeconds(1), out receipt));
            // When nothing is dequeued, the receipt carries a null MessageId.
            Assert.Null(receipt.MessageId);
        }

        [Fact]
        public void PoisonMessagesAreDeletedAndReported()
        {
            var queue = new TextQueue();
            var found = new List<string>();
            queue.PoisonMessageFound += (s, e) => found.Add(e.Message.AsString);
            queue.Enqueue(new[] { "poison pill", "good" });
            DequeueReceipt receipt;
            // The poison pill is deleted and reported, and the same call goes on to return "good".
            Assert.Equal("good", queue.BeginDequeue(out receipt));
            Assert.Equal(new[] { "poison pill" }, found);

            queue = new TextQueue();
            queue.PoisonMessageFound += (s, e) => found.Add(e.Message.AsString);
            queue.Enqueue("retried");
            // Each read uses a 1-second visibility timeout and is never ended. The 1.1-second
            // sleep lets the message reappear, so four reads in a row succeed.
            for (int i = 1; i <= 4; i++)
            {
                Assert.Equal("retried", queue.BeginDequeue(TimeSpan.FromSeconds(1), out receipt));
                Thread.Sleep(1100);
            }
            // On the fifth read the message is reported as poison instead of being returned, so
            // the call gives null.
            Assert.Null(queue.BeginDequeue(TimeSpan.FromSeconds(1), out receipt));
            Assert.Equal(new[] { "poison pill", "retried" }, found);
            Thread.Sleep(1100);
            // Even after the visibility window has passed, nothing is left, so the poison message
            // was removed, not just hidden.
            Assert.Null(queue.BeginDequeue(out receipt));
        }

        [Fact]
        public void ProcessorHandlesItemsAndDeletesThem()
        {
            // A value-type item: the empty queue after it hands nothing to Processing.
            var queue = new NumberQueue();
            queue.Enqueue(7);
            var handled = new ManualResetEventSlim();
            var seen = new List<int>();
            // The handler runs on the processor's thread, and seen is only read after Stop.
            queue.Processor.Processing += (s, e) => { seen.Add(e.Item); handled.Set(); };
            queue.Processor.Start();
            Assert.True(handled.Wait(10000));
            // The extra half second gives the processor time to finish with the message before it
            // is stopped.
            Thread.Sleep(500);
            queue.Processor.Stop();

            Assert.Equal(new[] { 7 }, seen);
            Assert.False(queue.Processor.IsRunning);
            DequeueReceipt receipt;
            queue.BeginDequeue(out receipt);
            // A null MessageId shows the handled message was deleted from the queue.
            Assert.Null(receipt.MessageId);
        }

        [Fact]
        public void ProcessorRaisesErrorAndKeepsTheMessageWhenAHandlerThrows()
        {
            var queue = new TextQueue();
            queue.Enqueue("job");
            var failed = new ManualResetEventSlim();
            QueueProcessorErrorEventArgs<string> error = null;
            // A 1-second visibility timeout makes a message that was not deleted visible again
            // soon after.
            var processor = new GenericQueueProcessor<string>(queue) { MessageVisibilityTimeout = TimeSpan.FromSeconds(1) };
            processor.Processing += (s, e) => { throw new InvalidOperationException("handler failed"); };
            // The Error handler stops the processor itself, so the failing job is not tried again
            // while the test checks it.
            processor.Error += (s, e) => { error = e; processor.Stop(); failed.Set(); };
            processor.Start(1, 50, 50);
            Assert.True(failed.Wait(10000));

            Assert.Equal("job", error.Item);
            Assert.Equal("handler failed", error.Exception.Message);
            // The test waits past the 1-second visibility so the kept "job" message can be
            // dequeued again.
            Thread.Sleep(1100);
            DequeueReceipt receipt;
            Assert.Equal("job", queue.BeginDequeue(out receipt));
        }

        [Fact]
        public void TableContextAddsReadsUpdatesAndDeletes()
        {
            var table = NewTable();
            var saves = new List<string>();
            // Each save reports the operation name, the entities saved so far and the total in the
            // call.
            table.ChangesSaved += (s, e) => saves.Add(e.OperationName + " " + e.EntitiesSaved + "/" + e.TotalEntities);
            table.Add(new Customer("a", "1", "Ann") { Age = 20 });
            // Bob and Cid sit in different partitions, so this batch is saved in two steps. That
            // produces "Add 1/2" and then "Add 2/2", which is why saves[2] is checked.
            table.AddInBatch(new[] { new Customer("a", "2", "Bob") { Age = 30 }, new Customer("b", "1", "Cid") { Age = 40 } });

            Assert.Equal("Bob", table.Get("a", "2").Name);
            // A key that does not exist returns null rather than throwing.
            Assert.Null(table.Get("a", "9"));
            // Age > 25 matches Bob at 30 and Cid at 40, and the names are sorted locally before
            // the comparison.
            Assert.Equal(new[] { "Bob", "Cid" }, table.Get(table.Entities.Where(c => c.Age > 25)).Select(c => c.Name).OrderBy(n => n));
            Assert.Equal("Cid", table.GetFirst(table.Entities.Where(c => c.PartitionKey == "b")).Name);
            Assert.Equal("Ann", table.GetSingle(table.Entities.Where(c => c.Name == "Ann")).Name);
            Assert.Equal(2, table.GetByPartitionKey("a").Count());
            // The Take(1) in the query is honored, so one entity comes back.
            Assert.Single(table.Get(table.Entities.Where(c => c.PartitionKey == "a").Take(1)));
            Assert.Equal(3, table.GetAll().Count());
            Assert.Equal(3, table.Count());
            // Only Ann at 20 is under 25.
            Assert.Equal(1, table.Count(table.Entities.Where(c => c.Age < 25)));
            Assert.True(table.Exists("b", "1"));
            Assert.False(table.Exists(table.Entities.Where(c => c.Age > 99)));

            // Another writer changes a row that this context has read.
            new GenericTableContext<Customer>(Account, table.EntitySetName).Update(new Customer("a", "1", "Ann") { Age = 22 });
            table.Update(new Customer("a", "1", "Ann Marie") { Age = 21 });
            table.Update(new Customer("b", "1", "Cid") { Age = 41 }, true);
            // Ann's row ends with this context's 21, not the other writer's 22, so this Update
            // goes through despite the other writer's change.
            Assert.Equal(21, table.Get("a", "1").Age);
            Assert.Equal(41, table.Get("b", "1").Age);

            table.Delete("a", "1");
            // Delete also accepts an entity that was read from the table.
            table.Delete(table.Get("a", "2"));
            Assert.Equal(1, table.Count());
            table.AddInBatch(new[] { new Customer("c", "1", "Dan"), new Customer("c", "2", "Eve"), new Customer("d", "1", "Fay") });
            table.DeleteInBatch(table.Entities.Where(c => c.PartitionKey == "c"));
            // An entity carrying only its keys, with a null Name, is enough to delete Fay, which
            // leaves only Cid.
            table.DeleteInBatch(new List<Customer> { new Customer("d", "1", null) });
            Assert.Equal(new[] { "Cid" }, table.GetAll().Select(c => c.Name));
            table.DeleteAll();
            Assert.Equal(0, table.Count());
            Assert.Equal("Add 1/1", saves[0]);
            Assert.Equal("Add 2/2", saves[2]);
        }

        [Fact]
        public void FailedChangesThrowAndAreNotSentAgainAndMissingRowsAreIgnoredOnDelete()
        {
            var table = NewTable();
            // Updating an entity that does not exist throws with a message naming the set and both
            // keys.
            var ex = Assert.Throws<Exception>(() => table.Update(new Customer("a", "1", "Ann")));
            Assert.Equal("The entity [" + table.EntitySetName + "](PartitionKey='a', RowKey='1') doesn't exist.", ex.Message);
            // Deleting a row that does not exist does not throw.
            table.Delete("a", "1");
            Assert.Equal(0, table.Count());

            table.Add(new Customer("a", "1", "Ann"));
            // ThrowsAny is used because the exception type for a duplicate key is not pinned down
            // here.
            Assert.ThrowsAny<Exception>(() => table.Add(new Customer("a", "1", "Ann")));
            // The "3%" key makes the batch throw, and Bob is not stored either. The next Add of
            // Dan then succeeds, so the failed changes are not sent again.
            Assert.Throws<Exception>(() => table.AddInBatch(new[] { new Customer("a", "2", "Bob"), new Customer("a", "3%", "Cid") }));
            table.Add(new Customer("a", "4", "Dan"));
            Assert.Equal(new[] { "Ann", "Dan" }, table.GetAll().Select(c => c.Name));

            // A batch that holds a missing row still deletes the others.
            table.DeleteInBatch(new List<Customer> { new Customer("a", "1", null), new Customer("a", "2", null), new Customer("a", "4", null) });
            Assert.Equal(0, table.Count());
        }

        [Fact]
        public void BatchesAreGroupedByPartitionKeyAndCutAtBatchSize()
        {
            var table = NewTable();
            // Trace with a batch size of 2: partition a holds a1, a2 and a3, and partition b holds
            // b1 and b2, for 5 in total. The saves go a1 and a2 (2/5), then a3 (3/5), then b1 and
            // b2 (5/5). Encoded as saved * 10 + total, that gives 25, 35 and 55.
            table.BatchSize = 2;
            var saved = new List<int>();
            table.ChangesSaved += (s, e) => saved.Add(e.EntitiesSaved * 10 + e.TotalEntities);
            // The first letter of each key is the partition, and the whole key is both the row key
            // and the name.
            table.AddInBatch(new[] { "a1", "b1", "a2", "a3", "b2" }.Select(k => new Customer(k.Substring(0, 1), k, k)));

            Assert.Equal(new[] { 25, 35, 55 }, saved);
            Assert.Equal(3, table.GetByPartitionKey("a").Count());
        }

        [Fact]
        public void PercentInAKeyIsRejected()
        {
            var table = NewTable();
            Assert.Throws<Exception>(() => table.Add(new Customer("a%", "1", "Ann")));
            // A percent sign is rejected in either the partition key or the row key.
            Assert.Throws<Exception>(() => table.Add(new Customer("a", "1%", "Ann")));
        }

        [Fact]
        public void TableManagerAndModelSynchronize()
        {
            var manager = new TableManager(Account);
            // The prefix is "m" plus 8 hex digits, so GetNames(prefix) lists only the tables made
            // by this test.
            string prefix = "m" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Add returns true when it creates the table and false when the table already exists.
            Assert.True(manager.Add(prefix + "one"));
            Assert.False(manager.Add(prefix + "one"));
            Assert.True(manager.Exists(prefix + "one"));
            // Exists matches table names without regard to case.
            Assert.True(manager.Exists(prefix.ToUpperInvariant() + "ONE"));

            var model = new TableModel(Account);
            model.TableNames.Add(prefix + "two");
            // Synchronize without an option creates "two" and keeps "one", even though "one" is
            // not in the model.
            model.Synchronize();
            Assert.Equal(new[] { prefix + "one", prefix + "two" }, manager.GetNames(prefix).OrderBy(n => n));

            // "one" is added to the model in upper case. With DeleteAzureTableIfNotInModel, tables
            // missing from the model are deleted, and the case-insensitive match keeps "one".
            model.TableNames.Add(prefix.ToUpperInvariant() + "ONE");
            model.Synchronize(TablesModelSynchronizationOption.DeleteAzureTableIfNotInModel);
            // GetNames without a prefix lists every table in the account, and the assertion
            // expects only these two to be left.
            Assert.Equal(new[] { prefix + "one", prefix + "two" }, manager.GetNames().OrderBy(n => n));
            // Delete returns true when it removes a table and false when there is no such table.
            Assert.True(manager.Delete(prefix + "one"));
            Assert.True(manager.Delete(prefix + "two"));
            Assert.False(manager.Delete(prefix + "two"));
            Assert.False(manager.Exists(prefix + "two"));
        }
    }
}
