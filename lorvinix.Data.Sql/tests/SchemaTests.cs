/*
 * Exercises SqlSchemaInspector against the sqltests database named by the Test connection string,
 * after Db.Table creates an empty Id, Name, Age table. The first test walks down from databases to
 * tables to single columns. The second shows that an unknown database, table or column comes back
 * as null rather than throwing.
 */
using System.Linq;
using lorvinix.Data.Sql.Schema;
using Xunit;

namespace lorvinix.Data.Sql.Tests
{
    public class SchemaTests
    {
        [Fact]
        public void ReadsDatabasesTablesAndColumns()
        {
            string table = Db.Table("SchemaJob");
            var inspector = new SqlSchemaInspector(Db.ConnectionString);

            Assert.Contains("sqltests", inspector.GetDatabases().Select(d => d.Name));
            Assert.Equal("sqltests", inspector.GetDatabase("sqltests").Name);
            SqlDatabaseSchema current = inspector.GetCurrentDatabase(true, true);
            // Columns come back sorted by name, Age, Id, Name, not in the declared order Id, Name,
            // Age.
            Assert.Equal(new[] { "Age", "Id", "Name" }, current.Tables.Single(t => t.Name == table).Columns.Select(c => c.Name));
            Assert.Contains(table, inspector.GetTables().Select(t => t.Name));
            // ColumnsFormattedNamesString brackets each name and joins them with ", ", in the same
            // name order.
            Assert.Equal("[Age], [Id], [Name]", inspector.GetTable(table, true).ColumnsFormattedNamesString);
            Assert.Equal(3, inspector.GetTableColumns(table).Count);
            SqlColumnSchema age = inspector.GetTableColumn("Age", table);
            Assert.Equal("int", age.DataType);
            // Age was created as INT NULL and Name as NOT NULL, which is what IsNullable reports
            // for each.
            Assert.True(age.IsNullable);
            Assert.False(inspector.GetTableColumn("Name", table).IsNullable);
        }

        [Fact]
        public void WhatDoesNotExistIsNull()
        {
            string table = Db.Table("SchemaNull");
            var inspector = new SqlSchemaInspector(Db.ConnectionString);
            Assert.Null(inspector.GetDatabase("nowhere"));
            Assert.Null(inspector.GetTable("NoSuchTable"));
            Assert.Null(inspector.GetTableColumn("NoSuchColumn", table));
        }
    }
}
