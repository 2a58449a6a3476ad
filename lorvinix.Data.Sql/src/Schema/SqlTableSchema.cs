/*
 * Holds one table's schema, name and columns, and renders bracketed names for building SQL text.
 * FormattedName leaves out Schema, so table Orders in schema dbo renders as just "[Orders]".
 */
using System.Collections.Generic;
using System.Linq;

namespace lorvinix.Data.Sql.Schema
{
    public class SqlTableSchema
    {
        public SqlTableSchema()
        {
            Columns = new List<SqlColumnSchema>();
        }

        public string Schema { get; set; }
        public string Name { get; set; }
        public string FormattedName
        {
            get { return string.Format("[{0}]", Name == null ? null : Name.Replace("]", "]]")); }
        }
        public List<SqlColumnSchema> Columns { get; set; }

        public IEnumerable<string> ColumnsFormattedNames
        {
            get { return Columns.Select(c => c.FormattedName); }
        }

        public string ColumnsFormattedNamesString
        {
            // Joins the formatted column names, so columns Id and Name give "[Id], [Name]"; with
            // no columns the result is an empty string.
            get { return string.Join(", ", ColumnsFormattedNames); }
        }

        public override string ToString()
        {
            return FormattedName;
        }
    }
}
