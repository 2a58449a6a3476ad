/*
 * Packs the Tables collection restrictions by position as catalog, owner, table name and table
 * type. SqlSchemaInspector fills only the table name, so the other positions stay null and
 * unfiltered.
 */
namespace lorvinix.Data.Sql.Schema
{
    public class SqlSchemaRestrictionsTables : ISqlSchemaRestrictions
    {
        public string Catalog { get; set; }
        public string Owner { get; set; }
        public string Table { get; set; }
        public string TableType { get; set; }
        public string[] Value
        {
            get
            {
                return new[]
                {
                    Catalog,
                    Owner,
                    Table,
                    TableType,
                };
            }
        }
    }
}
