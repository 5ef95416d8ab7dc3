namespace Intel.DAL.Services.Trace.ServiceConfiguration
{
    /// <summary>
    /// The collection settings group of the service configuration.
    /// </summary>
    public class TraceCollectionConfig
    {
        public TraceCollectionConfig(ECircularBufferMode circularBufferMode)
        {
            CircularBufferMode = circularBufferMode;
        }

        public ECircularBufferMode CircularBufferMode { get; private set; }
    }
}
