/*
 * Picks the hook reader for a configuration hook mechanism. The name is lower-cased and matched
 * against three known values, and each match gives a reader built on the same service registry.
 */
using System;
using log4net;
using Intel.Composite.Interface;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    internal static class HookReaderFactory
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(HookReaderFactory));

        public static ITraceHookReader Create(string hookMechanism, IServiceRegistry serviceRegistry)
        {
            ITraceHookReader readerExtension;
            // Matching ignores case. A null hookMechanism throws here, and an unknown name throws
            // NotImplementedException, so the method never returns a null reader.
            switch (hookMechanism.ToLower())
            {
                case "dfxhooks":
                    {
                        readerExtension = new TraceDfxHookReader(serviceRegistry);
                        break;
                    }
                case "ijl":
                    {
                        readerExtension = new TraceIJLReader(serviceRegistry);
                        break;
                    }
                case "targethooks":
                    {
                        readerExtension = new TraceTargetHookReader(serviceRegistry);
                        break;
                    }
            

                default:
                    throw (new NotImplementedException(hookMechanism + " not yet supported"));
            }
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Created hook reader for Mechanism: " + hookMechanism);

            return readerExtension;
        }
    }
}
