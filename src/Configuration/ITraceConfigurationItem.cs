namespace Intel.DAL.Services.Trace.Configuration
{
    /// <summary>One named configuration value of a node.</summary>
    public interface ITraceConfigurationItem
    {
        string Name { get; }
        string Value { get; }
        string ValueType { get; }
    }
}
