// Stand-in for Microsoft.WindowsAzure.CloudStorageAccount of the Azure StorageClient 1.x library,
// which no registry serves. The work is handed to Azure.Storage.Queues and Azure.Data.Tables.
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private readonly string _connectionString;

        private CloudStorageAccount(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Takes a storage connection string, such as UseDevelopmentStorage=true for Azurite.
        /// </summary>
        public static CloudStorageAccount Parse(string connectionString)
        {
            // The services' own parsers check the string now, as the real Parse does.
            new QueueServiceClient(connectionString);
            new TableServiceClient(connectionString);
            return new CloudStorageAccount(connectionString);
        }

        public CloudQueueClient CreateCloudQueueClient()
        {
            return new CloudQueueClient(new QueueServiceClient(_connectionString));
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(new TableServiceClient(_connectionString));
        }
    }
}
