namespace Intel.DAL.Services.Trace.Collection
{
    /// <summary>
    /// Keeps one client's status events apart from those of other clients.
    /// </summary>
    public class TraceDiscriminator
    {
        public TraceDiscriminator(string uniqueId)
        {
            UniqueID = uniqueId;
        }

        public string UniqueID { get; private set; }
    }
}
