/*
 * Holds a database name and its tables, with Tables starting as an empty list.
 */
using System.Collections.Generic;

namespace lorvinix.Data.Sql.Schema
{
    public class SqlDatabaseSchema
    {
        public SqlDatabaseSchema()
        {
            Tables = new List<SqlTableSchema>();
        }

        public string Name { get; set; }
        public List<SqlTableSchema> Tables { get; set; }
    }
}
