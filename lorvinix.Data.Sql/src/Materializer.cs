/*
 * Runs a query through a Transaccion and turns its rows into T objects. ReadInstance keeps only
 * the first row, and ReadCollection keeps every row. Both pass each row through
 * MaterializeFromReader on to OnInstantiateObject. The reader is closed in a finally block, so it
 * is released even when building an object throws.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace lorvinix.Data.Sql
{
    public partial class Materializer<T>
    {
        protected Materializer() { }

        public T ReadInstance(string cmd, Transaccion tr)
        {
            return ReadInstance(cmd, null, tr);
        }

        public T ReadInstance(string cmd, IEnumerable<SqlParameter> parameters, Transaccion tr)
        {
            DataReader dataReader = tr.ExecuteReader(cmd, parameters);
            // With no rows the result stays default(T), for example null for a class; only the
            // first row is read and any later rows are ignored.
            T obj = default(T);

            try
            {
                if (dataReader.Read())
                {
                    obj = MaterializeFromReader(dataReader);
                }
            }
            finally
            {
                dataReader.Close();
            }
            return obj;
        }

        public List<T> ReadCollection(string cmd, Transaccion tr)
        {
            return ReadCollection(cmd, null, tr);
        }

        public List<T> ReadCollection(string cmd, IEnumerable<SqlParameter> parameters, Transaccion tr)
        {
            DataReader dataReader = tr.ExecuteReader(cmd, parameters);
            // An empty result set yields an empty list, not null.
            List<T> list = new List<T>();

            try
            {
                while (dataReader.Read())
                {
                    list.Add(MaterializeFromReader(dataReader));
                }
            }
            finally
            {
                dataReader.Close();
            }
            return list;
        }

        private T MaterializeFromReader(DataReader reader)
        {
            if (reader == null)
                return default(T);

            return OnInstantiateObject(reader);
        }
    }
}
