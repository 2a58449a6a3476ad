// Stand-in for the queue classes of the Azure StorageClient 1.x library
// (Microsoft.WindowsAzure.StorageClient), which no registry serves. Each call is handed to
// Azure.Storage.Queues.
using System;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudQueueClient
    {
        private readonly QueueServiceClient _service;

        internal CloudQueueClient(QueueServiceClient service)
        {
            _service = service;
        }

        public CloudQueue GetQueueReference(string queueName)
        {
            return new CloudQueue(_service.GetQueueClient(queueName));
        }
    }

    public class CloudQueue
    {
        private readonly QueueClient _queue;

        internal CloudQueue(QueueClient queue)
        {
            _queue = queue;
        }

        /// <summary>
        /// True only when this call created the queue.
        /// </summary>
        public bool CreateIfNotExist()
        {
            return _queue.CreateIfNotExists() != null;
        }

        public void AddMessage(CloudQueueMessage message)
        {
            // Sends the text unencoded, unlike StorageClient 1.x, which Base64-encodes message
            // content by default.
            _queue.SendMessage(message.AsString);
        }

        public void AddMessage(CloudQueueMessage message, TimeSpan timeToLive)
        {
            _queue.SendMessage(message.AsString, null, timeToLive);
        }

        /// <summary>
        /// Null when the queue holds no visible message.
        /// </summary>
        public CloudQueueMessage GetMessage(TimeSpan visibilityTimeout)
        {
            QueueMessage message = _queue.ReceiveMessage(visibilityTimeout).Value;
            return message == null ? null : new CloudQueueMessage(message);
        }

        public void DeleteMessage(string messageId, string popReceipt)
        {
            _queue.DeleteMessage(messageId, popReceipt);
        }

        public void DeleteMessage(CloudQueueMessage message)
        {
            DeleteMessage(message.Id, message.PopReceipt);
        }
    }

    public class CloudQueueMessage
    {
        public CloudQueueMessage(string content)
        {
            AsString = content;
        }

        internal CloudQueueMessage(QueueMessage message)
        {
            AsString = message.MessageText;
            Id = message.MessageId;
            PopReceipt = message.PopReceipt;
            DequeueCount = (int)message.DequeueCount;
        }

        public string AsString { get; private set; }
        public string Id { get; private set; }
        public string PopReceipt { get; private set; }
        public int DequeueCount { get; private set; }
    }
}
