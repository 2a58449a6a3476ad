/*
 * Holds a table field name in two forms. The bare name feeds SqlCmd's parameter naming. The
 * bracketed form from ToString is written into SQL text, so names with spaces or reserved words
 * still parse as identifiers.
 */
namespace lorvinix.Data.SQL
{
    /// <summary>
    /// Gestiona los nombres de campos de tablas, para mostrarlos correctamente en las instrucciones SQL.
    /// </summary>
    public class SchemaFieldName
    {
        // ej: [nombre]
        private string _nombreFormateado; 
        // ej: nombre
        private string _nombre; 

        /// <summary>
        /// Inicializa una nueva instancia de la clase lorvinix.Data.SQL.SchemaFieldName
        /// </summary>
        public SchemaFieldName(string nombre)
        {
            // For example, "Fecha Alta" becomes "[Fecha Alta]". A null name yields "[]" because
            // string.Format writes null as empty.
            this._nombreFormateado = string.Format("[{0}]", nombre);
            this._nombre = nombre;
        } 

        /// <summary>
        /// Obtiene el nombre puro del campo.
        /// </summary>
        public string SinFormato 
        { 
            // propiedad de solo lectura
            get { return _nombre; } 
        } 
        
        /// <summary>
        /// Obtiene el nombre el campo de tabla del modo en que se puede indicar en instrucciones SQL.
        /// </summary>
        public override string ToString()
        {
            return _nombreFormateado;
        }
    }
}
