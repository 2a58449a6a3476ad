/*
 * Names the three kinds of change made through a table context.
 */
namespace lorvinix.Data.Azure.Tables
{
    public enum GenericTableContextOperationName
    {
        Add,
        Update,
        Delete
    }
}
