namespace lorvinix.Data.Azure.Queues
{
    /// <summary>
    /// Identifica la ubicación de un Mensaje en proceso de extracción.
    /// </summary>
    public struct DequeueReceipt
    {
        /// <summary>
        /// Identificador del Mensaje.
        /// </summary>
        public string MessageId;
        /// <summary>
        /// Identificador de la extracción del Mensaje.
        /// </summary>
        public string PopReceipt;
    }
}
