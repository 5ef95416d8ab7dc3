/*
 * Names two ways to end collection: a forced stop or a waited stop.
 */
namespace Intel.DAL.Services.Trace.Private.Collection
{
    public enum ECollectionStopMode : int
    {
        ForceStop = 0,
        WaitStop = 1,
    }
}
