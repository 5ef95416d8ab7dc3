namespace Intel.DAL.Services.Trace.ServiceConfiguration
{
    /// <summary>
    /// CONTINUOUS wraps with no byte limit, keeping the last bytes to decode after collection;
    /// FILL_EXIT stops at the collection limit.
    /// </summary>
    public enum ECircularBufferMode
    {
        CIRCULAR_BUFFER_MODE_CONTINUOUS,
        CIRCULAR_BUFFER_MODE_FILL_EXIT
    }
}
