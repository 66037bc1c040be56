namespace Fennotor.Timereg.Data.Imports
{
    /// <summary>
    /// Import status of Uni message rows from the service.Messages.Status column.
    /// </summary>
    public enum MessageRowStatus : short
    {
        /// <summary>
        /// None. No import.
        /// </summary>
        None = 0,

        /// <summary>
        /// Imported.
        /// </summary>
        Imported = 1,

        /// <summary>
        /// Failed when importing message.
        /// </summary>
        Failed = -1
    }
}
