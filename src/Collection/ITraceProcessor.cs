using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using System.Collections.Generic;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Handles the processing of live trace streams
    /// </summary>
    public interface ITraceProcessor
    {
        /// <summary>
        /// Initialize the state of the trace stream processor
        /// </summary>
        /// <param name="receipt">Job receipt on which the trace stream processor is registered</param>
        /// <param name="dataStream">Trace payload bits</param>
        /// <param name="saveCapturedData">Save captured trace or not</param>
        /// <param name="captureFileName">Filename to save captured data</param>
        void InitializeLiveTrace(IExecutionReceipt receipt, IDataStream dataStream, bool saveCapturedData, string captureFileName);

        /// <summary>
        /// Initialize the state of the trace stream processor
        /// </summary>
        /// <param name="fileReader">Handle to source trace file</param>
        /// <param name="saveCapturedData">Save captured trace or not</param>
        /// <param name="captureFileName">Filename to save captured data</param>
        void InitializeOfflineTrace(ITraceFileReader fileReader, bool saveCapturedData, string captureFileName);

        /// <summary>
        /// Process the live trace stream
        /// </summary>
        void ProcessLiveTrace();

        /// <summary>
        /// Parse and append trace stream data
        /// </summary>        
        void ProcessOfflineTrace();

        /// <summary>
        /// Attach client deined header validator
        /// </summary>
        /// <param name="headerValidator">Validate headers for incoming stream</param>
        void AttachValidator(ITraceHeaderValidator headerValidator);

        /// <summary>
        /// Gets the underlying data stream that contains unparsed trace
        /// </summary>
        /// <returns></returns>
        IDataStream GetUnderlyingStream();

        /// <summary>
        /// Gets the Trace collection status for this processor
        /// </summary>
        /// <returns>Trace collection status</returns>        
        ITraceCollectionStatus GetProcessorStatus();

        /// <summary>
        /// Stops the execution of the processor
        /// </summary>
        void StopProcessing();
    }

    /// <summary>
    /// Groups what one OBS bucketizing pass needs so it can travel as a single value. Being a
    /// struct, it is copied on assignment: the stream, dictionary, session and manager fields still
    /// point at the same objects, but a change to the flag or offsets in one copy does not show in
    /// another.
    /// </summary>
    struct TraceObsBuketizerPayload
    {
        public IDataStream InputObsStream;
        /// <summary>
        /// The shared dictionary from device node to its own data stream; entries added through any
        /// copy are visible to all copies.
        /// </summary>
        public Dictionary<LNode, IDataStream> DictLNodeDataStream;
        public TraceObsBucketizerSession ObsSession;
        /// <summary>
        /// Defaults to false when the struct is created without setting it.
        /// </summary>
        public bool CollectionLimitCheck;
        public TraceSessionManager sessionManagerHandler;
        /// <summary>
        /// Both integer fields default to zero unless set.
        /// </summary>
        public int i4ObsHeaderOffset;
        /// <summary>
        /// Kept separate from the header offset so each can be set on its own.
        /// </summary>
        public int i4ObsPayloadSizeDelta;
        
    }

}
