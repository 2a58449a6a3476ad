/*
 * Builds DELETE statement text and its parameters for one table. The filter and its parameters
 * come from a SqlCmdWhereExpression that the caller fills through Set.
 */
using lorvinix.Data.Sql.Schema;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public class SqlCmdDelete
    {
        public SqlCmdDelete(SqlTableSchema table)
            : this(table.FormattedName)
        {

        }

        /// <summary>
        /// The name is used exactly as given; only the SqlTableSchema constructor brackets and
        /// escapes it.
        /// </summary>
        public SqlCmdDelete(string tableName)
        {
            TableName = tableName;
            WhereExpression = new SqlCmdWhereExpression();
        }

        public string TableName { get; private set; }
        public SqlCmdWhereExpression WhereExpression { get; private set; }
        public IEnumerable<SqlParameter> Parameters
        {
            // Null until WhereExpression.Set has been called.
            get { return WhereExpression.Parameters; }
        }

        public string Cmd
        {
            get
            {
                return string.Format("DELETE {0} {1}", TableName, WhereExpression);
            }
        }

        public override string ToString()
        {
            return Cmd;
        }
    }
}
