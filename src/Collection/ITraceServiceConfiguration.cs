using Intel.DAL.Services.Trace.ServiceConfiguration;

namespace Intel.DAL.Services.Trace.Collection
{
    /// <summary>
    /// The trace service settings for a device.
    /// </summary>
    public interface ITraceServiceConfiguration
    {
        /// <summary>The value of a setting as text, or null when the key is unknown.</summary>
        string GetServiceConfig(string key);
        bool ForceCollectionToStop { get; }
        bool LiveCollectionOnly { get; }
        /// <summary>In bytes.</summary>
        long LiveCollectionLimit { get; }
        EMemoryExtractMethod MemoryExtractionMethod { get; }
        TraceCollectionConfig TraceCollectionCfg { get; }
    }
}
