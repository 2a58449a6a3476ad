/*
 * Base for SQL command builders: holds the target table and the parameter list that derived
 * commands fill while composing their text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace lorvinix.Data.SQL
{
	public class SqlCmd
	{
		protected const string FIELD_SEPARATOR = ", ";

		protected string _tableName;
		protected List<SqlParameter> _parameters;

		protected SqlCmd(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				throw new ArgumentNullException("tableName");
			}

			_tableName = tableName;

			_parameters = new List<SqlParameter>();
		}

		protected string AddParameterAndGetName(string fieldName, object value)
		{
			if (string.IsNullOrWhiteSpace(fieldName))
			{
				throw new ArgumentNullException("fieldName");
			}

			fieldName = Regex.Replace(fieldName, @"\W", string.Empty);
			var parameterName = string.Format("@{0}", fieldName);

			var count = 1;
			while (_parameters.Any(p => p.ParameterName == parameterName)) { parameterName = string.Format("@{0}{1}", fieldName, ++count); }

			_parameters.Add(new SqlParameter(parameterName, value));

			return parameterName;
		}
	}
}
