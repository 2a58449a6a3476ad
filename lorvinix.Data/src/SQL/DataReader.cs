/*
 * Wraps a SqlDataReader so callers move through rows forward only and read fields by name. Read
 * closes the underlying reader once no row remains, so a loop over Read releases it without a
 * separate Close. The indexer turns database nulls into C# null.
 */
using System.Data.SqlClient;

namespace lorvinix.Data.SQL
{
    /// <summary>
    /// Obtiene un lector de datos solo hacia delante, sólo lectura, para procesar los resultados de la BBDD.
    /// </summary>
    public class DataReader
    {
        private SqlDataReader _dataReader;

        internal DataReader(SqlDataReader dataReader)
        {
            _dataReader = dataReader;
        }

        /// <summary>
        /// Cierra el lector de datos.
        /// </summary>
        public void Close()
        {
            _dataReader.Close();
        }

        /// <summary>
        /// Hace avanzar al lector al siguiente elemento de la colección.
        /// </summary>
        public bool Read()
        {
            // Closing on the false result means any loop that runs to its end has already released
            // the reader before its caller calls Close.
            if (_dataReader.Read())
                return true;

            _dataReader.Close();
            return false;
        }

        /// <summary>
        /// Obtiene el valor actual del campo proporcionado.
        /// </summary>
        /// <param name="key">Nombre del campo del cual obtener el valor actual.</param>
        public object this[string key]
        {
            get
            {
                // The field is looked up twice, once to test for DBNull and once to return it.
                if (_dataReader[key] == System.DBNull.Value)
                    return null;

                return _dataReader[key];
            }
        }
    }
}
