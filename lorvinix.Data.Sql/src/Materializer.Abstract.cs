/*
 * Declares the hook each concrete materializer implements to build one object from the reader's
 * current row.
 */
namespace lorvinix.Data.Sql
{
    public abstract partial class Materializer<T>
    {
        protected abstract T OnInstantiateObject(DataReader reader);
    }
}
