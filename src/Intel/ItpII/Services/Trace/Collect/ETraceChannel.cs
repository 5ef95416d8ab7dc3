namespace Intel.ItpII.Services.Trace.Collect
{
    /// <summary>
    /// Specifies trace channels.
    /// </summary>
    public enum ETraceChannel
    {
        /// <summary>
        /// For Debug Port Generic (IEEE-1149.1/1149.7) channel.
        /// </summary>
        JTAG,

        /// <summary>
        /// For On-board Supervisor OBS channel.
        /// </summary>
        OBS,

        /// <summary>
        /// For Inter-integrated circuit (I2C) channel.
        /// </summary>
        I2C
    }
}
