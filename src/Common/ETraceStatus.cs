namespace Intel.DAL.Services.Trace.Common
{
    /// <summary>
    /// The state of a collection, of a processor, or of the consumption of a stream.
    /// </summary>
    public enum ETraceStatus
    {
        NOT_STARTED = 0,
        NO_COLLECTION_STARTED,
        INPROGRESS,
        COMPLETED,
        STOPPED,
        ERROR
    }
}
