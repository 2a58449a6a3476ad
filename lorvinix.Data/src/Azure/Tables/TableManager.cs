/*
 * Wraps the storage account's table client with short methods to create, delete, test for and list
 * tables by name. Add and Delete return the client's result, which reports whether a table was
 * actually created or deleted, so repeating either call on the same name returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace lorvinix.Data.Azure.Tables
{
    public class TableManager
    {
        private CloudTableClient _tableClient;

        public TableManager(CloudStorageAccount account)
        {
            _tableClient = account.CreateCloudTableClient();            
        }

        public CloudTableClient TableClient
        {
            get { return _tableClient; }
        }

        public Boolean Add(String tableName)
        {
            return TableClient.CreateTableIfNotExist(tableName);
        }

        public Boolean Delete(String tableName)
        {
            return TableClient.DeleteTableIfExist(tableName);
        }

        public Boolean Exists(String tableName)
        {
            return TableClient.DoesTableExist(tableName);
        }

        public IEnumerable<String> GetNames()
        {
            return TableClient.ListTables();
        }

        public IEnumerable<String> GetNames(String tableNamePrefix)
        {
            return TableClient.ListTables(tableNamePrefix);
        }
    }
}
