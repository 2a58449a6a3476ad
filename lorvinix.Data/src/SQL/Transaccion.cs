using System.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace lorvinix.Data.SQL
{
    /// <summary>
    /// Transacción para el acceso a datos de una BBDD SQL Server.
    /// </summary>
    public class Transaccion : IDisposable
    {
        #region Constructor
        /// <summary>
        /// Inicializa una nueva instancia de la clase lorvinix.Data.SQL.Transaccion
        /// </summary>
        public Transaccion() : this(null) 
        {
        }

        /// <summary>
        /// Inicializa una nueva instancia de la clase lorvinix.Data.SQL.Transaccion
        /// </summary>
        /// <param name="connectionString">La cadena de conexión para la BBDD Sql Server, también puede ser el nombre de la cadena de conexión declarado en el archivo de configuración
        /// Si CadenaConexión tiene el formato de name=nombreCadenaConexion, entonces recuperará los datos de nombreCadenaConexion de la sección connectionStrings del archivo .config</param>
        public Transaccion(string connectionString) 
        {
            _connectionString = connectionString;
            _isConnectionOpen = false;
            _commandTimeout = 30;
        }
        
        #endregion

        #region Propiedades
        /// <summary>
        /// Obtiene la cadena de conexión para la BBDD Sql Server utilizada por este objeto.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
        }

        /// <summary>
        /// Obtiene o establece el tiempo máximo en segundos que tiene cada comando para ejecutarse antes de que se produzca un error.
        /// Este valor se inicializa en 30.
        /// </summary>
        /// <value>
        /// Tiempo en segundos. Este valor debe ser superior o igual que cero.
        /// </value>
        public int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }

        /// <summary>
        /// Obtiene el nivel de aislamiento de la transacción actual.
        /// </summary>
        public IsolationLevel IsolationLevel
        {
            get {
                if (!_isConnectionOpen)
                    return IsolationLevel.Unspecified;

                return objCommand.Transaction.IsolationLevel;
            }
        }
        #endregion
        
        #region Miembros privados
        private string _connectionString;
        private bool _isConnectionOpen;
        private int _commandTimeout;

        // conexión ADO.Net
        private SqlConnection objConexion;
        private SqlTransaction objTransaccion;
        private SqlCommand objCommand;
        private SqlDataReader objDataReader;
        private SqlDataAdapter objDataAdapter;
        #endregion
        
        #region Métodos public
        /// <summary>
        /// Inicia una transacción.
        /// El nivel de aislamiento es IsolationLevel.ReadCommitted (leer datos confirmados).
        /// </summary>
        public void Begin()
        {
            this.Begin(IsolationLevel.ReadCommitted);
        }
        
        /// <summary>
        /// Inicia una transacción.
        /// </summary>
        public void Begin(IsolationLevel isolationLevel)
        {
            // liberar la conexión de un Begin anterior, deshaciendo lo pendiente
            this.Dispose();

            this.objConexion = new SqlConnection();
            
            // establecer cadena de conexión (forma: name=NombreCadena)
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                int intTam = ConfigurationManager.ConnectionStrings.Count;
                if(intTam == 0) throw new Exception("No existe ninguna cadena de conexión a la BD.");
                
                // conexión de la base de datos utilizada
                ConnectionStringSettings objConexionBD = ConfigurationManager.ConnectionStrings[(intTam - 1)];
                _connectionString = objConexionBD.ConnectionString;
            }
            else
            {
                string strCadena = "name=";
                if (_connectionString.StartsWith(strCadena))
                {
                    string strNombreConexion = _connectionString.Replace(strCadena, "");

                    // conexión de la base de datos utilizada
                    ConnectionStringSettings objConexionBD =  ConfigurationManager.ConnectionStrings[strNombreConexion];
                    if (objConexionBD == null)
                        throw new Exception("La cadena de conexión a la BD '" + strNombreConexion + "' no existe en el archivo de configuración.");
                    _connectionString = objConexionBD.ConnectionString;
                }
            }
                      
            // configurar la conexion
            this.objConexion.ConnectionString = _connectionString;
            // establecer la conexión en modo manual (externa)
            this.objConexion.Open();

            // abrir la transacción
            this.objTransaccion = this.objConexion.BeginTransaction(isolationLevel);

            // crear el comando según transacción
            this.objCommand = this.objConexion.CreateCommand();
            this.objCommand.Transaction = this.objTransaccion;

            _isConnectionOpen = true;
        }
        
        /// <summary>
        /// Ejecuta un procedimiento almacenado de BBDD y devuelve un DataReader para leer los registros aportados por el SP.
        /// </summary>
        public DataReader ExecuteStoredProcedure(string nombreSP)
        {
            return this.ExecuteStoredProcedure(nombreSP,null);
        }

        /// <summary>
        /// Ejecuta un procedimiento almacenado de BBDD y devuelve un DataReader para leer los registros aportados por el SP.
        /// </summary>
        /// <param name="nombreSP">Nombre del procedimiento almacenado a ejecutar</param>
        /// <param name="parametros">Colección de parámetros utilizados por el procedimiento almacenado</param>
        public DataReader ExecuteStoredProcedure(string nombreSP, List<SqlParameter> parametros)
        {
            // comprobar
            if (!_isConnectionOpen)
                this.Begin();
            
            // establecer los parametros
            SetParameters(parametros);

            // configurar el comando a SP
            this.SetCommandStoredProcedure(nombreSP);

            // obtener el lector de datos
            this.objDataReader = this.objCommand.ExecuteReader();

            return new DataReader(this.objDataReader);
        }

        /// <summary>
        /// Ejecuta una sentencia Sql (Insert, Update, Delete) y devuelve el número de filas afectadas.
        /// </summary>
        public int ExecuteNonQuery(string instruccionSQL)
        {
            return this.ExecuteNonQuery(instruccionSQL, null);
        }
        
        /// <summary>
        /// Ejecuta una sentencia Sql (Insert, Update, Delete) y devuelve el número de filas afectadas.
        /// </summary>
        /// <param name="instruccionSQL">Instrucción Sql</param>
        /// <param name="parametros">Colección de parámetros utilizados por la instrucción Sql</param>
        public int ExecuteNonQuery(string instruccionSQL, List<SqlParameter> parametros)
        {
            // comprobar
            if (!this._isConnectionOpen)
                this.Begin();

            // establecer los parametros
            this.SetParameters(parametros);

            // asignar instrucción sql
            this.SetCommandText(instruccionSQL);

            int intFilasAfectadas = this.objCommand.ExecuteNonQuery();
            
            return intFilasAfectadas;
        }

        /// <summary>
        /// Ejecuta una sentencia Sql y devuelve un DataReader para leer los registros aportados por ésta.
        /// </summary>
        /// <param name="instruccionSQL">Sentencia Sql que devuelve filas</param>
        public DataReader ExecuteReader(string instruccionSQL)
        {
            return this.ExecuteReader(instruccionSQL, null);
        }
        
        /// <summary>
        /// Ejecuta una sentencia Sql y devuelve un DataReader para leer los registros aportados por ésta.
        /// </summary>
        /// <param name="instruccionSQL">Sentencia Sql que devuelve filas</param>
        /// <param name="parametros">Colección de parámetros utilizados por la instrucción Sql</param>
        public DataReader ExecuteReader(string instruccionSQL, List<SqlParameter> parametros)
        {
            // comprobar
            if (!_isConnectionOpen)
                this.Begin();
            
            // establecer los parametros
            SetParameters(parametros);

            // asignar la instrucción sql
            this.SetCommandText(instruccionSQL);

            // obtener el lector de datos
            this.objDataReader = this.objCommand.ExecuteReader();
            
            return new DataReader(this.objDataReader);
        }

        /// <summary>
        /// Ejecuta una sentencia Sql y devuelve la primera columna de la primera fila devuelta por la sentencia Sql.
        /// </summary>
        public object ExecuteScalar(string instruccionSQL)
        {
            return this.ExecuteScalar(instruccionSQL, null);
        }
        
        /// <summary>
        /// Ejecuta una sentencia Sql y devuelve la primera columna de la primera fila devuelta por la sentencia Sql.
        /// </summary>
        /// <param name="instruccionSQL">Sentencia Sql que devuelve filas</param>
        /// <param name="parametros">Colección de parámetros utilizados por la instrucción Sql</param>
        public object ExecuteScalar(string instruccionSQL, List<SqlParameter> parametros)
        {
            // comprobar
            if (!this._isConnectionOpen)
                this.Begin();
            
            // establecer los parametros
            this.SetParameters(parametros);

            // asignar la instrucción sql
            this.SetCommandText(instruccionSQL);

            return this.objCommand.ExecuteScalar();
        }

        /// <summary>
        /// Realiza una consulta (petición Select) proporcionada en la BBDD actual, y devuelve un DataTable con los datos obtenidos del SELECT.
        /// </summary>
        /// <param name="instruccionSelect">Instrucción Sql (petición Select, no SP).</param>
        public DataTable LeerTabla(string instruccionSelect)
        {
            return LeerTabla(instruccionSelect, null);
        }

        /// <summary>
        /// Realiza una consulta (petición Select) proporcionada en la BBDD actual, y devuelve un DataTable con los datos obtenidos del SELECT.
        /// </summary>
        /// <param name="instruccionSelect">Instrucción Sql (petición Select, no SP).</param>
        /// <param name="parametros">Colección de parámetros utilizados por la consulta (debe incluirse en la Where dentro de la Sql)</param>
        public DataTable LeerTabla(string instruccionSelect, List<SqlParameter> parametros)
        {
            // comprobar
            if (!this._isConnectionOpen) 
                this.Begin();

            // establecer los parametros
            this.SetParameters(parametros);

            // asignar la instrucción sql
            this.SetCommandText(instruccionSelect);

            DataTable objDataTable = new DataTable("Datos");

            // comprobar
            if(this.objDataAdapter == null)
                this.objDataAdapter = new SqlDataAdapter(this.objCommand);
            
            // rellenar el DataTable
            this.objDataAdapter.Fill(objDataTable);

            return objDataTable;
        }


        // configurar el comando 

        private void SetCommandText(string commandText)
        {
            objCommand.CommandType = CommandType.Text;
            objCommand.CommandText = commandText;
            objCommand.CommandTimeout = CommandTimeout;
        }

        private void SetCommandStoredProcedure(string storedProcedureName)
        {
            objCommand.CommandType = CommandType.StoredProcedure;
            objCommand.CommandText = storedProcedureName;
            objCommand.CommandTimeout = CommandTimeout;
        }
        
        private void SetParameters(List<SqlParameter> parametros)
        {
            // limpiar los parametros
            this.ClearParameters();

            // buscar los parametros del comando en el array y almacenar sus valores
            if (parametros == null) return;

            foreach(SqlParameter objParam in parametros)
            {
                if (objParam.Value == null) // Si el parámetro es nulo hay que establecerlo a DBNull
                    objParam.Value = DBNull.Value;
                
                objCommand.Parameters.Add(objParam);
            }
        }

        private void ClearParameters()
        {
            // comprobar
            if (this.objCommand == null) return;

            // borrar todos los parámetros del comando
            this.objCommand.Parameters.Clear();
        }

        /// <summary>
        /// Aplica los cambios realizados durante la transacción en la BBDD actual.
        /// </summary>
        public void Commit()
        {
            // comprobar
            if (!_isConnectionOpen) return;

            CloseDataReader();
            
            // confirmar la transacción
            this.objTransaccion.Commit();

            // cerrar la conexion
            this.objConexion.Close();
            
            // limpiar recursos
            this.Dispose();
        }

        /// <summary>
        /// Revierte una transacción pendiente en la BBDD actual.
        /// </summary>
        public void RollBack()
        {
            // comprobar
            if (!_isConnectionOpen) return;

            CloseDataReader();

            // deshacer la transacción
            this.objTransaccion.Rollback();

            // cerrar la conexion
            this.objConexion.Close();
            
            // limpiar recursos
            this.Dispose();
        }
        
        /// <summary>
        /// Libera todos los recursos utilizados por la Transacción.
        /// </summary>
        public void Dispose()
        {
            // Es esta el objeto conexión es imprescindible llamar a Dispose
            // Nosotros cuando hacemos Commit y RollBack llamamos también a Dispose   
            if (!_isConnectionOpen) return;

            CloseDataReader();

            this.objCommand.Dispose();
            this.objTransaccion.Dispose();
            this.objConexion.Dispose();
            this.objDataAdapter = null;
            _isConnectionOpen = false;
        }
        #endregion

        #region Métodos de ayuda privados

        private void CloseDataReader()
        {
            // comprobar
            if (!_isConnectionOpen) return;

            // cerrar el lector de datos si es necesario
            if (this.objDataReader != null)
            {
                this.objCommand.Cancel();
                this.objDataReader.Close();
            }
        }

        #endregion
    }
}
