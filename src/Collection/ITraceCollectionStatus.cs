using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Protocol;

namespace Intel.DAL.Services.Trace.Collection
{
    /// <summary>
    /// The collection status of a device, as published in TraceCollectionStatusEvent.
    /// </summary>
    public interface ITraceCollectionStatus
    {
        LNode Device { get; }
        ETraceProtocolType TraceProtocolType { get; }
        ETraceStatus CollectionStatus { get; }
        ETraceStatus ConsumptionStatus { get; }
        string ErrorInformation { get; }
        string Information { get; }
        long CollectedBytes { get; }
    }
}
