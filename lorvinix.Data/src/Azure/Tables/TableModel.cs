/*
 * Keeps a caller-filled list of table names and makes storage match it on Synchronize. Every
 * listed table is created if missing; then, only with DeleteAzureTableIfNotInModel, each table in
 * the account whose name is not in the list is deleted. The parameterless Synchronize keeps tables
 * outside the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace lorvinix.Data.Azure.Tables
{
    public class TableModel
    {
        private List<String> _tableNames;
        private TableManager _azureTableManager;

        public TableModel(CloudStorageAccount account)
        {
            _azureTableManager = new TableManager(account);
            _tableNames = new List<String>();
        }

        public List<String> TableNames
        {
            get { return _tableNames; }
        }

        public void Synchronize()
        {
            Synchronize(TablesModelSynchronizationOption.PreserveAzureTableIfNotInModel);
        }

        public void Synchronize(TablesModelSynchronizationOption option)
        {
            // Insert new tables
            foreach (var tableName in TableNames)
            {
                _azureTableManager.Add(tableName);
            }

            switch (option)
            {
                case TablesModelSynchronizationOption.DeleteAzureTableIfNotInModel:                   
                    // GetNames lists every table in the account, not just the ones this model
                    // created, so any table missing from TableNames is removed.
                    var azureTableNames = _azureTableManager.GetNames();
                    foreach (var tableName in azureTableNames)
                    {
                        // Table names are not case-sensitive in storage, so neither is the match.
                        if (!TableNames.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                        {
                            _azureTableManager.Delete(tableName);
                        }
                    }
                    break;
                case TablesModelSynchronizationOption.PreserveAzureTableIfNotInModel:                    
                    break;
                default:
                    // Reached only for values outside the two named options, after the creation
                    // loop has already run.
                    throw new Exception("Invalid Azure Tables Model synchronization option.");
            }
        }
    }
}
