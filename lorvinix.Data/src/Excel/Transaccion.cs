using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Specialized;
using System.Data.OleDb;
using System.IO;
using System.Text;

namespace lorvinix.Data.Excel
{
    /// <summary>
    /// Transacción para el acceso a datos de un archivo de Excel.
    /// </summary>
    public class Transaccion : IDisposable
    {
        private bool blnEsExcel2007;
        // conexión ADO.Net
        private OleDbConnection objConexion;
        private OleDbCommand objComando;
        private OleDbDataReader objDataReader;
        private OleDbDataAdapter objDataAdapter;

        //Constructor
        /// <summary>
        /// Inicializa una nueva instancia de la clase lorvinix.Data.Excel.Transaccion
        /// </summary>
        /// <param name="nombreArchivo">Ruta a un archivo de Excel</param>
        public Transaccion(string nombreArchivo)
        {
            // extencion del archivo
            this.blnEsExcel2007 = string.Equals(Path.GetExtension(nombreArchivo), ".xlsx", StringComparison.OrdinalIgnoreCase);

            // rellenar cadena de conexion
            this.objConexion = new OleDbConnection();
            this.objConexion.ConnectionString = this.CrearConnectionString(nombreArchivo);

            // abrir conexion
            this.objConexion.Open();

            // crear objeto comando
            this.objComando = this.objConexion.CreateCommand();
            this.objComando.CommandType = CommandType.Text;

            // crear DataAdapter para cambiar el modelo de datos en ejecucion
            this.objDataAdapter = new OleDbDataAdapter(this.objComando);
        }

        //Metodos
        /// <summary>
        /// Obtiene los nombres de las tablas de la hoja.
        /// </summary>
        public List<string> ObtenerNombresDeTablas()
        {
            // obtener nombres de las tablas
            DataTable objTablaTmp = this.objConexion.GetSchema("Tables");
            List<string> objTablas = new List<string>();

            // rellenar la coleccion con el 'TABLE_NAME'
            string strNombreTabla;
            foreach (DataRow objRow in objTablaTmp.Rows)
            {
                strNombreTabla = Convert.ToString(objRow["TABLE_NAME"]).TrimEnd(new char[] { '$', '\'' }).TrimStart('\'');
                objTablas.Add(strNombreTabla);
            }
            return objTablas;
        }
        /// <summary>
        /// Crea una tabla en la hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla</param>
        /// <param name="campos">Coleccion que contiene los campos de la tabla que se desea crear, con el formato "nombreCampo - tipoCampo"</param>
        public void CrearTabla(string nombreTabla, NameValueCollection campos)
        {
            // validaciones
            this.ValidarNombreTabla(nombreTabla);
            this.ValidarDefinicionCampos(campos);

            // coger el primero
            StringBuilder objSQL = new StringBuilder();
            objSQL.Append(campos.Keys[0] + " " + campos[0]);

            // coger el resto
            int intTam = campos.Count;
            for (int i = 1; i < intTam; i++)
            {
                objSQL.Append(", " + campos.Keys[i] + " " + campos[i]);
            }
            this.ExecuteNonQuery("CREATE TABLE [" + nombreTabla + "](" + objSQL.ToString() + ")");
        }
        /// <summary>
        /// Obtiene un DataTable con todos los datos de la tabla de una hoja de Excel
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        public DataTable ObtenerDataTable(string nombreTabla)
        {
            return this.ObtenerDataTable(nombreTabla, string.Empty, string.Empty);
        } 
        /// <summary>
        /// Obtiene un DataTable con todos los datos de la tabla de una hoja de Excel
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="condiciones">Opcional. Parte Where de la sentencia Seleccionar. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        public DataTable ObtenerDataTable(string nombreTabla, string condiciones)
        {
            return this.ObtenerDataTable(nombreTabla, condiciones, string.Empty);
        }
        /// <summary>
        /// Obtiene un DataTable con todos los datos de la tabla de una hoja de Excel
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="condiciones">Opcional. Parte Where de la sentencia Seleccionar. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        /// <param name="orden">Opcional. Parte OrderBy de la sentencia Seleccionar. Especifique si desean ordenar los datos del DataTable obtenido.</param>
        public DataTable ObtenerDataTable(string nombreTabla, string condiciones, string orden)
        {
            StringBuilder objSQL = new StringBuilder();
            objSQL.Append("SELECT * FROM [" + nombreTabla + "$]");
            if (!string.IsNullOrEmpty(condiciones))
                objSQL.Append(" WHERE " + condiciones);
            if (!string.IsNullOrEmpty(orden))
                objSQL.Append(" ORDER BY " + orden);

            this.objComando.CommandText = objSQL.ToString();
            DataTable objDataTable = new DataTable();
            this.objDataAdapter.Fill(objDataTable);
            return objDataTable;
        }
        /// <summary>
        /// Inserta un registro en la tabla de la hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla</param>
        /// <param name="datos">Lista ordenada de datos a insertar en la tabla, con el formato "campo - valor"</param>
        public int Insert(string nombreTabla, SortedList<string, object> datos)
        {
            // validaciones
            this.ValidarNombreTabla(nombreTabla);
            this.ValidarDatos(datos);

            StringBuilder objCampos = new StringBuilder();
            StringBuilder objValores = new StringBuilder();

            // campos
            // coger el primero
            objCampos.Append(datos.Keys[0]);

            // coger el resto
            int intTam = datos.Count;
            for (int i = 1; i < intTam; i++)
            {
                objCampos.Append(", " + datos.Keys[i]);
            }

            // valores
            // coger el primero
            objValores.Append(Formato.Formatear(datos.Values[0]));

            // coger el resto
            for (int i = 1; i < intTam; i++)
            {
                objValores.Append(", " + Formato.Formatear(datos.Values[i]));
            }
            return this.ExecuteNonQuery("INSERT INTO [" + nombreTabla + "$] (" + objCampos.ToString() + ") VALUES (" + objValores.ToString() + ")");
        }
        /// <summary>
        /// Actualiza los datos que cumplen la condición especificada de la tabla proporcionada de la hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla</param>
        /// <param name="datos">Lista ordenada de datos a actualizar de la tabla, con el formato "campo - valor"</param>
        /// <param name="condiciones">Parte Where de la sentencia Update, que determina los registros a actualizar</param>
        public int Update(string nombreTabla, SortedList<string, object> datos, string condiciones)
        {
            // validaciones
            this.ValidarNombreTabla(nombreTabla);
            this.ValidarDatos(datos);

            StringBuilder objSQL = new StringBuilder();
            // coger el primero
            objSQL.Append(datos.Keys[0] + " = " + Formato.Formatear(datos.Values[0]));

            // coger el resto
            int intTam = datos.Count;
            for (int i = 1; i < intTam; i++)
            {
                objSQL.Append(", " + datos.Keys[i] + " = " + Formato.Formatear(datos.Values[i]));
            }
            return this.ExecuteNonQuery("UPDATE [" + nombreTabla + "$] SET " + objSQL.ToString() + " WHERE " + condiciones);
        }

        /// <summary>
        /// Obtiene un lector de datos para trabajar con los datos seleccionados de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="campos">Coleccion que contiene los campos a tratar en la operación</param>
        public Lector Select(string nombreTabla, List<string> campos)
        {
            return this.Select(nombreTabla, campos, string.Empty, string.Empty);
        }
        /// <summary>
        /// Obtiene un lector de datos para trabajar con los datos seleccionados de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="campos">Coleccion que contiene los campos a tratar en la operación</param>
        /// <param name="condiciones">Parte Where de la sentencia Select. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        public Lector Select(string nombreTabla, List<string> campos, string condiciones)
        {
            return this.Select(nombreTabla, campos, condiciones, string.Empty);
        }
        /// <summary>
        /// Obtiene un lector de datos para trabajar con los datos seleccionados de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="campos">Coleccion que contiene los campos a tratar en la operación</param>
        /// <param name="condiciones">Parte Where de la sentencia Select. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        /// <param name="orden">Parte OrderBy de la sentencia Select. Especifique si desean ordenar los datos del DataTable obtenido.</param>
        public Lector Select(string nombreTabla, List<string> campos, string condiciones, string orden)
        {
            this.ValidarCampos(campos);
            // formar la cadena de campos
            StringBuilder objSQL = new StringBuilder();
            // coger el primero
            objSQL.Append(campos[0]);

            // coger el resto
            int intTam = campos.Count;
            for (int i = 1; i < intTam; i++)
            {
                objSQL.Append(", " + campos[i]);
            }
            return this.Select(nombreTabla, objSQL.ToString(), condiciones, orden);
        }
        /// <summary>
        /// Obtiene un lector de datos para trabajar con todos los datos de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        public Lector SelectAsterisco(string nombreTabla)
        {
            return this.SelectAsterisco(nombreTabla, string.Empty, string.Empty);
        }
        /// <summary>
        /// Obtiene un lector de datos para trabajar con todos los datos de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="condiciones">Parte Where de la sentencia Select. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        public Lector SelectAsterisco(string nombreTabla, string condiciones)
        {
            return this.SelectAsterisco(nombreTabla, condiciones, string.Empty);
        }
        /// <summary>
        /// Obtiene un lector de datos para trabajar con todos los datos de una tabla de hoja de datos.
        /// </summary>
        /// <param name="nombreTabla">Nombre de la tabla a leer</param>
        /// <param name="condiciones">Parte Where de la sentencia Select. Especifique si se desean obtener solo los datos que cumplan cierta condición.</param>
        /// <param name="orden">Parte OrderBy de la sentencia Select. Especifique si desean ordenar los datos del DataTable obtenido.</param>
        public Lector SelectAsterisco(string nombreTabla, string condiciones, string orden)
        {
            return this.Select(nombreTabla, "*", condiciones, orden);
        }

        // metodos privados
        private int ExecuteNonQuery(string query)
        {
            objComando.CommandText = query;
            return objComando.ExecuteNonQuery();
        }
        private Lector Select(string nombreTabla, string campos, string condiciones, string orden)
        {
            // validar nombres de tabla y campo recibidos
            ValidarNombreTabla(nombreTabla);
            ValidarNombreCampos(campos);

            StringBuilder objSQL = new StringBuilder();
            objSQL.Append("SELECT " + campos + " FROM [" + nombreTabla + "$]");

            if (!string.IsNullOrEmpty(condiciones))
                objSQL.Append(" WHERE " + condiciones);

            if (!string.IsNullOrEmpty(orden))
                objSQL.Append(" ORDER BY " + orden);

            return this.ExecuteReader(objSQL.ToString());
        }
        private Lector ExecuteReader(string query)
        {
            objComando.CommandText = query;
            this.objDataReader = this.objComando.ExecuteReader();

            Lector objLector = new Lector(this.objDataReader);
            return objLector;
        }

        /// <summary>
        /// Cierra la conexión de este objeto.
        /// </summary>
        public void Close()
        {
            // cerrar el lector de datos si es necesario
            if (this.objDataReader != null)
            {
                this.objComando.Cancel();
                this.objDataReader.Close();
            }

            this.objConexion.Close();
        }
        /// <summary>
        /// Libera todos los recursos utilizados por este objeto.
        /// </summary>
        public void Dispose()
        {
            // cerrar conexión
            this.Close();

            // liberar recursos
            this.objComando.Dispose();
            this.objConexion.Dispose();
        }

        // metodos privados
        private string CrearConnectionString(string nombreArchivo)
        {
            string strProveedor, strPropiedadesCN;

            if (this.blnEsExcel2007)
            {
                strProveedor = "Microsoft.ACE.OLEDB.12.0";
                strPropiedadesCN = "Excel 12.0 Xml;HDR=YES";
            }
            else
            {
                strProveedor = "Microsoft.Jet.OLEDB.4.0";
                strPropiedadesCN = "Excel 8.0;HDR=Yes";
            }

            // configurar y crear la cadena de conexión
            return "Provider=" + strProveedor + ";Data Source=" + nombreArchivo + ";Extended Properties=\"" + strPropiedadesCN + "\"";
        }
        private void ValidarNombreTabla(string valor)
        {
            if (string.IsNullOrEmpty(valor))
                throw new Exception("Debe especificar el nombre de la tabla.");
        }
        private void ValidarDatos(SortedList<string, object> datos)
        {
            if (datos == null || datos.Count == 0)
                throw new Exception("Debe especificar los datos a insertar.");
        }
        private void ValidarDefinicionCampos(NameValueCollection campos)
        {
            if (campos == null || campos.Count == 0)
                throw new Exception("Debe especificar los campos de la tabla.");
        }
        private void ValidarCampos(List<string> campos)
        {
            if (campos == null || campos.Count == 0)
                throw new Exception("Debe especificar los campos a seleccionar.");
        }
        private void ValidarNombreCampos(string campos)
        {
            if (string.IsNullOrEmpty(campos))
                throw new Exception("Debe especificar los campos a seleccionar.");
        }
    }
}
