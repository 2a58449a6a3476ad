/*
 * Supplies the clause builders that the command classes put together: SET lists, column and VALUES
 * lists, WHERE and ORDER BY, plus a holder for paging and sorting options. The SET and VALUES
 * builders turn each value into a numbered SqlParameter and write only its name into the SQL text.
 * The WHERE builder instead takes an expression written by the caller, together with its own
 * parameter list. Each builder renders its clause through Expression or ToString, and the command
 * classes insert that text into their statement format strings.
 */
using lorvinix.Data.Sql.Schema;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public class PaginationAndSortingOptions
    {
        public int? StartRowIndex { get; set; }
        public int? MaximumRows { get; set; }
        /// <summary>
        /// True only when both StartRowIndex and MaximumRows have values; one alone does not count.
        /// </summary>
        public bool IsPaginationSet
        {
            get { return StartRowIndex != null && MaximumRows != null; }
        }

        public string SortByExpression { get; set; }
        public bool IsSortingSet
        {
            // A whitespace-only sort expression counts as not set.
            get { return !string.IsNullOrWhiteSpace(SortByExpression); }
        }

        public int TotalRowCount { get; set; }
    }

    public class SqlCmdColumnWithValue
    {
        public SqlCmdColumnWithValue(SqlColumnSchema column, object value)
        {
            Column = column;
            Value = value;
        }

        public SqlColumnSchema Column { get; private set; }
        public object Value { get; private set; }
    }

    public class SqlCmdSetExpression
    {
        private List<string> _values;
        private List<SqlParameter> _parameters;

        public SqlCmdSetExpression()
        {
            _values = new List<string>();
            _parameters = new List<SqlParameter>();
        }

        public string Expression
        {
            get
            {
                return string.Join(", ", _values);
            }
        }

        public IEnumerable<SqlParameter> Parameters
        {
            get { return _parameters; }
        }

        public void Add(SqlColumnSchema column, object value)
        {
            Add(new SqlCmdColumnWithValue(column, value));
        }

        public void Add(SqlCmdColumnWithValue columnWithValue)
        {
            var parameterName = AddParameter(columnWithValue.Value);
            // The column is formatted through SqlColumnSchema.ToString, so a piece reads like
            // "[Price] = @pS0".
            _values.Add(string.Format("{0} = {1}", columnWithValue.Column, parameterName));
        }

        public void AddRange(IEnumerable<SqlCmdColumnWithValue> columnsWithValues)
        {
            foreach (var item in columnsWithValues)
            {
                Add(item);
            }
        }

        public override string ToString()
        {
            return Expression;
        }

        private string AddParameter(object parameterValue)
        {
            // Names are numbered from the current count, so the first value gets @pS0 and the
            // third @pS2. The pS prefix keeps them apart from the @pFV names, and WHERE parameters
            // used alongside them need other names.
            var parameterName = string.Format("@pS{0}", _parameters.Count);
            _parameters.Add(new SqlParameter(parameterName, parameterValue));
            return parameterName;
        }
    }

    public class SqlCmdFieldsAndValuesExpression
    {
        /// <summary>
        /// _fields and _values grow together, one entry each per Add, so the n-th field lines up
        /// with the n-th parameter name.
        /// </summary>
        private List<string> _fields;
        private List<string> _values;
        private List<SqlParameter> _parameters;

        public SqlCmdFieldsAndValuesExpression()
        {
            _fields = new List<string>();
            _values = new List<string>();
            _parameters = new List<SqlParameter>();
        }

        public string Expression
        {
            get
            {
                // For columns Id and Name this gives "([Id], [Name]) VALUES (@pFV0, @pFV1)".
                return string.Format("({0}) VALUES ({1})",
                    string.Join(", ", _fields), string.Join(", ", _values));
            }
        }

        public IEnumerable<SqlParameter> Parameters
        {
            get { return _parameters; }
        }

        public void Add(SqlColumnSchema column, object value)
        {
            Add(new SqlCmdColumnWithValue(column, value));
        }

        public void Add(SqlCmdColumnWithValue columnWithValue)
        {
            var parameterName = AddParameter(columnWithValue.Value);
            _fields.Add(columnWithValue.Column.FormattedName);
            _values.Add(parameterName);
        }

        public void AddRange(IEnumerable<SqlCmdColumnWithValue> columnsWithValues)
        {
            foreach (var item in columnsWithValues)
            {
                Add(item);
            }
        }

        public override string ToString()
        {
            return Expression;
        }

        private string AddParameter(object parameterValue)
        {
            // As in the SET builder, the first value gets @pFV0, the second @pFV1, and so on.
            var parameterName = string.Format("@pFV{0}", _parameters.Count);
            _parameters.Add(new SqlParameter(parameterName, parameterValue));
            return parameterName;
        }
    }

    public class SqlCmdWhereExpression
    {
        /// <summary>
        /// Both the expression and its parameters stay null until Set is called; Set replaces them
        /// rather than adding to them.
        /// </summary>
        public string Expression { get; private set; }
        public List<SqlParameter> Parameters { get; private set; }

        public void Set(string expression, List<SqlParameter> parameters)
        {
            Expression = expression;
            Parameters = parameters;
        }

        public override string ToString()
        {
            // A null or blank expression renders as nothing, so the statement carries no WHERE
            // clause.
            if (string.IsNullOrWhiteSpace(Expression))
            {
                return string.Empty;
            }

            return "WHERE " + Expression;
        }
    }

    public class SqlCmdOrderByExpression
    {
        private List<string> _values;

        public SqlCmdOrderByExpression()
        {
            _values = new List<string>();
        }

        public string Expression
        {
            get
            {
                // An empty list renders as an empty string, which SqlCmdSelect checks before
                // paging.
                if (_values.Count == 0)
                {
                    return string.Empty;
                }

                return "ORDER BY " + string.Join(", ", _values);
            }
        }

        public void Add(SqlColumnSchema column)
        {
            Add(column, true);
        }

        public void Add(SqlColumnSchema column, bool ascending)
        {
            // Renders like "[Name] DESC" through SqlColumnSchema.ToString.
            _values.Add(string.Format("{0} {1}", column, ascending ? "ASC" : "DESC"));
        }

        /// <summary>
        /// The text is added as given, for example "[Name] ASC, [Id]", and joined with any other
        /// items.
        /// </summary>
        public void Add(string orderByExpression)
        {
            _values.Add(orderByExpression);
        }

        /// <summary>
        /// Replaces every earlier sort item with this single expression.
        /// </summary>
        public void Set(string orderByExpression)
        {
            Clear();
            Add(orderByExpression);
        }

        public void Clear()
        {
            _values.Clear();
        }

        public override string ToString()
        {
            return Expression;
        }
    }
}
