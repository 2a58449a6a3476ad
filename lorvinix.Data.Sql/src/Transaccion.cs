using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;


namespace lorvinix.Data.Sql
{
    /// <summary>
    /// Consulta y transacciones en SQL Server 
    /// </summary>        
    public class Transaccion : IDisposable
    {
        #region Propiedades
        /// <summary>
        /// Holds the value given to the constructor until Begin runs, after which it holds the
        /// resolved connection string, not the "name=" form.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }

        /// <summary>
        /// Seconds, copied onto the command by every Set* call, so a change applies to the next
        /// command executed.
        /// </summary>
        public int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }

        public IsolationLevel IsolationLevel
        {
            get
            {
                // Before Begin, and after Commit or RollBack, there is no transaction to ask, so
                // Unspecified is reported.
                if (!_isConnectionOpen)
                {
                    return IsolationLevel.Unspecified;
                }
                return objCommand.Transaction.IsolationLevel;
            }
        }
        #endregion

        #region Variables
        private string _connectionString;
        /// <summary>
        /// Set by Begin and cleared by Dispose (which Commit and RollBack call), so the next
        /// call begins anew.
        /// </summary>
        private bool _isConnectionOpen;
        private int _commandTimeout;
        #endregion

        #region Atributos

        private SqlConnection objConection;
        private SqlTransaction objTransaccion;
        private SqlCommand objCommand;
        private SqlDataReader objDataReader;
        private SqlDataAdapter objDataAdapter;
        #endregion

        /// <summary>
        /// Passing null makes Begin fall back to the last connection string in the configuration
        /// file.
        /// </summary>
        public Transaccion()
            :this(null)
        {            
        }

        public Transaccion(string connectionString)
        {
            _connectionString = connectionString;
            _isConnectionOpen = false;
            _commandTimeout = 30;
        }

        #region Métodos
        public void Begin()
        {
            // ReadCommitted is the level used by every Execute method that opens the connection
            // implicitly.
            Begin(IsolationLevel.ReadCommitted);
        }

        public void Begin(IsolationLevel isolationLevel)
        {
            // An earlier Begin's connection is released first, which undoes its pending work.
            Dispose();
            /// Abre una conexión y un objeto transacción
            objConection = new SqlConnection();

            // With no explicit string, the last configured entry wins, which may be one inherited
            // from machine-level configuration rather than the application's own.
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                /// Si no es especifica una cadena de conexión, utilizar la última en el archivo de configuración.
                int c = ConfigurationManager.ConnectionStrings.Count;
                if (c == 0)
                    throw new Exception("No connection string configured.");
                // Debe existir al menos una entrada para que no sea null y cause error.
                var settings = ConfigurationManager.ConnectionStrings[c - 1];
                _connectionString = settings.ConnectionString;
            }
            else
            {
                // Every occurrence of "name=" is removed and the remainder is used as the
                // configuration key, so "name=Main" looks up "Main".
                if (_connectionString.StartsWith("name="))
                {
                    var connectionStringName = _connectionString.Replace("name=", "");
                    var settings = ConfigurationManager.ConnectionStrings[connectionStringName];
                    if (settings == null)
                        throw new Exception("The connection string '" + connectionStringName + "' is not configured.");
                    _connectionString = settings.ConnectionString;
                }
            }
            // The resolved string overwrites the stored one, so a second Begin skips the
            // configuration lookup.
            objConection.ConnectionString = _connectionString;
            objConection.Open();
            /// 
            /// Crear una transacción de SQL para la sesión actual
            /// 
            objTransaccion = objConection.BeginTransaction(isolationLevel);

            /// 
            /// Crear un objeto comando que utilice las transacciones SQL
            /// 
            objCommand = objConection.CreateCommand();
            // One command object is shared by all operations, so its parameters, text and type are
            // replaced on each call.
            objCommand.Transaction = objTransaccion; ;

            _isConnectionOpen = true;
        }

        public DataReader ExecuteStoredProcedure(string spName)
        {
            return ExecuteStoredProcedure(spName, null);
        }

        /// <summary>
        /// Procedimiento almacenado
        /// </summary>
        /// <param name="spName"></param>
        /// <param name="parameters"></param>
        /// <returns>Referencia a la fila actual en un objeto DataReader.Necesita llamarse a Next() para para seleccionar la fila actual.</returns>
        public DataReader ExecuteStoredProcedure(string spName, IEnumerable<SqlParameter> parameters)
        {
            // Any execute call lazily opens the connection and transaction; callers must still
            // Commit or RollBack to end it.
            if (!_isConnectionOpen)
            {
                Begin();
            }
            /// incluir parámetros
            SetParameters(parameters);
            /// 
            /// Crear un comando indicando que es un procedimiento almacendo.
            ///
            SetCommandStoredProcedure(spName);
            // The reader stays open on the shared connection; another command run before closing
            // it fails without multiple active result sets.
            objDataReader = objCommand.ExecuteReader();
            return new DataReader(objDataReader);
        }


        /// <summary>
        /// Ejecuta una instrucción SQL que no devuelve datos
        /// como INSERT, UPDATE, DELETE
        /// </summary>
        /// <param name="instruccionSQL"></param>
        /// <returns>El número de líneas afectadas</returns>
        public int ExecuteNonQuery(string instruccionSQL)
        {
            return ExecuteNonQuery(instruccionSQL, null);
        }

        /// <summary>
        /// Ejecuta una instrucción SQL que no devuelve datos
        /// como INSERT, UPDATE, DELETE
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameters"></param>
        /// <returns>El número de líneas afectadas</returns>
        public int ExecuteNonQuery(string cmd, IEnumerable<SqlParameter> parameters)
        {
            if (!_isConnectionOpen)
            {
                Begin();
            }
            /// incluir parámetros
            SetParameters(parameters);
            /// 
            /// Crear un comando basado en una instrucción SQL
            /// 
            SetCommandText(cmd);
            return objCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Ejecuta una instrucción SQL que devuelve datos SELECT
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>El primer registro de la tabla resultado del SELECT</returns>
        public DataReader ExecuteReader(string cmd)
        {
            return ExecuteReader(cmd, null);
        }

        /// <summary>
        /// Ejecuta una instrucción SQL que devuelve datos SELECT
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameters"></param>
        /// <returns>El primer registro de la tabla resultado del SELECT</returns>
        public DataReader ExecuteReader(string cmd, IEnumerable<SqlParameter> parameters)
        {
            if (!_isConnectionOpen)
            {
                Begin();
            }
            /// incluir parámetros
            SetParameters(parameters);
            /// 
            /// Crear un comando basado en una sentencia SQL            
            SetCommandText(cmd);
            /// 
            objDataReader = objCommand.ExecuteReader();
            return new DataReader(objDataReader);
        }

        /// <summary>
        /// Ejecuta una instrucción SQL que devuelve un valor escalar. Por ejemplo Max(id), count(*).
        /// </summary>
        /// <param name="cmd"></param>
        public object ExecuteScalar(string cmd)
        {
            return ExecuteScalar(cmd, null);
        }

        /// <summary>
        /// Ejecuta una instrucción SQL que devuelve un valor escalar. Por ejemplo Max(id), count(*).
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameters"></param>
        public object ExecuteScalar(string cmd, IEnumerable<SqlParameter> parameters)
        {
            if (!_isConnectionOpen)
            {
                Begin();
            }
            /// incluir parámetros
            SetParameters(parameters);
            /// 
            /// Crear un comando basado en una sentencia SQL
            /// 
            SetCommandText(cmd);
            return objCommand.ExecuteScalar();
        }

        public DataTable ReadTable(string cmd)
        {
            return ReadTable(cmd, null);
        }

        public DataTable ReadTable(string cmd, IEnumerable<SqlParameter> parameters)
        {
            if (!_isConnectionOpen)
            {
                Begin();
            }
            /// incluir parámetros
            SetParameters(parameters);
            /// 
            /// Crear un comando basado en texto
            /// 
            SetCommandText(cmd);
            DataTable table = new DataTable("data");
            // The adapter is built once per transaction around the shared command and reused,
            // relying on that command being reconfigured before each Fill.
            if (objDataAdapter == null)
                objDataAdapter = new SqlDataAdapter(objCommand);
            objDataAdapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Recupera el último ID (campo Identity) insertado en el commando o conexión actual
        /// </summary>
        public T GetGeneratedIdentity<T>() where T : struct
        {
            // @@IDENTITY covers any table in the session, including inserts made by triggers, not
            // only the caller's statement.
            return (T)Convert.ChangeType(ExecuteScalar("SELECT @@IDENTITY"), typeof(T));
        }

        /// <summary>
        /// Obtiene el timestamp (rowversion) para verificar cambios concurrentes
        /// </summary>
        public byte[] GetDbTimestamp()
        {
            // @@DBTS is the last rowversion used in the current database, returned as an 8-byte
            // array.
            return (byte[])ExecuteScalar("SELECT @@DBTS");
        }
        #endregion

        /// <summary>
        /// Asigna la instrucción SQL CommandText
        /// </summary>
        /// <param name="commandText">Instrucción SQL</param>
        private void SetCommandText(string commandText)
        {
            objCommand.CommandType = CommandType.Text;
            objCommand.CommandText = commandText;
            objCommand.CommandTimeout = CommandTimeout;
        }

        /// <summary>
        /// Asigna un procedimiento almacenado SQL CommandText
        /// </summary>
        /// <param name="storedProcedureName"></param>
        private void SetCommandStoredProcedure(string storedProcedureName)
        {
            objCommand.CommandType = CommandType.StoredProcedure;
            objCommand.CommandText = storedProcedureName;
            objCommand.CommandTimeout = CommandTimeout;
        }

        private void SetParameters(IEnumerable<SqlParameter> parameters)
        {
            // Parameters from the previous call are dropped first, since the command object is
            // shared.
            ClearParameters();
            if (parameters == null) return;
            foreach (var i in parameters)
            {
                // A null Value would make SqlClient omit the parameter, so it is sent as SQL NULL
                // instead; the caller's parameter object is modified.
                if (i.Value == null)
                    i.Value = DBNull.Value;
                // A SqlParameter can belong to only one collection, so the same instance cannot be
                // passed to another command while still attached here.
                objCommand.Parameters.Add(i);
            }

        }

        /// <summary>
        /// Métdo que limpia los parámetros del objeto command
        /// </summary>
        private void ClearParameters()
        {
            if (objCommand == null)
                return;
            objCommand.Parameters.Clear();
        }

        #region Métodos transacción

        /// <summary>
        /// Finaliza la transacción y cierra la conexión
        /// </summary>
        public void Commit()
        {
            if (!_isConnectionOpen)
            {
                return;
            }
            /// Cerrar el dr el cual no lo necesitamos
            CloseDataReader();
            objTransaccion.Commit();
            objConection.Close();
            // Dispose repeats the reader close and releases command, transaction and connection.
            Dispose();
        }

        /// <summary>
        /// Deshacer la transacción e termina la conexión
        /// </summary>
        public void RollBack()
        {
            /// En caso que no exista conexión abierta se termina el procedimiento
            if (!_isConnectionOpen)
            {
                return;
            }
            CloseDataReader();
            // Rolling back leaves the database unchanged for everything since Begin, including
            // implicit Begin from an execute call.
            objTransaccion.Rollback();
            objConection.Close();
            Dispose();
        }

        /// <summary>
        /// Liberar recursos utilizados por los objetos de datos
        /// </summary>
        public void Dispose()
        {
            // Dispose does nothing before Begin, so a using block around an unused instance is
            // harmless.
            if (!_isConnectionOpen)
            {
                return;
            }
            CloseDataReader();

            objCommand.Dispose();
            objTransaccion.Dispose();
            objConection.Dispose();
            objDataAdapter = null;
            _isConnectionOpen = false;
        }

        /// <summary>
        /// Cerrar el data reader activo al comando
        /// </summary>
        private void CloseDataReader()
        {
            if (!_isConnectionOpen) return;
            /// 
            /// Si existe un objeto dataReader abierto cerrarlo
            /// para cerrar la conexión en el comando
            ///
            if (objDataReader != null)
            {
                /// Al cancelar se evita recibir el error al cerrar el DataReader "Invalid attempt to call Read when reader is closed"
                objCommand.Cancel();
                objDataReader.Close();
            }
        }

        #endregion
    }
}
