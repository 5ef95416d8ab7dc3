/*
 * Adds log4net's Trace level, which lies below Debug, to ILog; Trace passes this class as the
 * caller stack boundary, so location info points at the code that calls it.
 */
using log4net;
using log4net.Core;

namespace Intel.DAL.Services.Trace.Log
{
    /// <summary>The Trace level, below Debug, on log4net's ILog.</summary>
    public static class TraceLogExtensions
    {
        public static bool IsTraceEnabled(this ILog logger)
        {
            return logger.Logger.IsEnabledFor(Level.Trace);
        }

        public static void Trace(this ILog logger, string message)
        {
            logger.Logger.Log(typeof(TraceLogExtensions), Level.Trace, message, null);
        }
    }
}
