/*
 * Groups two string constants naming table types: views and base tables.
 */
namespace lorvinix.Data.Sql.Schema {
    public static class SqlTableSchemaRestrictionsTableType {

        public const string View = "VIEW";
        public const string BaseTable = "BASE TABLE";
    }

}
