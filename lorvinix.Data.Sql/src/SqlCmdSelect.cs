/*
 * Builds a SELECT statement for one table, with two shapes. Normally it is a plain query with
 * optional TOP, WHERE and ORDER BY. Once SetPagination has been called, it becomes a ROW_NUMBER
 * query that returns a single page. CountCmd gives the matching row count under the same WHERE
 * clause, and the caller supplies WhereExpression's parameters with whichever text it runs.
 */
using lorvinix.Data.Sql.Schema;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public class SqlCmdSelect
    {
        public SqlCmdSelect(SqlTableSchema table)
            : this(table.FormattedName)
        {
            // Lists the table's columns explicitly; with no loaded columns the string is empty,
            // and Cmd falls back to "*".
            SelectFields = table.ColumnsFormattedNamesString;
        }

        public SqlCmdSelect(string tableName)
        {
            TableName = tableName;
            WhereExpression = new SqlCmdWhereExpression();
            OrderByExpression = new SqlCmdOrderByExpression();
        }

        public string TableName { get; private set; }
        public int? Top { get; set; }
        public SqlCmdWhereExpression WhereExpression { get; private set; }
        public SqlCmdOrderByExpression OrderByExpression { get; set; }
        public string SelectFields { get; set; }
        public IEnumerable<SqlParameter> Parameters
        {
            get { return WhereExpression.Parameters; }
        }

        public string Cmd
        {
            get
            {
                // Reading Cmd writes "*" back into SelectFields when it is blank, so getting the
                // text changes this property.
                if (string.IsNullOrWhiteSpace(SelectFields))
                {
                    SelectFields = "*";
                }

                // Top is ignored once pagination is set.
                if (!LastRowNumber.HasValue)
                {
                    string topExpression = string.Empty;
                    if (Top != null)
                    {
                        topExpression = "TOP " + Top.Value;
                    }

                    // Empty parts only leave extra spaces, as in "SELECT TOP 5 * FROM [Orders]  "
                    // with no WHERE or ORDER BY.
                    return string.Format("SELECT {0} {1} FROM {2} {3} {4}",
                        topExpression, SelectFields, TableName, WhereExpression, OrderByExpression);
                }
                else
                {
                    // Paging without a sort order throws here, before any text is built.
                    if (string.IsNullOrWhiteSpace(OrderByExpression.Expression))
                    {
                        throw new Exception("OrderBy expressions must be declared for the pagination to work.");
                    }

                    // The inner query keeps only the first LastRowNumber rows in the sort order,
                    // and the outer one filters to the page. For start 20 and size 10 this is
                    // TOP (30) and RowNumber BETWEEN 21 AND 30.
                    string cmd = @"WITH [Result] AS
(
    SELECT TOP ({0}) {1}, ROW_NUMBER() OVER ({2}) AS RowNumber
    FROM {3}
    {4}
    {2}
)
SELECT {1}
FROM [Result]
WHERE RowNumber BETWEEN {5} AND {6}
ORDER BY RowNumber
";
                    // OrderByExpression renders with its own "ORDER BY" keyword, which fits both
                    // inside OVER (...) and as the inner query's trailing clause.
                    return string.Format(cmd,
                        LastRowNumber,
                        SelectFields,
                        OrderByExpression,
                        TableName,
                        WhereExpression,
                        StartRowIndex + 1,
                        LastRowNumber);
                }
            }
        }

        public string CountCmd
        {
            get
            {
                // Counts under the WHERE clause only; Top, ordering and pagination play no part.
                return string.Format("SELECT COUNT(1) FROM {0} {1}", TableName, WhereExpression);
            }
        }

        /// <summary>
        /// Set only through SetPagination, and no member clears them, so a command stays paged once
        /// set.
        /// </summary>
        private int? StartRowIndex { get; set; }
        private int? MaximumRows { get; set; }
        private int? LastRowNumber
        {
            get
            {
                if (StartRowIndex != null && MaximumRows != null)
                {
                    // The zero case gives the same number as the sum: start 0 and size 10 give 10,
                    // which selects rows 1 to 10.
                    if (StartRowIndex.Value == 0)
                    {
                        return MaximumRows.Value;
                    }
                    else
                    {
                        return StartRowIndex.Value + MaximumRows.Value;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        public void SetPagination(int startRowIndex, int maximumRows)
        {
            // Both arguments are checked before either is stored, so a failing call leaves any
            // earlier pagination unchanged.
            if (startRowIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startRowIndex", startRowIndex, "The start row index must be greater than or equal to 0.");
            }

            if (maximumRows < 1)
            {
                throw new ArgumentOutOfRangeException("maximumRowCount", maximumRows, "The maximum rows number must be greater than or equal to 1.");
            }

            StartRowIndex = startRowIndex;
            MaximumRows = maximumRows;
        }

        public override string ToString()
        {
            return Cmd;
        }
    }
}
