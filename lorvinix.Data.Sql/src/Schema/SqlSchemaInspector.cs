/*
 * Reads database, table and column metadata from SQL Server through SqlConnection.GetSchema and
 * maps the rows into SqlDatabaseSchema, SqlTableSchema and SqlColumnSchema objects. Each public
 * lookup builds a restriction object for its collection, and GetSchemaResults turns the returned
 * DataTable into a list of rows. The private mappers then read fixed column names such as
 * table_name from each row. Every GetSchema call opens and closes its own connection from the
 * stored connection string, so loading columns for many tables costs one connection per table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace lorvinix.Data.Sql.Schema
{
    public class SqlSchemaInspector
    {
        /// <summary>
        /// Parsed once in the constructor to read the catalog, while the raw string is kept for
        /// opening connections.
        /// </summary>
        private SqlConnectionStringBuilder _connectionStringBuilder;
        private string _connectionString;

        public SqlSchemaInspector(string connectionString)
        {
            // Empty or whitespace-only strings are rejected here with ArgumentNullException as
            // well as null, and a malformed string makes the SqlConnectionStringBuilder
            // constructor throw.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            _connectionString = connectionString;
            _connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
        }

        public string CurrentDatabase
        {
            get
            {
                // Gives the Initial Catalog from the connection string, or an empty string when
                // none is set.
                return _connectionStringBuilder.InitialCatalog;
            }
        }

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }

        public SqlDatabaseSchema GetDatabase(string name)
        {
            // SingleOrDefault returns null when no database matches and throws if several rows
            // come back.
            return GetDatabasesSchema(name)
                    .SingleOrDefault();
        }

        public List<SqlDatabaseSchema> GetDatabases()
        {
            return GetDatabasesSchema();
        }

        public SqlDatabaseSchema GetCurrentDatabase(bool loadTables, bool loadColumns)
        {
            // Returns null when the catalog named in the connection string is not found. Tables
            // are only filled when loadTables is true, and columns only when both flags are true.
            SqlDatabaseSchema database = GetDatabase(CurrentDatabase);

            if (database == null)
            {
                return null;
            }

            if (loadTables)
            {
                database.Tables = GetTables(loadColumns);
            }

            return database;
        }

        public SqlTableSchema GetTable(string tableName, bool loadColumns = false)
        {
            // Tables are matched by name alone, so a name that exists in more than one schema
            // makes SingleOrDefault throw.
            SqlTableSchema table = GetTablesSchema(tableName)
                                            .SingleOrDefault();

            if (table == null)
            {
                return null;
            }

            if (loadColumns)
            {
                // Unlike GetTables, columns here are fetched by table name without the schema
                // owner.
                table.Columns = GetTableColumns(tableName).ToList();
            }

            return table;
        }

        public List<SqlTableSchema> GetTables(bool loadColumns = false)
        {
            // When loadColumns is true, each table in the list gets its own column query, which
            // means one GetSchema call and one connection per table.
            List<SqlTableSchema> tablesSchema = GetTablesSchema();

            if (loadColumns)
            {
                foreach (var table in tablesSchema)
                {
                    // Columns are looked up by table name and schema owner, so a table of the same
                    // name in another schema adds none of its columns.
                    table.Columns = GetColumnsSchema(table.Name, owner: table.Schema)
                                        .ToList();
                }
            }

            return tablesSchema;
        }

        public SqlColumnSchema GetTableColumn(string columnName, string tableName)
        {
            // Returns null when the column is missing; a column name found in same-named tables in
            // several schemas makes SingleOrDefault throw.
            return GetColumnsSchema(tableName, columnName)
                        .SingleOrDefault();
        }

        public List<SqlColumnSchema> GetTableColumns(string tableName)
        {
            return GetColumnsSchema(tableName);
        }

        private List<SqlDatabaseSchema> GetDatabasesSchema(string databaseName = null)
        {
            SqlSchemaRestrictionsDatabases restrictions = new SqlSchemaRestrictionsDatabases
            {
                Name = databaseName
            };

            // With databaseName null the single restriction is empty, and every database row the
            // server returns is mapped.
            return GetSchemaResults(SqlClientMetaDataCollectionNames.Databases, restrictions)
                    .Select(row => new SqlDatabaseSchema()
                    {
                        Name = Convert.ToString(row["database_name"])
                    }).ToList();
        }

        private List<SqlTableSchema> GetTablesSchema(string tableName = null)
        {
            SqlSchemaRestrictionsTables restrictions = new SqlSchemaRestrictionsTables
            {
                Table = tableName
            };

            // table_schema becomes the Schema that GetTables later passes back as the owner
            // restriction for its column query.
            return GetSchemaResults(SqlClientMetaDataCollectionNames.Tables, restrictions)
                        .Select(row => new SqlTableSchema()
                        {
                            Name = Convert.ToString(row["table_name"]),
                            Schema = Convert.ToString(row["table_schema"])
                        }).ToList();
        }

        private List<SqlColumnSchema> GetColumnsSchema(string tableName = null, string columnName = null, string owner = null)
        {
            // Convert.ToString maps DBNull to an empty string, so a column with no default gets
            // DefaultValue "" rather than null. IsNullable is true only when is_nullable reads
            // "yes" in any letter case.
            SqlSchemaRestrictionsColumns restrictions = new SqlSchemaRestrictionsColumns
            {
                Owner = owner,
                TableName = tableName,
                ColumnName = columnName
            };

            // A null owner, table or column name leaves that restriction open, so it matches every
            // value.
            return GetSchemaResults(SqlClientMetaDataCollectionNames.Columns, restrictions)
                        .Select(row => new SqlColumnSchema()
                        {
                            Name = Convert.ToString(row["column_name"]),
                            DataType = Convert.ToString(row["data_type"]),
                            DefaultValue = Convert.ToString(row["column_default"]),
                            IsNullable = Convert.ToString(row["is_nullable"]).ToLowerInvariant() == "yes"
                        })
                        .ToList();
        }

        private List<DataRow> GetSchemaResults(string collectionName, ISqlSchemaRestrictions restrictions = null)
        {
            // Rows is a non-generic DataRowCollection, so it is cast and copied into a list for
            // the LINQ mapping in the callers.
            return GetSchema(collectionName, restrictions)
                            .Rows
                            .Cast<DataRow>()
                            .ToList();
        }

        private DataTable GetSchema(string collectionName = null, ISqlSchemaRestrictions restrictions = null)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                try
                {
                    // Without restrictions, the whole named collection is returned.
                    if (restrictions != null)
                    {
                        // Each entry of restrictions.Value filters the restriction at the same
                        // position for that collection.
                        return connection.GetSchema(collectionName, restrictions.Value);
                    }
                    else
                    {
                        return connection.GetSchema(collectionName);
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }
    }
}
