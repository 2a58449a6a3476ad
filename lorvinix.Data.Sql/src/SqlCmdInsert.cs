/*
 * Builds INSERT statement text and its parameters for one table. The caller fills a
 * SqlCmdFieldsAndValuesExpression with columns and values.
 */
using lorvinix.Data.Sql.Schema;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public class SqlCmdInsert
    {
        public SqlCmdInsert(SqlTableSchema table)
            : this(table.FormattedName)
        {

        }

        /// <summary>
        /// The name is used exactly as given; only the SqlTableSchema constructor brackets and
        /// escapes it.
        /// </summary>
        public SqlCmdInsert(string tableName)
        {
            TableName = tableName;
            FieldsAndValuesExpression = new SqlCmdFieldsAndValuesExpression();
        }

        public string TableName { get; private set; }
        public SqlCmdFieldsAndValuesExpression FieldsAndValuesExpression { get; private set; }
        public IEnumerable<SqlParameter> Parameters
        {
            get { return FieldsAndValuesExpression.Parameters; }
        }

        public string Cmd
        {
            get
            {
                // With Id and Name added for table Orders this reads "INSERT INTO [Orders] ([Id],
                // [Name]) VALUES (@pFV0, @pFV1)".
                return string.Format("INSERT INTO {0} {1}", TableName, FieldsAndValuesExpression.Expression);
            }
        }

        public override string ToString()
        {
            return Cmd;
        }
    }
}
