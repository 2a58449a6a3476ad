using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace lorvinix.Data.Azure.Queues
{
    /// <summary>
    /// Generic queue for storing and retrieving messages on Windows Azure Queue.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class GenericQueue<T>
    {
        /// <summary>
        /// Raised for each message that is dequeued more than four times or that IsPoisonMessage
        /// rejects. The constructor subscribes a handler that deletes the message, so extra
        /// subscribers run alongside that deletion and cannot stop it.
        /// </summary>
        public event EventHandler<GenericQueuePoisonMessageEventArgs> PoisonMessageFound;

        private CloudStorageAccount _account;
        private String _name;
        private CloudQueue _cloudQueue;
        private GenericQueueProcessor<T> _processor;

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericQueue&lt;T&gt;"/> class.
        /// Creates the queue if the queue does not exist.
        /// </summary>
        /// <param name="account">Microsoft.WindowsAzure.CloudStorageAccount </param>
        /// <param name="name">Queue name.</param>
        public GenericQueue(CloudStorageAccount account, String name)
        {
            // Only a null, empty or whitespace name is rejected here. Any other name goes straight
            // to the storage service, which applies its own naming rules.
            Validations.Name(name);

            _account = account;
            _name = name;
            _cloudQueue = account.CreateCloudQueueClient().GetQueueReference(name);
            // A storage call made during construction, so building a queue needs a reachable
            // account and can throw.
            _cloudQueue.CreateIfNotExist();

            // Subscribed before any caller can attach a handler, so deletion of poison messages
            // always runs first.
            PoisonMessageFound += GenericQueue_PoisonMessageFound;
        }

        /// <summary>
        /// Gets queue name.
        /// </summary>
        public String QueueName
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the CloudQueue object.
        /// </summary>
        public CloudQueue AzureQueue
        {
            get { return _cloudQueue; }
        }

        /// <summary>
        /// Gets Microsoft.WindowsAzure.CloudStorageAccount instance.
        /// </summary>
        public CloudStorageAccount Account
        {
            get { return _account; }
        }

        /// <summary>
        /// Gets GenericQueueProcessor instance.
        /// </summary>
        public GenericQueueProcessor<T> Processor
        {
            get
            {
                // Created lazily and never replaced, so every caller shares the one processor and
                // its timer. The check is not locked, so two threads reading this at the same time
                // could each create one.
                if (_processor == null)
                {
                    _processor = new GenericQueueProcessor<T>(this);
                }
                return _processor;
            }
        }

        /// <summary>
        /// Enqueue object to Queue. Object will be converted to XML string and 
        /// saved in an Azure Queue. 
        /// </summary>
        /// <param name="obj">Object to be enqueued.</param>
        public void Enqueue(T obj)
        {
            var message = GetMessageFromObj(obj);
            _cloudQueue.AddMessage(new CloudQueueMessage(message));
        }

        /// <summary>
        /// Enqueue object to Queue. Object will be converted to XML string and 
        /// saved in an Azure Queue. 
        /// </summary>
        /// <param name="obj">Object to be enqueued.</param>
        /// <param name="timeToLive">Specifies the time-to-live interval for the message.</param>
        public void Enqueue(T obj, TimeSpan timeToLive)
        {
            var message = GetMessageFromObj(obj);            
            _cloudQueue.AddMessage(new CloudQueueMessage(message), timeToLive);
        }

        /// <summary>
        /// Enqueue list of object to Queue. Objects will be converted to XML strings and 
        /// saved in an Azure Queue.
        /// </summary>
        /// <param name="objs">List of objects to be enqueued.</param>
        public void Enqueue(IEnumerable<T> objs)
        {
            // One storage request per item. If one fails partway, the earlier items stay enqueued.
            foreach (var obj in objs)
            {
                Enqueue(obj);
            }
        }

        /// <summary>
        /// Enqueue list of object to Queue. Objects will be converted to XML strings and 
        /// saved in an Azure Queue.
        /// </summary>
        /// <param name="objs">List of objects to be enqueued.</param>
        /// <param name="timeToLive">Specifies the time-to-live interval for the message.</param>
        public void Enqueue(IEnumerable<T> objs, TimeSpan timeToLive)
        {
            foreach (var obj in objs)
            {
                Enqueue(obj, timeToLive);
            }
        }

        /// <summary>
        /// Dequeues an object from a Queue. Object will be retrieved from an 
        /// Azure Queue. It will be visible for 30 seconds. 
        /// After dequeue operation, you need to call EndDequeue() function to remove object from the queue.
        /// </summary>
        /// <param name="receipt">DequeueReceipt required for EndDequeue().</param>
        /// <returns>Generic object.</returns>
        public T BeginDequeue(out DequeueReceipt receipt)
        {
            return BeginDequeue(TimeSpan.FromSeconds(30), out receipt);
        }

        /// <summary>
        /// Dequeues an object from a Queue. Object will be retrieved from an 
        /// Azure Queue. It will be visible for a specified number of seconds. 
        /// After dequeue operation, you need to call EndDequeue() function to remove object from the queue.
        /// </summary>
        /// <param name="visibilityTimeout">Timeout value.If not specified, default value is 30 seconds.</param>
        /// <param name="receipt">DequeueReceipt required for EndDequeue().</param>
        /// <returns>Generic object.</returns>
        public T BeginDequeue(TimeSpan visibilityTimeout, out DequeueReceipt receipt)
        {
            receipt = new DequeueReceipt()
            {
                MessageId = null,
                PopReceipt = null
            };

            T result = default(T);

            // Loops until it gets a usable message or the queue is empty. Each poison message is
            // deleted and skipped, so one call may consume many messages.
            while (true)
            {
                var message = _cloudQueue.GetMessage(visibilityTimeout);
                if (message == null)
                {
                    // An empty queue returns default(T) and a receipt with null fields; the
                    // processor reads the null MessageId as an empty queue.
                    return result;
                }

                // A message that has already been fetched five or more times, for example after a
                // handler kept failing, is treated as poison without being deserialized.
                if (message.DequeueCount > 4)
                {
                    RaisePoisonMessageFoundEvent(message);
                    continue;
                }

                if (IsPoisonMessage(message))
                {
                    RaisePoisonMessageFoundEvent(message);
                    continue;
                }

                // If deserialization throws here, the message is neither deleted nor reported. It
                // reappears after the visibility timeout, and its dequeue count rises toward the
                // poison limit.
                result = GetObjFromMessage(message);
                receipt.MessageId = message.Id;
                receipt.PopReceipt = message.PopReceipt;
                break;
            }           
            return result;
        }

        /// <summary>
        /// Removes object from the Queue.
        /// </summary>
        /// <param name="receipt">DequeueReceipt.</param>
        public void EndDequeue(DequeueReceipt receipt)
        {
            // Must be called before the visibility timeout runs out. After that the pop receipt is
            // stale and another reader may already hold the message.
            _cloudQueue.DeleteMessage(receipt.MessageId, receipt.PopReceipt);
        }

        /// <summary>
        /// Get queue message from object. Can be overriden.
        /// </summary>
        /// <param name="obj">Object to convert to string.</param>
        /// <returns>Queue message</returns>
        protected abstract String GetMessageFromObj(T obj);

        /// <summary>
        /// Get object from queue message. Can be overriden.
        /// </summary>
        /// <param name="message">Queue message.</param>
        /// <returns>Object.</returns>
        protected abstract T GetObjFromMessage(CloudQueueMessage message);

        /// <summary>
        /// Verifiy if message is corrupted or invalid.
        /// If returns true, the message is deleted from the queue.
        /// The message will not be visible in queue anymore.
        /// </summary>
        /// <param name="message">Queue message.</param>
        /// <returns></returns>
        protected abstract Boolean IsPoisonMessage(CloudQueueMessage message);

        protected virtual void OnPoisonMessageFound(GenericQueuePoisonMessageEventArgs e)
        {
            if (PoisonMessageFound != null)
                PoisonMessageFound(this, e);   
        }

        private void RaisePoisonMessageFoundEvent(CloudQueueMessage message)
        {
            OnPoisonMessageFound(new GenericQueuePoisonMessageEventArgs()
            {
                Message = message
            });
        }

        /// <summary>
        /// Swallows every failure. If the delete fails, the message comes back later and is
        /// reported again.
        /// </summary>
        protected void GenericQueue_PoisonMessageFound(object sender, GenericQueuePoisonMessageEventArgs e)
        {
            try
            {
                _cloudQueue.DeleteMessage(e.Message);
            }
            catch
            {
                // DELETE AND FORGET
            }
        }

        private static class Validations
        {
            public static void Name(String value)
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    throw new Exception("Queue name not specified.");
                }
            }
        }
    }
}
