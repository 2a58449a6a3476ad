/*
 * Builds a parameterized INSERT for one table. Each AddFieldWithValue call records the bracketed
 * column and its parameter at the same position, so Cmd pairs columns with values by order.
 * Parameters returns the live list that the base class fills, not a copy.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace lorvinix.Data.SQL
{
	public class SqlCmdInsert : SqlCmd
	{
		private List<SchemaFieldName> _fieldsDeclaration;
		private List<string> _fieldsParametersNames;

		public SqlCmdInsert(string tableName)
			: base(tableName)
		{
			_fieldsDeclaration = new List<SchemaFieldName>();
			_fieldsParametersNames = new List<string>();
		}

		public void AddFieldWithValue(SchemaFieldName fieldName, object value)
		{
			_fieldsDeclaration.Add(fieldName);

			var parameterName = AddParameterAndGetName(fieldName.SinFormato, value);
			_fieldsParametersNames.Add(parameterName);
		}

        public string Cmd
        {
            get
            {
                // With fields Id and Nombre on table Clientes, this gives INSERT INTO Clientes
                // ([Id], [Nombre]) VALUES (@Id, @Nombre).
                return string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
                                                _tableName,
                                                string.Join<SchemaFieldName>(FIELD_SEPARATOR, _fieldsDeclaration),
                                                string.Join(FIELD_SEPARATOR, _fieldsParametersNames));
            }
        }

		public List<SqlParameter> Parameters
		{
			get { return _parameters; }
		}
	}
}
