/*
 * Wraps a SqlDataReader so callers read rows by column name, get database nulls back as plain
 * null, and have the reader closed as soon as the rows run out.
 */
using System;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public class DataReader
    {
        private SqlDataReader _dataReader;

        internal DataReader(SqlDataReader dataReader)
        {
            _dataReader = dataReader;
        }

        public void Close()
        {
            _dataReader.Close();
        }

        /// <summary>
        /// Closes the underlying reader once the last row has been passed, so a loop that ends on
        /// false needs no separate Close.
        /// </summary>
        public bool Read()
        {
            if (_dataReader.Read())
            {
                return true;
            }
            else
            {
                _dataReader.Close();
                return false;
            }
        }

        public object this[string key]
        {
            get
            {
                // A DBNull.Value cell is returned as null, so callers never see DBNull.
                if (_dataReader[key] == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return _dataReader[key];
                }
            }
        }
    }
}
