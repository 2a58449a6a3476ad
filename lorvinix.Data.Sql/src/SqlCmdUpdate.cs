/*
 * Builds an UPDATE statement whose SET list comes from a SqlCmdSetExpression and whose filter
 * comes from a SqlCmdWhereExpression. It merges both parameter lists for execution.
 */
using lorvinix.Data.Sql.Schema;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace lorvinix.Data.Sql
{
    public class SqlCmdUpdate
    {
        public SqlCmdUpdate(SqlTableSchema table)
            : this(table.FormattedName)
        {

        }

        public SqlCmdUpdate(string tableName)
        {
            TableName = tableName;
            SetExpression = new SqlCmdSetExpression();
            WhereExpression = new SqlCmdWhereExpression();
        }

        public string TableName { get; private set; }
        public SqlCmdSetExpression SetExpression { get; private set; }
        public SqlCmdWhereExpression WhereExpression { get; private set; }
        public IEnumerable<SqlParameter> Parameters
        {
            // WHERE parameters are null until Set is called, hence the empty fallback; Union also
            // drops any parameter equal to one already yielded.
            get { return SetExpression.Parameters.Union(WhereExpression.Parameters ?? Enumerable.Empty<SqlParameter>()); }
        }

        public string Cmd
        {
            get
            {
                // For example "UPDATE [Orders] SET [Price] = @pS0 WHERE [Id] = @id"; with no WHERE
                // expression the filter part is empty.
                return string.Format("UPDATE {0} SET {1} {2}", TableName, SetExpression, WhereExpression);
            }
        }

        public override string ToString()
        {
            return Cmd;
        }
    }
}
