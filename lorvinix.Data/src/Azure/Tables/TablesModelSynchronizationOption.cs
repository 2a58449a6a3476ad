/*
 * Chooses whether synchronization keeps or deletes Azure tables absent from the model.
 */
namespace lorvinix.Data.Azure.Tables
{
    public enum TablesModelSynchronizationOption
    {
        PreserveAzureTableIfNotInModel,
        DeleteAzureTableIfNotInModel
    }
}
