// Stand-in for Microsoft.WindowsAzure.CloudStorageAccount of the Azure StorageClient 1.x library,
// which no registry serves. The work is handed to Azure.Storage.Queues and Azure.Data.Tables.
using System.Net.Http;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        // Each request on its own connection: under Mono a kept-alive connection that the emulator
        // has closed fails at the next request, which the client then retries after the service
        // already did the work (a delete then answers 404).
        private static readonly HttpPipelineTransport Transport =
            new HttpClientTransport(new HttpClient { DefaultRequestHeaders = { ConnectionClose = true } });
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
            return new CloudQueueClient(new QueueServiceClient(_connectionString, new QueueClientOptions { Transport = Transport }));
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(new TableServiceClient(_connectionString, new TableClientOptions { Transport = Transport }));
        }
    }
}
