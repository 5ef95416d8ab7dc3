/*
 * Lists where collected trace data goes: a stream, a file, or both.
 */
namespace Intel.DAL.Services.Trace.Private.Collection
{
    public enum ECollectionMode : int
    {
        StreamOnly = 0,
        FileAndStream = 1,
        FileOnly = 2,
    }
}
