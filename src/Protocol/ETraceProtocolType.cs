using System;

namespace Intel.DAL.Services.Trace.Protocol
{
    /// <summary>
    /// A trace protocol, or a set of them: every value but PROTOCOL_UNKNOWN is its own bit.
    /// </summary>
    [Flags]
    public enum ETraceProtocolType
    {
        PROTOCOL_UNKNOWN = 0,
        PROTOCOL_DCI = 1,
        PROTOCOL_CTP = 2,
        IOT = 4,
        MOTDATA = 8,
        PSMI = 16
    }
}
