/*
 * Carries the poison queue message to PoisonMessageFound handlers.
 */
using Microsoft.WindowsAzure.StorageClient;
using System;
namespace lorvinix.Data.Azure.Queues
{
    public class GenericQueuePoisonMessageEventArgs : EventArgs
    {
        public CloudQueueMessage Message { get; set; }
    }
}
