/*
 * Holds the state of one live OBS bucketizing run: its worker thread, its TraceBucketizer, a stop
 * flag, a status, an execution receipt, the sibling node list and a bool array named
 * SiblingNodeStatus. It has no logic, and all fields are public and set by callers.
 */
using System.Threading;

using Ionic.Zlib;
using Ionic.Zip;
using Intel.DAL.Services.Job;
using System.Collections.Generic;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Builders.DfxHooks;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.Collection;


namespace Intel.DAL.Services.Trace.Private.Collection
{
    public class TraceObsBucketizerSession
    {
        public List<LNode> SiblingNodes;
        public bool StopProcessingFlag;
        public Thread LiveObsBuketizingThread;
        public TraceBucketizer TraceBucketizer;
        public ETraceStatus Status;
        public bool[] SiblingNodeStatus;
        public IExecutionReceipt executionReceipt;

        public TraceObsBucketizerSession(){ }

    }

    
}
