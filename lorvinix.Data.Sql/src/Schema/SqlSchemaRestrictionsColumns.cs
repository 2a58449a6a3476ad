/*
 * Packs the Columns collection restrictions into an array in the order catalog, owner, table,
 * column, since GetSchema matches them by position; a property left null leaves its position
 * unfiltered.
 */
namespace lorvinix.Data.Sql.Schema
{
    public class SqlSchemaRestrictionsColumns : ISqlSchemaRestrictions
    {
        public string Catalog { get; set; }
        public string Owner { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string[] Value
        {
            get
            {
                return new[]
                {
                    Catalog,
                    Owner,
                    TableName,
                    ColumnName,
                };
            }
        }
    }
}
