namespace lorvinix.Data.Sql.Schema {

    /// <summary>
    /// Lista de restricciones de colecciones en SQL Server
    /// </summary>
    public interface ISqlSchemaRestrictions {
        /// <summary>
        /// Restriction values passed to schema queries, in the positional order SQL Server expects.
        /// </summary>
        string[] Value { get; }
    }

}
