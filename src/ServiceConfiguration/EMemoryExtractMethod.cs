namespace Intel.DAL.Services.Trace.ServiceConfiguration
{
    /// <summary>
    /// How target memory is read; the value of TraceCollection_TargetMemory_Mode.
    /// </summary>
    public enum EMemoryExtractMethod
    {
        ITP = 0,
        CTP = 1
    }
}
