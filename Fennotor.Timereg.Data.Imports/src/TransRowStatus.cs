namespace Fennotor.Timereg.Data.Imports
{
    /// <summary>
    /// Import status of transactions from the service.Messages.TransRowStatus column.
    /// </summary>
    public enum TransRowStatus : short
    {
        /// <summary>
        /// None. No import,
        /// </summary>
        None = 0,

        /// <summary>
        /// Imported.
        /// </summary>
        Imported = 1,

        /// <summary>
        /// Failed when importing transactions.
        /// </summary>
        Failed = -1,

        /// <summary>
        /// Processing.
        /// </summary>
        Processing = -2,

        /// <summary>
        /// Wait until groups unlocked, before handling messages.
        /// </summary>
        GroupsLocked = -3
    }
}
