/*
 * Abstract trace processor that adds nothing to GenericTraceProcessor beyond its two constructors,
 * so all collection behaviour comes from the base class or from a derived class.
 */
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.TargetTopology;
using Intel.Composite.Interface;
using Intel.DAL.Services.Trace.Utils;
using System.Diagnostics;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using log4net;
using Intel.DAL.Services.Trace.Exceptions;
using Ionic.Zip;
using Intel.DAL.Services.Trace;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    internal abstract class GenericCacheTraceProcessor : GenericTraceProcessor, ITraceProcessor
    {

        public GenericCacheTraceProcessor()
        {
        }

        /// <summary>
        /// Forwards the device node, session manager and logger unchanged to the base constructor
        /// and sets no state of its own.
        /// </summary>
        public GenericCacheTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager, ILog logger)
            : base(deviceNode, sessionManager, logger)
        {

        }
    }
}
