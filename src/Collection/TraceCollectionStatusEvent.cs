using Intel.Composite.Interface;

namespace Intel.DAL.Services.Trace.Collection
{
    /// <summary>
    /// Published by the trace processors whenever a device's collection status changes.
    /// </summary>
    public class TraceCollectionStatusEvent : CompositeEvent<ITraceCollectionStatus>
    {
    }
}
