namespace GarleVik
{
    /// <summary>
    /// This enum defines the melletor client transfer flags
    /// </summary>
    public enum TransferState : int
    {
        /// <summary>
        /// Explicit values fix each state's integer; renumbering changes what casts produce.
        /// </summary>
        PENDING_STATE = 0,
        TRANSFERRING_STATE = 1,
        DONE_STATE = 2,
        ERROR_STATE = 3,
        ABORTED_STATE = 4
    }
}
