/*
 * Holds one column's name, type, nullability and default as read from schema metadata, and renders
 * the name as a bracketed identifier.
 */
namespace lorvinix.Data.Sql.Schema
{
    public class SqlColumnSchema
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool IsNullable { get; set; }
        public string DefaultValue { get; set; }
        public string FormattedName
        {
            // Each "]" is doubled, so "a]b" becomes "[a]]b]"; a null name gives "[]".
            get { return string.Format("[{0}]", Name == null ? null : Name.Replace("]", "]]")); }
        }

        public override string ToString()
        {
            return FormattedName;
        }
    }
}
