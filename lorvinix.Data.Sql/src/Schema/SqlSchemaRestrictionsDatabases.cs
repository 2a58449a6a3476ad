/*
 * Gives the Databases collection a one-entry restriction array holding the database name, or null
 * to match every database.
 */
namespace lorvinix.Data.Sql.Schema
{
    public class SqlSchemaRestrictionsDatabases : ISqlSchemaRestrictions
    {
        public string Name { get; set; }
        public string[] Value
        {
            get
            {
                return new[]
                {
                    Name,
                };
            }
        }
    }
}
