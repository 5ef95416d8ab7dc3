namespace Intel.DAL.Services.Trace.Collection
{
    /// <summary>
    /// Where trace comes from. DCI_IC and OBS_ACCUMULATED use the Obs link, IO_SPC the I2c link,
    /// TARGET_MEMORY and JTAG the Jtag link. The names are those of the factory table's source nodes.
    /// </summary>
    public enum ETraceSource
    {
        DCI_IC,
        OBS_ACCUMULATED,
        TARGET_MEMORY,
        IO_SPC,
        JTAG
    }
}
