/*
 * Holds an operation's kind and its saved and total entity counts for save notifications.
 */
using System;

namespace lorvinix.Data.Azure.Tables
{
    public class GenericTableContextOperationEventArgs : EventArgs
    {
        public GenericTableContextOperationName OperationName { get; set; }
        public int EntitiesSaved { get; set; }
        public int TotalEntities { get; set; }
    }
}
