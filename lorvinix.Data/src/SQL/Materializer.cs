/*
 * Base for turning query results into objects of type T. A subclass supplies OnInstantiateObject
 * to build one object from the current row. The base runs the command through
 * Transaccion.ExecuteReader, advances the reader, and closes it in a finally block, even if
 * building a row throws. ReadInstance builds only the first row and returns default(T) when the
 * query yields none. ReadCollection builds one object per row and returns an empty list when there
 * are no rows.
 */
using System.Collections.Generic;
using System.Data.SqlClient;


namespace lorvinix.Data.SQL
{
    public abstract class Materializer<T>
    {
        protected Materializer()
        {
        }

        public T ReadInstance(string cmd, Transaccion tr)
        {
            return ReadInstance(cmd, null, tr);
        }

        public T ReadInstance(string cmd, List<SqlParameter> parameters, Transaccion tr)
        {
            DataReader dr = tr.ExecuteReader(cmd, parameters);
            T instance = default(T);

            try
            {
                if (dr.Read())
                {
                    instance = MaterializeFromReader(dr);
                }
            }
            finally
            {
                dr.Close();
            }

            return instance;
        }

        public List<T> ReadCollection(string cmd, Transaccion tr)
        {
            return ReadCollection(cmd, null, tr);
        }

        public List<T> ReadCollection(string cmd, List<SqlParameter> parameters, Transaccion tr)
        {
            DataReader dr = tr.ExecuteReader(cmd, parameters);
            List<T> list = new List<T>();

            try
            {
                while (dr.Read())
                {
                    list.Add(MaterializeFromReader(dr));
                }
            }
            finally
            {
                dr.Close();
            }

            return list;
        }

        /// <summary>
        /// Called once per row with the reader already positioned on it. Calling Read inside would
        /// make ReadCollection skip rows.
        /// </summary>
        protected abstract T OnInstantiateObject(DataReader reader);

        private T MaterializeFromReader(DataReader reader)
        {
            if (reader == null)
                return default(T);

            return OnInstantiateObject(reader);
        }
    }
}
