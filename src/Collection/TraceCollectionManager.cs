/*
 * Runs trace collection sessions and keeps one TraceSessionManager per protocol in a dictionary,
 * which is also the lock object for most public entry points. A live start validates the request,
 * reads the target configuration and runs pre-configuration procedures. It then either starts an
 * OBS job, or replays a trace file on a stub thread, and a background thread splits that stream
 * into per-package streams; otherwise it hands the port to a TraceBucketizer. A trace processor
 * per sibling node then consumes each package stream. Offline starts and OpenTraceFile give file
 * readers to processors instead. Status events clear per-package flags and cancel the port's OBS
 * job once no package is still active, while Stop, Save, ClearAll and Dispose act on the sessions
 * in the dictionary.
 */
using Ionic.Zip;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.Configuration;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Services.Trace.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LNode = Intel.DAL.Services.TargetTopology.LNode;
using ETraceFilePartType = Intel.DAL.Services.Trace.Utils.TraceTdfFileHandler.ETraceFilePartType;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Class for Collection
    /// In case of live trace collection this class will give access to the incoming data for a particular device.A tool can then consume
    /// this data directly.In case of offline trace collection the collected data of a device can be read using this class.GetCollectionStatus  
    /// will give access to the collection status for a device and thus when all data in the pipeline is flushed then the collection is complete 
    /// and the stop method maybe invoked.In the absence of a stop subsequent updates to the collection status will not update.
    /// </summary>
    public class TraceCollectionManager : MarshalByRefObject, ITraceCollectionManager, IDisposable
    {
        #region Private_Data_Members

        /// <summary>
        /// Diagnostic log for this class. Messages meant for the person running the collection go
        /// to _userlogger instead, often alongside a more detailed entry here.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(TraceCollectionManager));
        /// <summary>
        /// Named logger "TraceUser" in the "Trace" repository. The start and open methods set the
        /// log4net global property Trace_User_Mode before writing to it, to "Live", the offline
        /// file path or the opened file name.
        /// </summary>
        private readonly ILog _userlogger = LogManager.GetLogger("TraceUser", "Trace");

        /// <summary>
        /// Sizes the per-package stream table in the OBS bucketizer thread. A package ID read from
        /// a header, which can be 0 to 255, that is 16 or higher finds no slot, so its payload is
        /// skipped.
        /// </summary>
        private const uint MAX_PACKAGES = 16;
        /// <summary>
        /// Set by _Dispose and reset to false by both Start methods. A manager that starts a new
        /// collection after Dispose therefore cleans up again on the next Dispose.
        /// </summary>
        private bool _disposed;
        private IServiceRegistry _serviceRegistry;
        /// <summary>
        /// Table name looked up in the target definitions. It picks which enabled uncore below a
        /// package supplies the procedures and the Obs, I2c and Jtag key nodes.
        /// </summary>
        private const string PROCESSER_FACTORY = "traceprocessorfactory";
        /// <summary>
        /// Passed to every session this manager creates, and used by _Initialize to pick the status
        /// event instance.
        /// </summary>
        private TraceDiscriminator _discriminatorTrace;
        /// <summary>
        /// One session per protocol. It is created in _Initialize, before any public method can
        /// run, and is only ever cleared, never replaced, so every lock on it guards the same
        /// object.
        /// </summary>
        private Dictionary<ETraceProtocolType, TraceSessionManager> _dictProtocolAsKey;
        private IServiceTargetDefinitions _tdefs;
        /// <summary>
        /// Job name of the OBS streaming job built in _StartOBSTrace.
        /// </summary>
        const string START_TRACE = "StartTrace";
        const string STOP_TRACE = "StopTrace";
        /// <summary>
        /// Fetched and subscribed in _Initialize. Its handler clears package flags and cancels OBS
        /// jobs for the sessions held here.
        /// </summary>
        protected TraceCollectionStatusEvent _collectionStatusEvent;
        /// <summary>
        /// _liveTargetStubThread, _liveTargetStubDataStream and _liveTargetStubFilename are shared
        /// between StartLiveTraceCollection and the replay thread _liveTargetStub. The filename and
        /// the stream are set before the thread is started, and the thread reads both.
        /// </summary>
        private Thread _liveTargetStubThread;
        private IDataStream _liveTargetStubDataStream;
        private string _liveTargetStubFilename;

        /// <summary>
        /// Creates the trace processor for each node. It is also asked to validate the protocol and
        /// source before any session is created or changed.
        /// </summary>
        private TraceProcessorFactory _traceProcessorFactory;
        #endregion

        #region Constructors_And_Destructors
        /// <summary>
        /// Constructor of TraceCollectionManager class
        /// </summary>
        public TraceCollectionManager(IServiceRegistry serviceRegistry, TraceDiscriminator discriminatorTrace)
        {
            // The registry is stored before _Initialize, which pulls the event broker from it. The
            // session dictionary must exist before the subscription can deliver events.
            _serviceRegistry = serviceRegistry;
            this._discriminatorTrace = discriminatorTrace;
            _Initialize();
            _traceProcessorFactory = new TraceProcessorFactory();
            if (_serviceRegistry == null)
            {
                throw new TraceException("Cannot get Target Definitions service.Service registry was null");
            }
            // Target definitions are needed by _GetDescendentUncore to find the uncore that
            // carries the processor-factory table.
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
            TraceConfigurationTemplate.Initialize(serviceRegistry);
        }

        /// <summary>
        /// Finalizer path: _Dispose(false) skips session cleanup. It only logs and marks the
        /// instance disposed, and does not touch other managed objects.
        /// </summary>
        ~TraceCollectionManager()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("TraceCollectionManager.Finalize() called");
            _Dispose(false);
        }
        #endregion

        #region Private_Methods

        private void _Initialize()
        {
            _dictProtocolAsKey = new Dictionary<ETraceProtocolType, TraceSessionManager>();
            IEventBroker eventBroker = _serviceRegistry.GetService<IEventBroker>();

            // With a discriminator, the status event is fetched for that discriminator instance,
            // so the subscription is tied to it. Without one, the broker's general
            // TraceCollectionStatusEvent is used.
            if (_discriminatorTrace != null)
            {
                _collectionStatusEvent = eventBroker.GetEventByDiscriminatorInstance<TraceCollectionStatusEvent, TraceDiscriminator>(_discriminatorTrace);
            }
            else
            {
                _collectionStatusEvent = eventBroker.GetEvent<TraceCollectionStatusEvent>();
            }
            // Every status event published on that event reaches _TraceCollectionEventHandler for
            // the life of this object, including events for protocols that have no session here;
            // the handler ignores those.
            _collectionStatusEvent.Subscribe(_TraceCollectionEventHandler);
        }

        //This function generates the name of DataStreams used in TraceProcessor
        private string _GetUniqueStreamName(LNode deviceNode, ETraceProtocolType protocolType, ETraceSource channel)
        {
            // Builds the stream name that _StartOBSTrace opens on the job and that the caller
            // later fetches from the receipt, so both places must use this method. Example: device
            // type X with PROTOCOL_DCI and DCI_IC gives "X_PROTOCOL_DCI_DCI_IC". Two devices of
            // the same type with the same protocol and source get the same name.
            return deviceNode.DeviceType + "_" + protocolType + "_" + channel;
        }

        /// <summary>
        /// Returns the node whose Obs, I2c or Jtag children and global procedures stand for the
        /// device. For a package, this is the first enabled uncore descendant whose device type
        /// lists the traceprocessorfactory table. For any other node, or for a package without such
        /// an uncore, it is the device itself. Registration and lookup both go through this, so
        /// they must resolve the same way.
        /// </summary>
        private LNode _GetDescendentUncore(LNode device)
        {
            LNode dstLNode = device;
            if (device is LNodePkg)
            {
                foreach (LNode possiblePkgUncore in device.FindDescendants<LNodeUncore>(EEnabledType.Enabled))
                {
                    if (_tdefs.GetTableNames(possiblePkgUncore.DeviceType).Contains(PROCESSER_FACTORY))
                    {
                        dstLNode = possiblePkgUncore;
                        break;
                    }
                }
            }
            return dstLNode;
        }

        /// <summary>
        /// Runs for each collection status event. It finds the session of the event's protocol and
        /// the port session of the device's debug port; an event with no match for either is
        /// ignored. When a package reports COMPLETED, ERROR or STOPPED, its slot in
        /// SiblingNodeStatus is cleared. That also tells the bucketizer thread to stop routing data
        /// for that package ID. Other statuses and non-package devices leave the flags as they are
        /// but still run the job check.
        /// </summary>
        protected void _TraceCollectionEventHandler(ITraceCollectionStatus collectionStatus)
        {
            // Port sessions are keyed by this debug-port ancestor of the device's Obs node
            // throughout this class.
            var debugPort = collectionStatus.Device.Obs.FindAncestor<PNodeDebugPort>();
            TraceObsBucketizerSession dbgPortSession;

            TraceSessionManager sessionManager = null;
            _logger.ErrorFormat("Got Event : status: {0} ; ErrorInfo: {1} ; Info: {2} ; bytes: {3} ; Pkg: {4}", collectionStatus.CollectionStatus, collectionStatus.ErrorInformation, collectionStatus.Information, collectionStatus.CollectedBytes, collectionStatus.Device.Name);
            if (_dictProtocolAsKey.TryGetValue(collectionStatus.TraceProtocolType, out sessionManager))
            {
                if (sessionManager.DictObsDebugPortSession.TryGetValue(debugPort, out dbgPortSession))
                {
                    var pkg = collectionStatus.Device as LNodePkg;
                    if ((collectionStatus.CollectionStatus == ETraceStatus.COMPLETED) || (collectionStatus.CollectionStatus == ETraceStatus.ERROR) || (collectionStatus.CollectionStatus == ETraceStatus.STOPPED))
                    {
                        if (pkg != null)
                        {
                            // Guards the index, so a package ID beyond the status array is skipped
                            // and does not throw inside the event callback.
                            if (dbgPortSession.SiblingNodeStatus.Length > pkg.PackageId)
                            {
                                {
                                    if (dbgPortSession.SiblingNodeStatus[pkg.PackageId])
                                    {
                                        dbgPortSession.SiblingNodeStatus[pkg.PackageId] = false;
                                    }
                                }
                            }
                        }

                    }
                    // Runs only when the port has a session entry.
                    _CheckStatusAndCancelObsJob(collectionStatus.Device, dbgPortSession);
                }
            }
        }

        /// <summary>
        /// Cancels the port's OBS job only when every package sibling has its flag cleared;
        /// non-package siblings are not counted. Example: with packages 0 and 1 active, a COMPLETED
        /// for package 0 leaves flag 1 true, so nothing is cancelled. The later COMPLETED for
        /// package 1 leaves no true flag, and a RUNNING or QUEUED job is cancelled. A job that has
        /// already ended is left alone.
        /// </summary>
        private void _CheckStatusAndCancelObsJob(LNode device, TraceObsBucketizerSession debugPortSession)
        {

            bool lastSiblingNode = true;
            foreach (var siblingNode in debugPortSession.SiblingNodes)
            {
                var pkg = siblingNode as LNodePkg;
                if (pkg != null)
                {
                    if (debugPortSession.SiblingNodeStatus[pkg.PackageId])
                    {
                        lastSiblingNode = false;
                        break;
                    }
                }
            }

            if (lastSiblingNode)
            {
                if (debugPortSession.executionReceipt != null)
                {
                    if ((debugPortSession.executionReceipt.Status == EExecutionStatus.RUNNING) || (debugPortSession.executionReceipt.Status == EExecutionStatus.QUEUED))
                    {
                        debugPortSession.executionReceipt.CancelJob();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the target's pre- or post-collection procedure for a package; returns false only
        /// when the procedure exists but does not end COMPLETED within 5 seconds.
        /// </summary>
        private bool _LivePrePostConfiguration(bool bIsPreConfiguration, LNode pkgNode, ETraceProtocolType traceProtocol, ETraceSource traceSource, EMemoryExtractMethod traceExtractionMethod)
        {
            // retVal starts as true, so a target without the procedure counts as success. Only a
            // procedure that exists and fails changes the result.
            bool retVal = true;
            bool prepostProceduresPresent = false;
            IJobService jobManager = _serviceRegistry.GetService<IJobService>();
            IJob job = null;
            string sProcedureName = null;

            if (bIsPreConfiguration)
            {
                sProcedureName = "TRACE_COLLECTION_PRE_CONFIGURATION";
            }
            else
            {
                sProcedureName = "TRACE_COLLECTION_POST_CONFIGURATION";
            }

            // The job is created before it is known whether the procedure exists. When the lookup
            // fails, the job is simply not executed.
            job = jobManager.CreateJob(sProcedureName);

            // In case of OBS collection ensuring that the data is written in target memory then all 4 ports need to be programmed and hence we 
            //using the uncore node for getting the procedure.
            LNode uncoreNode = _GetDescendentUncore(pkgNode);

            try
            {
                // An exception from GetGlobalProcedure is the only sign that the procedure is
                // absent. It is logged as a warning, and the flag stays false.
                job.Main = jobManager.GetGlobalProcedure(uncoreNode, sProcedureName);
                prepostProceduresPresent = true;
            }
            catch (Exception ex)
            {
                _logger.WarnFormat("Collection Configuration Procedure not found {0} :{1} ", sProcedureName, ex);
            }
            if (prepostProceduresPresent)
            {
                // The procedure receives the three enum names as strings, in fixed order, for
                // example "PROTOCOL_DCI", "DCI_IC" and "CTP".
                object[] procedureArgs = new object[3] { traceProtocol.ToString(), traceSource.ToString(), traceExtractionMethod.ToString() };
                // Executed on the uncore node, not on the package itself, matching the node the
                // procedure was looked up on.
                IExecutionReceipt execOutput = job.Execute(uncoreNode, procedureArgs);
                // Failure is a timed-out wait or a status other than COMPLETED.
                if (execOutput.WaitCompletion(5000) == false || execOutput.Status != EExecutionStatus.COMPLETED)
                {
                    _logger.ErrorFormat("Unable to complete {0} Procedure with {1} and Exception {2}", sProcedureName,
                        execOutput.Status, execOutput.ExecutionException);
                    retVal = false;
                }
            }
            return retVal;
        }

        #endregion

        #region Public_Methods

        ///<summary>
        /// This function will provide the reference to an ITraceConfigurationManager interface. A client can then use this object to read or set
        /// the trace configuration for a given protocol type.
        ///</summary>
        public ITraceConfigurationManager GetConfigManager(ETraceProtocolType traceProtocol)
        {
            lock (_dictProtocolAsKey)
            {
                TraceSessionManager sessionManager;
                // Create the Trace Configuration Object.
                // NOTE: If the Session is Active, create a new ConfigManager for current session (To avoid per-session config)
                ITraceConfigurationManager tcMgr = null;
                // Only a session that is running or has finished hands back its own manager,
                // namely the one read from the target at start. With no session, a dry NOT_STARTED
                // session or a session without a manager, each call builds a new manager. Changes
                // made to that new manager are not stored in any session here.
                if (!_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager))
                {
                    tcMgr = new TraceConfigurationManager(_serviceRegistry, traceProtocol);
                }
                else if (sessionManager.SessionStatus == ETraceStatus.NOT_STARTED)
                {
                    tcMgr = new TraceConfigurationManager(_serviceRegistry, traceProtocol);
                }
                else if (sessionManager.ConfigurationManager != null)
                {
                    tcMgr = sessionManager.ConfigurationManager;
                }
                else
                {
                    tcMgr = new TraceConfigurationManager(_serviceRegistry, traceProtocol);
                }
                return tcMgr;
            }
        }


        ///<summary>
        ///This function is used to start a live trace collection.
        ///  
        /// </summary>
        /// <param name="deviceNodeList"> List of device on which the trace collection needs to be started.</param>
        /// <param name="traceProtocolType"> List of trace protocols that should be collected (DCI, OBS etc.).</param>
        /// <param name="traceFileName"> Optional trace file that is replayed as the live data source.</param>
        public void StartLiveTraceCollection(LNode[] deviceNodeList, ETraceProtocolType traceProtocol, ETraceSource traceSource, string traceFileName)
        {
            // useLiveTargetStub switches the data source from the target's OBS job to a replay of
            // traceFileName. liveCollectionLimit is a byte count taken from the service
            // configuration.
            bool useLiveTargetStub = false;
            long liveCollectionLimit = 0;
            // Set the user log to Target Access :-)
            GlobalContext.Properties["Trace_User_Mode"] = "Live";
            _userlogger.InfoFormat("Request for Live Trace Collection ");
            // The whole start runs under the session lock. Status queries, stops and other starts
            // wait until every device is set up or the start has thrown.
            lock (_dictProtocolAsKey)
            {
                // Validation and the in-progress check run before any session change. An
                // unsupported combination, or a collection still running for this protocol, throws
                // with the dictionary unchanged, and a finished earlier collection has its
                // processors stopped.
                _traceProcessorFactory.isProtocolAndSourceValid(deviceNodeList, traceProtocol, traceSource, _serviceRegistry);
                _ValidateInProgressCollection(traceProtocol);

                if (traceFileName != null)
                {
                    useLiveTargetStub = true;
                    _liveTargetStubFilename = traceFileName;
                }

                TraceSessionManager sessionManager = null;
                // An existing session for this protocol is reused after its earlier session files
                // are cleared; otherwise a new one is added. Both get this manager's
                // discriminator.
                if (!(_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager)))
                {
                    sessionManager = new TraceSessionManager();
                    _dictProtocolAsKey.Add(traceProtocol, sessionManager);
                    sessionManager.TraceDiscriminator = this._discriminatorTrace;
                }
                else
                {
                    sessionManager.ClearSessionFiles();
                    sessionManager.TraceDiscriminator = this._discriminatorTrace;
                }
                this._disposed = false;

                TraceConfigurationManager tcMgr = null;
                // Reading the target configuration is required for a live start. On failure the
                // session is removed and marked STOPPED, and a TraceException carrying only the
                // original message is thrown. The offline start logs the same failure and
                // continues.
                try
                {
                    tcMgr = new TraceConfigurationManager(_serviceRegistry, traceProtocol);
                    tcMgr.ReadConfigurationFromTarget(deviceNodeList, traceProtocol);
                    sessionManager.ConfigurationManager = tcMgr;
                }
                catch (Exception ex)
                {
                    _dictProtocolAsKey.Remove(traceProtocol);
                    sessionManager.SessionStatus = ETraceStatus.STOPPED;
                    if (_logger.IsDebugEnabled)
                        _logger.Debug("Encountered exception while trying to create ConfigManager for Live Session :" +
                                      ex.ToString());
                    if (tcMgr != null) tcMgr.Dispose();
                    throw new TraceException(ex.Message);
                }

                sessionManager.Initialize(_serviceRegistry, deviceNodeList, traceProtocol, traceSource, _discriminatorTrace, true, true);

                // Service settings come from the first device only and apply to every device in
                // the list.
                ITraceServiceConfiguration theTraceServiceConfiguration = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(deviceNodeList[0], _serviceRegistry);
                short onlyLiveCollection = Convert.ToInt16(theTraceServiceConfiguration.GetServiceConfig("LiveCollectionOnly"));
                // LiveCollectionLimit is in bytes. The bucketizer thread divides it by four and
                // compares the result with the number of payload words written.
                liveCollectionLimit = Convert.ToInt64(theTraceServiceConfiguration.GetServiceConfig("LiveCollectionLimit"));
                foreach (LNode deviceNode in deviceNodeList)
                {
                    try
                    {
                        LNode foundDevice;
                        // A device that is already registered, either directly or as a sibling of
                        // an earlier device in the list, is skipped, so a port is not set up
                        // twice. For TARGET_MEMORY, every device after the first registered one
                        // resolves to it and is skipped.
                        if (_GetRegisteredLNode(deviceNode, out foundDevice, traceProtocol))  // to differentiate IV 
                        {
                            continue;
                        }
                        var jobManager = _serviceRegistry.GetService<IJobService>();
                        IExecutionReceipt execReceipt = null;
                        if (_logger.IsDebugEnabled)
                        {
                            _logger.DebugFormat("LiveTraceCollection :: Processing LiveTrace for {0} using Channel: {1}, Protocol: {2}", deviceNode.Name, traceSource, traceProtocol);
                        }
                        _userlogger.InfoFormat("Starting live trace collection for {0} using Source: {1}, Protocol: {2}", deviceNode.Name, traceSource, traceProtocol);

                        //Check the on the setting for memory extraction method and only get data into the target memory if specified.
                        int memoryExtractMethod;
                        // A missing or non-numeric TraceCollection_TargetMemory_Mode falls back to
                        // 0. The value is then cast to EMemoryExtractMethod and compared with CTP
                        // and ITP below.
                        try
                        {
                            memoryExtractMethod = Convert.ToInt16(theTraceServiceConfiguration.GetServiceConfig("TraceCollection_TargetMemory_Mode"));
                        }
                        catch (Exception)
                        {
                            memoryExtractMethod = 0;
                        }

                        PNodeDebugPort debugPort = null;
                        LNode[] siblingNodeList = null;

                        debugPort = deviceNode.Obs.FindAncestor<PNodeDebugPort>();
                        // Siblings are the nodes that share the device's debug port. Each one runs
                        // the pre-configuration procedure, and a single failure aborts the whole
                        // start through the general catch below.
                        siblingNodeList = sessionManager.GetSibingLNodeList(debugPort);

                        foreach (LNode siblingNode in siblingNodeList)
                        {
                            if (!_LivePrePostConfiguration(true, siblingNode, traceProtocol, traceSource, (EMemoryExtractMethod)memoryExtractMethod))
                            {
                                throw new TraceException("Configuration for live Collection failed due to error in Pre Configuration");
                            }
                        }

                        // Source branches: TARGET_MEMORY or OBS_ACCUMULATED in CTP mode only
                        // registers the uncore's Jtag node. TARGET_MEMORY in any other mode,
                        // DCI_IC, and OBS_ACCUMULATED in ITP mode go through the OBS port. Every
                        // other source, including OBS_ACCUMULATED in a mode other than CTP or ITP,
                        // throws TraceInvalidSourceException.
                        if ((traceSource == ETraceSource.TARGET_MEMORY || traceSource == ETraceSource.OBS_ACCUMULATED) && (int)EMemoryExtractMethod.CTP == memoryExtractMethod) // Using CTP as memory extractor
                        {
                            sessionManager.DictSourceRef.Add(_GetDescendentUncore(deviceNode).Jtag, deviceNode);
                        }
                        else if (traceSource == ETraceSource.TARGET_MEMORY || traceSource == ETraceSource.DCI_IC || (traceSource == ETraceSource.OBS_ACCUMULATED && memoryExtractMethod == (int)EMemoryExtractMethod.ITP))
                        {// Make sure collection is not already started

                            var thePNodeDebugPort = deviceNode.Obs.FindAncestor<PNodeDebugPort>();
                            // A port this session already uses is skipped with continue, so this
                            // device gets no processors of its own in this pass.
                            if (sessionManager.isObsPortInUse(thePNodeDebugPort))
                            {
                                if (_logger.IsDebugEnabled)
                                {
                                    _logger.DebugFormat("StartLiveTraceCollection: port in use for device {0}, port {1}", deviceNode, thePNodeDebugPort);
                                }
                                continue;
                            }

                            //Start the Bucketizer
                            TraceObsBucketizerSession obsSession = null;
                            // The port session found here receives the bucketizer thread, the job
                            // receipt or the TraceBucketizer below, and the event handler and
                            // StopTraceCollection later act on it.
                            sessionManager.DictObsDebugPortSession.TryGetValue(deviceNode.Obs.FindAncestor<PNodeDebugPort>(), out obsSession);

                            //Starting the Bucketizer based on sibling architecture
                            //Nodes that supports sibling architecture requires to pull OBS files in a different approach which is contrary to 
                            //previous architecture.
                            bool bUseSiblingArchOBS = false;

                            // The sibling architecture is chosen by a substring of the device
                            // name, and only for OBS_ACCUMULATED. A replay file forces the packet
                            // bucketizer thread even then.
                            if (deviceNode.Name.Contains("HSX") || deviceNode.Name.Contains("BDX") || deviceNode.Name.Contains("SKX"))
                            {
                                if (traceSource == ETraceSource.OBS_ACCUMULATED)
                                {
                                    bUseSiblingArchOBS = true;
                                }

                            }
                            // If it is an old model or we are replaying a trace file
                            if ((!bUseSiblingArchOBS) || useLiveTargetStub)
                            {
                                TraceObsBuketizerPayload bucketizerPayload = new TraceObsBuketizerPayload();
                                bool passObsHeader;
                                // A TraceCollection_PassObsHeader value of 1 keeps each OBS header
                                // word in the per-package data: position offset 0, with one word
                                // added to the length. Any other value, or a failed read, skips
                                // the header: the position moves 1 past it and the length stays
                                // the payload size. Example: a 15-word packet writes 16 words with
                                // the header kept and 15 without it.
                                try
                                {
                                    passObsHeader = Convert.ToInt16(theTraceServiceConfiguration.GetServiceConfig("TraceCollection_PassObsHeader")) == 1;
                                }
                                catch (Exception)
                                {
                                    passObsHeader = false;
                                }

                                if (!passObsHeader)
                                {
                                    bucketizerPayload.i4ObsHeaderOffset = 1;
                                    bucketizerPayload.i4ObsPayloadSizeDelta = 0;
                                }
                                else
                                {
                                    bucketizerPayload.i4ObsHeaderOffset = 0;
                                    bucketizerPayload.i4ObsPayloadSizeDelta = 1;
                                }

                                //Kick off the bucketizer thread.

                                obsSession.LiveObsBuketizingThread = new Thread(_LiveObsPkgBucketizerThread);
                                obsSession.LiveObsBuketizingThread.IsBackground = true;

                                // The limit check applies only outside continuous circular-buffer
                                // mode, with a positive LiveCollectionLimit, and for sources other
                                // than TARGET_MEMORY and OBS_ACCUMULATED. Within this branch that
                                // leaves DCI_IC.
                                if (theTraceServiceConfiguration.TraceCollectionCfg.CircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS &&
                                    traceSource != ETraceSource.TARGET_MEMORY && traceSource != ETraceSource.OBS_ACCUMULATED && liveCollectionLimit > 0)
                                {
                                    bucketizerPayload.CollectionLimitCheck = true;
                                }

                                bucketizerPayload.sessionManagerHandler = sessionManager;
                                // The thread writes into the session's input streams. The
                                // processor loop below looks up the same streams as each sibling's
                                // live input, and that is what links the packet split to the
                                // processing.
                                bucketizerPayload.DictLNodeDataStream = sessionManager.DictInputStream;
                                sessionManager.DictObsDebugPortSession.TryGetValue(deviceNode.Obs.FindAncestor<PNodeDebugPort>(), out bucketizerPayload.ObsSession);

                                if (useLiveTargetStub)
                                {
                                    // Feed the bucketizer from the trace file instead of the target.
                                    // Opening it here raises a missing file to the caller and not in the stub thread.
                                    TraceFileReaderFactory.Create(new Uri(_liveTargetStubFilename)).Close();
                                    // The stub stream is sized from the session's
                                    // WCDataStreamSize. The stub thread starts before the
                                    // bucketizer thread, so data may already be queued by the
                                    // first read.
                                    IDataStream stubDataStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions { WcSize = sessionManager.WCDataStreamSize });
                                    _liveTargetStubDataStream = stubDataStream;
                                    _liveTargetStubThread = new Thread(_liveTargetStub);
                                    _liveTargetStubThread.IsBackground = true;
                                    _liveTargetStubThread.Start();
                                    bucketizerPayload.InputObsStream = stubDataStream;
                                }
                                else
                                {
                                    string streamName = _GetUniqueStreamName(deviceNode, traceProtocol, traceSource);

                                    // One OBS job covers all siblings of the port under a single
                                    // stream name. An ERROR status is only logged, and the stream
                                    // is still requested from the receipt.
                                    execReceipt = _StartOBSTrace(obsSession.SiblingNodes.ToArray(), streamName);
                                    if (execReceipt.Status == EExecutionStatus.ERROR)
                                    {
                                        _logger.ErrorFormat("Error while creating obs job. Ex : {0}", execReceipt.ExecutionException);
                                    }

                                    bucketizerPayload.InputObsStream = execReceipt.GetDataStream(streamName);

                                    //Adding to Obs session
                                    obsSession.executionReceipt = execReceipt;
                                }
                                // The payload goes to the thread as its start argument. Each port
                                // gets its own payload object.
                                obsSession.LiveObsBuketizingThread.Start(bucketizerPayload);
                            }
                            else
                            {
                                //Kick off Bucketizer
                                var obsBucketizer = new TraceBucketizer(sessionManager, deviceNode, _serviceRegistry);
                                obsSession.TraceBucketizer = obsBucketizer;
                                obsBucketizer.Start();

                            }
                            // After either OBS path, the device is registered under its uncore's
                            // Obs node. _GetRegisteredLNode resolves DCI_IC and OBS_ACCUMULATED
                            // devices through that key.
                            sessionManager.DictSourceRef.Add(_GetDescendentUncore(deviceNode).Obs, deviceNode);
                        }
                        else
                        {
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.Error("LiveTraceCollection :: Trace Source Found=" + traceSource + " : Not supported");
                            }
                            throw new TraceInvalidSourceException(traceSource,
                                                                  " Unsupported Trace Source Found = " + traceSource +
                                                                  " whil doing LiveTraceCollection");
                        }


                        // rawFileLocation stays null unless the session saves collected data. In
                        // that case the RAW folder is created under SessionPath and the file is
                        // named <sibling name>_<protocol>_<source>.bin, for example
                        // pkg0_PROTOCOL_DCI_DCI_IC.bin.
                        string rawFileLocation = null;
                        foreach (LNode siblingNode in siblingNodeList)
                        {
                            // One processor per sibling. Each reads the input stream the
                            // bucketizer fills for that sibling, or null when the session has none
                            // for it. execReceipt stays null on paths that start no job.
                            ITraceProcessor traceProcessor = _traceProcessorFactory.Create(siblingNode, sessionManager);
                            if (sessionManager.SaveCollectedFile == true)
                            {
                                string rawFolderLocation;
                                rawFolderLocation = System.IO.Path.Combine(sessionManager.SessionPath, ETraceFilePartType.RAW.ToString());
                                if (!System.IO.Directory.Exists(rawFolderLocation))
                                {
                                    System.IO.Directory.CreateDirectory(rawFolderLocation);
                                }
                                rawFileLocation = System.IO.Path.Combine(rawFolderLocation,
                                                                           string.Format("{0}_{1}_{2}.bin", siblingNode.Name,
                                                                                         traceProtocol.ToString(),
                                                                                         traceSource.ToString()));
                            }
                            IDataStream liveInputStream = null;
                            sessionManager.DictInputStream.TryGetValue(siblingNode, out liveInputStream);
                            traceProcessor.InitializeLiveTrace(execReceipt, liveInputStream, sessionManager.SaveCollectedFile, rawFileLocation);

                            //Start the live processing of the trace.
                            traceProcessor.ProcessLiveTrace();

                            //Storing the LNode for IV
                            _RegisterLnode(siblingNode, traceProtocol, traceSource);
                            sessionManager.DictTraceProcessor.Add(siblingNode, traceProcessor);

                            // Since its IV data source, there is no need to start processors on sibling nodes.
                            if (traceSource == ETraceSource.TARGET_MEMORY) break;
                        }


                    }
                    catch (JobServiceBaseException e)
                    {
                        /* Abort the session and Job Service Exceptions.. */

                        _dictProtocolAsKey.Remove(traceProtocol);

                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error("StartLiveTraceCollection: Received Job Service exception :: {0}", e);
                        }

                        _userlogger.ErrorFormat("Live collection encountered exception :: {0}", e.Message);
                        _userlogger.ErrorFormat("Live collection encountered a exception...aborting");
                        throw new TraceException("Failed to do liveTraceCollection: Encountered error executing job", e);
                    }
                    catch (Exception ex)
                    {
                        /* Abort the session and exceptions.. */

                        _dictProtocolAsKey.Remove(traceProtocol);
                        sessionManager.SessionStatus = ETraceStatus.STOPPED;
                        _userlogger.ErrorFormat("Live collection encountered exception :: {0}", ex.Message);
                        _userlogger.ErrorFormat("Live collection encountered a exception...aborting");
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error("LiveTraceCollection :: Unable to Start Trace collection for " + traceProtocol + " for device " + deviceNode.Name + " : exception : " + ex);
                        }
                        throw new TraceException("Unexpected expection during live collection", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads OBS packets from one port's stream and routes each payload to the stream of the
        /// package named in its header. It runs until end of stream, a forced stop or the
        /// collection limit. On exit, sibling streams are marked done, or terminated after an
        /// exception; a running job is cancelled; the port status becomes STOPPED, COMPLETED or
        /// ERROR. The post-configuration procedure then runs for each sibling whatever the outcome.
        /// </summary>
        private void _LiveObsPkgBucketizerThread(object obsThreadPayload)
        {
            //read the obs 
            var localPayload = (TraceObsBuketizerPayload)obsThreadPayload;
            IDataStream liveInputStream = localPayload.InputObsStream;
            short memoryExtractMethod = 0;
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("ObsBucketizer: Starting obs bucketizer...");
            }
            // Indexed by package ID, so a header's PID selects its stream directly. Siblings that
            // are not packages, or that have no input stream in the session, leave their slot
            // null.
            IDataStream[] SiblingNodesDatastream = new IDataStream[MAX_PACKAGES];
            foreach (var siblingNode in localPayload.ObsSession.SiblingNodes)
            {
                IDataStream dataStream = null;
                localPayload.DictLNodeDataStream.TryGetValue(siblingNode, out dataStream);

                var pkg = siblingNode as LNodePkg;
                if (pkg != null)
                {
                    SiblingNodesDatastream[pkg.PackageId] = dataStream;
                }
            }
            try
            {
                // pendingData holds a buffer whose last packet was cut short, and
                // pendingDataCounter still points at that packet's header. totalReadSize counts
                // payload words written; bytesRead counts bytes received.
                uint[] dataReadByPkg = null, pendingData = null;
                int pid = 0, payloadSize = 0, pendingDataCounter = 0, totalReadSize = 0;
                int bytesRead = 0;
                bool limitHit = false;
                ECollectionStopMode collectionStopMode;
                //Check the on the setting for memory extraction method and only get data into the target memory if specified.
                ITraceServiceConfiguration theTraceServiceConfiguration = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(localPayload.ObsSession.SiblingNodes[0], _serviceRegistry);
                memoryExtractMethod = Convert.ToInt16(theTraceServiceConfiguration.GetServiceConfig("TraceCollection_TargetMemory_Mode"));
                // ForceStop leaves the loop at the next iteration after StopTraceCollection sets
                // the flag. WaitStop ignores the flag and drains the stream to its end.
                collectionStopMode = theTraceServiceConfiguration.ForceCollectionToStop
                    ? ECollectionStopMode.ForceStop
                    : ECollectionStopMode.WaitStop;
                // The limit in words: for example, a LiveCollectionLimit of 4096 bytes gives 1024,
                // which is compared with the payload words written.
                long limit = Convert.ToInt64(theTraceServiceConfiguration.GetServiceConfig("LiveCollectionLimit")) / sizeof(uint);
                localPayload.ObsSession.Status = ETraceStatus.INPROGRESS;
                // A null read adds nothing. The loop keeps reading until end of stream or a forced
                // stop.
                while (!liveInputStream.IsEndOfStream)
                {
                    if (localPayload.ObsSession.StopProcessingFlag && collectionStopMode == ECollectionStopMode.ForceStop)
                    {
                        break;
                    }
                    dataReadByPkg = liveInputStream.Read();
                    if (dataReadByPkg != null)
                    {
                        bytesRead += dataReadByPkg.Length * sizeof(uint);
                        if (pendingData != null) /*First check for leftover data from last read */
                        {
                            // Joins the unread tail of the previous buffer to the new read, with
                            // the kept header first. Example: a 10-word buffer cut at index 8,
                            // plus a 20-word read, gives 2 + 20 = 22 words.
                            var joinedData = new uint[pendingData.Length - pendingDataCounter + dataReadByPkg.Length];
                            System.Buffer.BlockCopy(pendingData, pendingDataCounter * sizeof(uint), joinedData, 0, (pendingData.Length - pendingDataCounter) * sizeof(uint));
                            System.Buffer.BlockCopy(dataReadByPkg, 0, joinedData, (pendingData.Length - pendingDataCounter) * sizeof(uint), dataReadByPkg.Length * sizeof(uint));
                            dataReadByPkg = joinedData;
                        }
                        //  This is highly unlikely as this data is copied past destination pkg, if this happens we are still working,
                        pendingDataCounter = 0;
                        // Parsing restarts at index 0 of the buffer, which is the kept header
                        // after a join. Each pass consumes one header and its payload.
                        while (pendingDataCounter < dataReadByPkg.Length)
                        {
                            // According to obs harecould architecure document , 
                            // OBS packages are [31:24]{Header}[23:16][15:8]{Pkg id}[7:0]{Payload size}
                            pid = ((int)dataReadByPkg[pendingDataCounter] & 0xFF00) >> 8;
                            // Example: the header word 0x0000020F gives PID 2 and a payload of 15
                            // words, so the next header lies 16 words further on.
                            payloadSize = (int)dataReadByPkg[pendingDataCounter] & 0xFF;
                            // Sizes other than 15 are only logged at debug level. Parsing goes on
                            // with the size as read.
                            if (payloadSize > 15)
                            {
                                _logger.DebugFormat("Found large payload in obs {0}", payloadSize);
                            }
                            if (payloadSize < 15)
                            {
                                _logger.DebugFormat("Found small payload {0}", payloadSize);
                            }
                            // this should not really happen, if there is partial data.
                            if (payloadSize > (dataReadByPkg.Length - (pendingDataCounter + 1)))
                            {
                                pendingData = dataReadByPkg;
                                break;
                            }
                            // for LTP , skip on PIDS that are not enabled.
                            if (SiblingNodesDatastream.Length > pid)
                            {
                                if (SiblingNodesDatastream[pid] != null)
                                {
                                    SiblingNodesDatastream[pid].Write(dataReadByPkg, payloadSize + localPayload.i4ObsPayloadSizeDelta, pendingDataCounter + localPayload.i4ObsHeaderOffset);
                                    totalReadSize += payloadSize;
                                }
                            }
                            // With the check on, reaching the limit ends the whole read loop, not
                            // only this buffer. The remaining packets are not routed.
                            if (localPayload.CollectionLimitCheck && totalReadSize >= limit)
                            {
                                limitHit = true;
                                break;
                            }
                            // Advances past the header word plus payloadSize words. The
                            // partial-packet check above ensures this lands at most on the
                            // buffer's end.
                            pendingDataCounter += payloadSize + 1;
                        }
                        if (limitHit)
                        {
                            break;
                        }
                        // A buffer parsed exactly to its end leaves no tail to carry into the next
                        // read.
                        if (pendingDataCounter == dataReadByPkg.Length)
                        {
                            pendingData = null;
                        }
                        // Only the PID of the last parsed packet is checked here. If the event
                        // handler has cleared that package's flag, its slot is nulled and later
                        // packets for it are dropped.
                        if (localPayload.ObsSession.SiblingNodeStatus.Length > pid)
                        {
                            if (!localPayload.ObsSession.SiblingNodeStatus[pid])
                            {
                                SiblingNodesDatastream[pid] = null;
                            }
                        }
                    }
                }
                // Normal end: each sibling's input stream is marked done, so readers of those
                // streams see the end of the data.
                foreach (var siblingNode in localPayload.ObsSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    localPayload.DictLNodeDataStream.TryGetValue(siblingNode, out dataStream);

                    dataStream.DoneWriting();
                }
                // Cancels the job if it is still RUNNING or QUEUED, for example after a forced
                // stop or after the limit was reached.
                if (localPayload.ObsSession.executionReceipt != null)
                {
                    if ((localPayload.ObsSession.executionReceipt.Status == EExecutionStatus.RUNNING) ||
                    (localPayload.ObsSession.executionReceipt.Status == EExecutionStatus.QUEUED))
                    {
                        localPayload.ObsSession.executionReceipt.CancelJob();
                    }
                }

                // The status is STOPPED whenever a stop was requested, even if the stream ended on
                // its own; otherwise it is COMPLETED.
                if (localPayload.ObsSession.StopProcessingFlag)
                {
                    localPayload.ObsSession.Status = ETraceStatus.STOPPED;
                }
                else
                {
                    localPayload.ObsSession.Status = ETraceStatus.COMPLETED;
                }
                _logger.DebugFormat("Total data collected in obs bucketizer {0} datawritten = {1}", bytesRead, (totalReadSize * sizeof(uint)));
            }
            catch (DataStreamException ex)
            {
                // On a stream failure every sibling stream is terminated instead of marked done,
                // and the port session reports ERROR. The general catch below does the same for
                // other exceptions.
                string message = string.Format("ObsBucketizer: Encountered dataStream Exception :: {0}", ex);
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(message, ex);
                }
                foreach (var siblingNode in localPayload.ObsSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    localPayload.DictLNodeDataStream.TryGetValue(siblingNode, out dataStream);
                    dataStream.Terminate();
                }
                localPayload.ObsSession.Status = ETraceStatus.ERROR;
                _userlogger.ErrorFormat("Encountered Exception: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("ObsBucketizer: General Exception occoured", ex);
                }
                foreach (var siblingNode in localPayload.ObsSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    localPayload.DictLNodeDataStream.TryGetValue(siblingNode, out dataStream);
                    dataStream.Terminate();
                }
                localPayload.ObsSession.Status = ETraceStatus.ERROR;
                _userlogger.ErrorFormat("Encountered Exception: {0}", ex.Message);
            }
            finally
            {
                // Check the on the setting for memory extraction method and only get data into the target memory if specified.
                try
                {
                    foreach (var siblingNode in localPayload.ObsSession.SiblingNodes)
                    {
                        if (!_LivePrePostConfiguration(false, siblingNode, localPayload.sessionManagerHandler.TraceProtocol,
                                                       localPayload.sessionManagerHandler.TraceSource, (EMemoryExtractMethod)memoryExtractMethod))
                        {
                            if (_logger.IsErrorEnabled)
                                _logger.ErrorFormat("Found error while executing Post Configuration Procedure for Live trace Collection {0}", siblingNode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Found error while executing Post Configuration Procedure for Live trace Collection {0}", ex);
                    _userlogger.ErrorFormat("Encountered Exception: {0}", ex.Message);
                }


            }
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("ObsBucketizer: Ending obs bucketizer : status {0}", localPayload.ObsSession.Status);
            }
        }

        /// <summary>
        /// Replays the trace file as if it came from the target. Chunks of 524288 bytes are cut
        /// down to whole 32-bit words, byte-swapped and written to the stub stream. The stream is
        /// marked done at the end, so the bucketizer thread's loop can see end of stream. Example:
        /// a 10-byte chunk yields 2 words, and its last 2 bytes are dropped.
        /// </summary>
        private void _liveTargetStub()
        {
            ITraceFileReader liveMachineStub = TraceFileReaderFactory.Create(new Uri(this._liveTargetStubFilename));
            int bufferSize = 524288;
            byte[] content;
            int totalContentLength = 0;
            do
            {
                content = (liveMachineStub != null) ? liveMachineStub.ReadBytes(bufferSize) : null;
                // A chunk shorter than one word ends the replay.
                if (content.Length < 4)
                {
                    break;
                }
                totalContentLength += content.Length;
                var dwords = new uint[content.Length / 4];
                System.Buffer.BlockCopy(content, 0, dwords, 0, content.Length / 4 * 4);

                //Reversing the bytes
                _ReverseDWBytes(dwords);
                _liveTargetStubDataStream.Write(dwords);
            } while (content.Length != 0);
            //all data has been written, mark it to be at 'EndOfStream'
            _liveTargetStubDataStream.DoneWriting();
        }

        /// <summary>
        /// Reverses the byte order of each word in place, for example 0x11223344 becomes
        /// 0x44332211. The four terms move byte 3 to 0, byte 2 to 1, byte 1 to 2 and byte 0 to 3.
        /// </summary>
        private void _ReverseDWBytes(uint[] dwords)
        {
            for (int i = 0; i < dwords.Length; i++)
            {
                uint x = dwords[i];
                x = (x >> 24) | ((x >> 8) & 0x00FF00U) | ((x << 24) | ((x << 8) & 0xFF0000));
                dwords[i] = x;
            }
        }
        ///<summary>
        ///This function is used to start the offline trace collection.
        ///  
        /// </summary>
        /// <param name="deviceNodeList"> List of device on which the trace collection needs to be started.</param>
        /// <param name="traceProtocolType"> Trace protocol that should be collected (DCI, OBS etc.).</param>
        public void StartOffLineTraceCollection(LNode[] deviceNodeList, ETraceProtocolType traceProtocol, ETraceSource traceSource, Uri fileName)
        {
            // The file's local path becomes the user-log mode, where the live start uses "Live".
            GlobalContext.Properties["Trace_User_Mode"] = fileName.LocalPath;
            _userlogger.InfoFormat("Request for offline Trace Collection : filename: {0} ", fileName.AbsolutePath);

            lock (_dictProtocolAsKey)
            {

                // Same validation and in-progress check as the live start, both run before any
                // session change.
                _traceProcessorFactory.isProtocolAndSourceValid(deviceNodeList, traceProtocol, traceSource, _serviceRegistry);
                _ValidateInProgressCollection(traceProtocol);


                TraceSessionManager sessionManager = null;
                if (!(_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager)))
                {
                    sessionManager = new TraceSessionManager();
                    _dictProtocolAsKey.Add(traceProtocol, sessionManager);
                    sessionManager.TraceDiscriminator = this._discriminatorTrace;
                }
                else
                {
                    sessionManager.ClearSessionFiles();
                    sessionManager.TraceDiscriminator = this._discriminatorTrace;
                }
                this._disposed = false;

                TraceConfigurationManager tcMgr = null;
                // A failure to read the target configuration is only logged at debug level, and
                // the start continues. A new session then has no configuration manager, so
                // GetConfigManager builds fresh ones for this protocol.
                try
                {
                    tcMgr = new TraceConfigurationManager(_serviceRegistry, traceProtocol);
                    tcMgr.ReadConfigurationFromTarget(deviceNodeList, traceProtocol);
                    sessionManager.ConfigurationManager = tcMgr;
                }
                catch (Exception ex)
                {
                    if (_logger.IsDebugEnabled)
                        _logger.Debug("Encountered exception while trying to create ConfigManager for Offline Session :" +
                                      ex.ToString());
                    if (tcMgr != null) tcMgr.Dispose();
                }

                sessionManager.Initialize(_serviceRegistry, deviceNodeList, traceProtocol, traceSource, _discriminatorTrace, false, true);

                // Every device maps to the same file, so each device gets its own processor and
                // its own reader over the whole file.
                Dictionary<LNode, string> l_deviceToFileNameDictionary = new Dictionary<LNode, string>();
                foreach (LNode deviceNode in deviceNodeList)
                {
                    l_deviceToFileNameDictionary.Add(deviceNode, fileName.LocalPath);
                }
                sessionManager.DataFileNameList = l_deviceToFileNameDictionary;

                _StartOfflineCollection(sessionManager);
            }
        }

        /// <summary>
        /// Gives each device of the session a processor that reads its file from DataFileNameList.
        /// OpenTraceFile also calls this, with sessions that arrive with their own file lists. A
        /// missing file removes the protocol's session and raises TraceException. Any other failure
        /// leaves the session in the dictionary as NOT_STARTED and rethrows the original exception.
        /// </summary>
        private void _StartOfflineCollection(TraceSessionManager sessionManager)
        {
            string fileName = null;
            try
            {
                foreach (var deviceNode in sessionManager.DeviceNodeList)
                {
                    ITraceProcessor traceProcessor = _traceProcessorFactory.Create(deviceNode, sessionManager);
                    // A device missing from the list leaves fileName null, and creating the Uri
                    // then fails into the general catch.
                    sessionManager.DataFileNameList.TryGetValue(deviceNode, out fileName);
                    ITraceFileReader reader = TraceFileReaderFactory.Create(new Uri(fileName));
                    if (_logger.IsInfoEnabled)
                    {
                        _logger.Info(string.Format("OfflineTrace:: Request for Offline Collection for device {0}, protocol {1}, channel {2} and Path {3}", deviceNode.Name, sessionManager.TraceProtocol, sessionManager.TraceSource, fileName));
                    }
                    _userlogger.InfoFormat("Starting offline trace collection for {0} using Source: {1}, Protocol: {2}", deviceNode.Name, sessionManager.TraceSource, sessionManager.TraceProtocol);

                    string rawFileLocation = null;
                    if (sessionManager.SaveCollectedFile == true)
                    {
                        string rawFolderLocation;
                        rawFolderLocation = Path.Combine(sessionManager.SessionPath, ETraceFilePartType.RAW.ToString());
                        if (!Directory.Exists(rawFolderLocation))
                        {
                            Directory.CreateDirectory(rawFolderLocation);
                        }
                        rawFileLocation = Path.Combine(rawFolderLocation,
                                                                   string.Format("{0}_{1}_{2}.bin", deviceNode.Name,
                                                                                 sessionManager.TraceProtocol.ToString(),
                                                                                 sessionManager.TraceSource.ToString()));
                    }

                    traceProcessor.InitializeOfflineTrace(reader, sessionManager.SaveCollectedFile, rawFileLocation);
                    // Adding LNode for IV

                    if (_RegisterLnode(deviceNode, sessionManager.TraceProtocol, sessionManager.TraceSource))
                    {
                        sessionManager.DictTraceProcessor.Add(deviceNode, traceProcessor);
                    }
                    traceProcessor.ProcessOfflineTrace();

                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                _dictProtocolAsKey.Remove(sessionManager.TraceProtocol);
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("StartOfflineTraceCollection: Couldnt find the file :: {0}", fileName);
                }
                _userlogger.ErrorFormat("Offline collection encountered exception :: {0}", ex.Message);
                _userlogger.ErrorFormat("Offline collection encountered a exception...aborting");

                throw new TraceException("File not found", ex);
            }
            catch (Exception e)
            {
                sessionManager.SessionStatus = ETraceStatus.NOT_STARTED;
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(string.Format("StartOfflineTraceCollection: Error while Starting offline Trace : {0}", e));
                }
                _userlogger.ErrorFormat("Offline collection encountered exception :: {0}", e.Message);
                _userlogger.ErrorFormat("Offline collection encountered a exception...aborting");
                throw;
            }
        }

        // Validates the protocol collection is in progress or not.
        // If any one of the device collecting for protocol is in inprogress state then
        // throw TraceCollectionInProgressException. If not in progress and COMPLETED (or ERROR) then automatically
        // clear the required list of resources (handlers/file handles etc) allocated for last collection.
        private void _ValidateInProgressCollection(ETraceProtocolType traceProtocol)
        {
            TraceSessionManager sessionManager = null;
            // Check whether any of the trace collection are in progress.
            if ((_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager)) &&
                (sessionManager.SessionStatus == ETraceStatus.INPROGRESS))
            {
                // Only an INPROGRESS session is inspected. Processors checked before an
                // in-progress one are already stopped when the exception is thrown, and a session
                // without any in-progress processor has all of them stopped.
                foreach (LNode device in sessionManager.DictTraceProcessor.Keys)
                {
                    ITraceProcessor processor = null;
                    sessionManager.DictTraceProcessor.TryGetValue(device, out processor);
                    if (processor.GetProcessorStatus().CollectionStatus == ETraceStatus.INPROGRESS)
                    {
                        if (_userlogger.IsErrorEnabled)
                        {
                            _userlogger.ErrorFormat("Previous Trace Collection is in progress for protocol :: {0} . Aborting..", traceProtocol);
                        }
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error(string.Format("Previous Trace Collection is in progress for protocol :: {0} ", traceProtocol));
                        }
                        throw new TraceCollectionInProgressException(traceProtocol,
                                                                     string.Format(
                                                                         "Previous Trace Collection is in progress for protocol :: {0} ",
                                                                         traceProtocol));
                    }
                    // Clear out resources if any - (for now, just stopping the background collection)
                    processor.StopProcessing();
                }
            }
        }

        ///<summary>
        ///This function is used to stop the trace collection.Applicable for both live and offline trace collection. 
        /// </summary>
        /// <param name="deviceNodeList"> List of device on which the trace collection needs to be started.</param>
        /// <param name="traceProtocol"> Trace protocol that should be collected (DCI, OBS etc.).</param>
        public void StopTraceCollection(LNode[] deviceNodeList, ETraceProtocolType traceProtocolType)
        {
            lock (_dictProtocolAsKey)
            {
                TraceSessionManager sessionManager = null;
                // A missing session, or a dry NOT_STARTED one, throws
                // TraceCollectionNotStartedException below. A STOPPED session returns quietly.
                if ((_dictProtocolAsKey.TryGetValue(traceProtocolType, out sessionManager)) && (sessionManager.SessionStatus != ETraceStatus.NOT_STARTED))
                {
                    if (sessionManager.SessionStatus == ETraceStatus.STOPPED)
                    {
                        if (_logger.IsWarnEnabled)
                        {
                            _logger.WarnFormat("StopTraceCollection :: TraceCollection for protocol : {0} is already in STOPPED state", traceProtocolType);
                        }
                        return;
                    }
                }
                else
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(string.Format("StopTraceCollection :: No Trace Collection in progress for protocolType :: {0}", traceProtocolType));
                    }
                    throw new TraceCollectionNotStartedException(string.Format("No Trace Collection in progress for protocolType :: {0}", traceProtocolType));
                }
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("StopTraceCollection :: Request received to stop Trace for devicelist :: {0} ", deviceNodeList.ToString()));
                }
                // Every requested device must resolve to a registered node before anything is
                // stopped, so a wrong list throws with the collection unchanged.
                foreach (LNode deviceNode in deviceNodeList)
                {
                    LNode foundDevice;
                    if (!_GetRegisteredLNode(deviceNode, out foundDevice, traceProtocolType))
                    {
                        throw new TraceException(string.Format("No active trace collection for device :: {0}. Retry with correct list", deviceNode.Name));
                    }
                }
                if (sessionManager.IsLiveTrace)
                {
                    // Live: for each requested device the port session is flagged to stop, which
                    // ends a ForceStop bucketizer loop, and its TraceBucketizer is stopped. A
                    // processor that is not finished is stopped, and the port's job is cancelled
                    // while it is RUNNING or QUEUED.
                    foreach (LNode deviceNode in deviceNodeList)
                    {
                        TraceObsBucketizerSession obsSession;
                        sessionManager.DictObsDebugPortSession.TryGetValue(deviceNode.Obs.FindAncestor<PNodeDebugPort>(), out obsSession);
                        obsSession.StopProcessingFlag = true;
                        // A sibling bucketizer waiting for a window is woken so that it sees the flag.
                        if (obsSession.TraceBucketizer != null)
                        {
                            obsSession.TraceBucketizer.Stop();
                        }

                        LNode foundDevice = null;
                        _GetRegisteredLNode(deviceNode, out foundDevice, traceProtocolType);
                        ITraceProcessor processor = null;
                        sessionManager.DictTraceProcessor.TryGetValue(foundDevice, out processor);
                        ITraceCollectionStatus processorStatus = processor.GetProcessorStatus();
                        if ((processorStatus.CollectionStatus == ETraceStatus.INPROGRESS) ||
                            (processorStatus.CollectionStatus == ETraceStatus.NOT_STARTED))
                        {
                            if (_logger.IsInfoEnabled)
                            {
                                _logger.Info(string.Format("StopTraceCollection :: Stopped Trace Collection for device :: {0}", deviceNode.Name));
                            }
                            processor.StopProcessing();
                            if (obsSession.executionReceipt != null)
                            {
                                if ((obsSession.executionReceipt.Status == EExecutionStatus.RUNNING) ||
                                (obsSession.executionReceipt.Status == EExecutionStatus.QUEUED))
                                {
                                    obsSession.executionReceipt.CancelJob();
                                }
                            }
                        }
                        else
                        {
                            if (_logger.IsInfoEnabled)
                            {
                                _logger.Info(string.Format("StopTraceCollection :: Stopped/Error/Completed Trace Collection for device :: {0}", deviceNode.Name));
                            }
                        }
                    }
                    // The session becomes STOPPED only when no processor of any session device
                    // still reports INPROGRESS or NOT_STARTED. Otherwise the status is left
                    // unchanged, and a later call can stop the remaining devices.
                    bool activeTraceCollectionFlag = false;
                    foreach (LNode deviceNode in sessionManager.DeviceNodeList)
                    {
                        LNode foundDevice = null;
                        _GetRegisteredLNode(deviceNode, out foundDevice, traceProtocolType);

                        ITraceProcessor processor = null;
                        sessionManager.DictTraceProcessor.TryGetValue(foundDevice, out processor);
                        ITraceCollectionStatus processorStatus = processor.GetProcessorStatus();
                        if ((processorStatus.CollectionStatus == ETraceStatus.INPROGRESS) ||
            (processorStatus.CollectionStatus == ETraceStatus.NOT_STARTED))
                        {
                            activeTraceCollectionFlag = true;
                        }
                    }
                    if (activeTraceCollectionFlag == false)
                    {
                        sessionManager.SessionStatus = ETraceStatus.STOPPED;
                    }
                }
                else
                {
                    // Offline: the request list is only validated. Every processor of the session
                    // that is still running or not started is stopped, and the session is then
                    // marked STOPPED in any case.
                    foreach (LNode deviceNode in sessionManager.DeviceNodeList)
                    {
                        LNode foundDevice = null;
                        _GetRegisteredLNode(deviceNode, out foundDevice, traceProtocolType);
                        ITraceProcessor processor = null;
                        sessionManager.DictTraceProcessor.TryGetValue(foundDevice, out processor);
                        ITraceCollectionStatus processorStatus = processor.GetProcessorStatus();
                        if ((processorStatus.CollectionStatus != ETraceStatus.INPROGRESS) &&
                            (processorStatus.CollectionStatus != ETraceStatus.NOT_STARTED))
                        {
                            if (_logger.IsInfoEnabled)
                            {
                                _logger.Info(string.Format("StopTraceCollection :: Stopped/Error/Completed Trace Collection for device :: {0}", deviceNodeList[0].Name));
                            }
                        }
                        else
                        {
                            processor.StopProcessing();
                        }

                    }
                    sessionManager.SessionStatus = ETraceStatus.STOPPED;
                    if (_logger.IsInfoEnabled)
                    {
                        _logger.Info("StopTraceCollection :: Stopped Offline Trace Collection");
                    }
                }
            }
        }

        ///<summary>
        ///For live trace collection this is used to get read access to the collected data.  
        /// </summary>
        /// <param name="device"> Lnode device that belongs to trace protocol</param>
        ///<param name = "traceProtocol"> TraceProtocolType for which the stream is being requested.</param>
        public IDataStream GetTraceStream(LNode device, ETraceProtocolType traceProtocol)
        {
            lock (_dictProtocolAsKey)
            {
                TraceSessionManager sessionManager;
                if (!(_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager)))
                {
                    throw new TraceCollectionNotStartedException(String.Format("GetTraceStream :: No Trace Collection for protocolType :: {0} found", traceProtocol));
                }
                // A live session in LiveCollectionOnly mode is reported as not started, just as if
                // the protocol had no session.
                if (sessionManager._traceServiceConfiguration.LiveCollectionOnly && sessionManager.IsLiveTrace)
                {
                    throw new TraceCollectionNotStartedException(String.Format("GetTraceStream :: No Trace Collection for protocolType :: {0} found", traceProtocol));
                }
                IDataStream traceStream = null;
                LNode foundDevice = null;

                // The stream is handed out once. The first call returns the output stream and sets
                // consumption to INPROGRESS, so later calls log and return null. An unregistered
                // device also gets null.
                if (_GetRegisteredLNode(device, out foundDevice, traceProtocol))
                {
                    ITraceProcessor processor = null;
                    sessionManager.DictTraceProcessor.TryGetValue(foundDevice, out processor);
                    ITraceCollectionStatus processorStatus = processor.GetProcessorStatus();

                    if (processorStatus.ConsumptionStatus == ETraceStatus.COMPLETED || processorStatus.ConsumptionStatus == ETraceStatus.INPROGRESS)
                    {
                        _logger.Info("GetTraceStream:The stream was partially or completely consumed.. Null is return");
                    }
                    else
                    {
                        sessionManager.DictOutputStream.TryGetValue(foundDevice, out traceStream);
                    }
                    TraceCollectionStatus statusObj = processorStatus as TraceCollectionStatus;
                    if (statusObj != null)
                    {
                        statusObj.ConsumptionStatus = ETraceStatus.INPROGRESS;
                    }
                }
                return traceStream;
            }
        }

        ///<summary>
        ///For both live and offline trace collection this will return the collection status for a given device. This is important
        ///for the client since he can then start using the data pipeline when the collection status changes to inprogress and a live collection, incase
        ///of offline query the status to check for completion and visibility of data.
        /// </summary>
        /// <param name="deviceNode"> Device for which the status is being requested.</param>
        ///<param name = "traceProtocol"> TraceProtocolType for which the stream is being requested.</param>
        public ITraceCollectionStatus[] GetCollectionStatus(LNode[] deviceNodeList, ETraceProtocolType traceProtocol)
        {
            // This would be equal deviceNodeList, only when SOC machine is present.
            ITraceCollectionStatus[] retCollectionStatus = new ITraceCollectionStatus[deviceNodeList.Length];

            TraceSessionManager sessionManager = null;
            // Index into the result, which has one entry per input device, in input order.
            uint i = 0;
            ITraceProcessor processor = null;
            LNode deviceNode = null;

            lock (_dictProtocolAsKey)
            {
                // Build the Session details
                if (!(_dictProtocolAsKey.TryGetValue(traceProtocol, out sessionManager)))
                {
                    // With no session for the protocol, a dry one is created and stored as
                    // NOT_STARTED: TARGET_MEMORY for DCI and CTP, DCI_IC for other protocols.
                    // Later starts reuse it, and GetConfigManager, GetCollectedProtocols and
                    // GetTraceEnabledDevices treat it as not started.
                    sessionManager = new TraceSessionManager();
                    // Init the session manager to support DryCollection
                    if ((traceProtocol == ETraceProtocolType.PROTOCOL_DCI) || (traceProtocol == ETraceProtocolType.PROTOCOL_CTP))
                    {
                        sessionManager.DryInitialize(_serviceRegistry, deviceNodeList, traceProtocol, ETraceSource.TARGET_MEMORY);
                    }
                    else
                    {
                        sessionManager.DryInitialize(_serviceRegistry, deviceNodeList, traceProtocol, ETraceSource.DCI_IC);
                    }
                    // Insert the object
                    _dictProtocolAsKey.Add(traceProtocol, sessionManager);
                    // Move to NOT_STARTED, so that this wont be considered as INPROGRESS
                    sessionManager.SessionStatus = ETraceStatus.NOT_STARTED;
                    _logger.InfoFormat("NEW sessionsManager created");
                }
                else
                {
                    _logger.InfoFormat("Use existing sessionsManager");
                }
                foreach (LNode device in deviceNodeList)
                {
                    // If its dry collection, reuse or create the status object for the device
                    if (sessionManager.SessionStatus == ETraceStatus.NOT_STARTED)
                    {
                        // For a dry session each device gets a NO_COLLECTION_STARTED status. It is
                        // created once, stored in the session and returned on every later query.
                        TraceCollectionStatus deviceStatus = null;
                        if (!sessionManager.GetCollectionStatus(device, out deviceStatus))
                        {
                            deviceStatus = new TraceCollectionStatus(sessionManager, device, ETraceStatus.NO_COLLECTION_STARTED, null, null, 0, 0);
                            deviceStatus.TraceSource = sessionManager.TraceSource;
                            deviceStatus.TraceProtocolType = sessionManager.TraceProtocol;
                            deviceStatus.SetCollectionStatusNoError(ETraceStatus.NO_COLLECTION_STARTED);
                            sessionManager.AddCollectionStatus(device, deviceStatus);
                        }
                        if (_logger.IsInfoEnabled)
                            _logger.InfoFormat("CollectionStatus Counter {0}", i);
                        retCollectionStatus[i++] = deviceStatus;
                    }
                    else if (!(_GetRegisteredLNode(device, out deviceNode, traceProtocol)))
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.InfoFormat("GetCollectionStatus:: NO Trace collection was started for this device :: {0}", device.Name);
                        }
                        // Well, Might be there for UI model. Will return a default class for no collection started...
                        TraceCollectionStatus newStatus = null;
                        // A running session asked about a device it never registered returns a
                        // stored default status instead of throwing, creating that status the
                        // first time.
                        sessionManager.GetCollectionStatus(device, out newStatus);
                        if (newStatus == null)
                        {
                            newStatus = new TraceCollectionStatus(sessionManager, device,
                                                                  ETraceStatus.NO_COLLECTION_STARTED, null, null, 0, 0);
                            newStatus.SetCollectionStatusNoError(ETraceStatus.NO_COLLECTION_STARTED);
                            sessionManager.AddCollectionStatus(device, newStatus);
                        }
                        retCollectionStatus[i++] = newStatus;
                    }
                    else
                    {
                        // A registered device reports its processor's status through the
                        // registered node. A sibling, or any TARGET_MEMORY device, therefore
                        // shares the status of the device it resolves to.
                        sessionManager.DictTraceProcessor.TryGetValue(deviceNode, out processor);
                        retCollectionStatus[i++] = processor.GetProcessorStatus();
                    }
                }
            }
            return retCollectionStatus;
        }

        /// <summary>
        /// This function will give you the list of protocols for which collection were done
        /// </summary>
        /// <returns></returns>
        public ETraceProtocolType[] GetCollectedProtocols()
        {
            lock (_dictProtocolAsKey)
            {
                var protocols = new List<ETraceProtocolType>();
                // Dry sessions created by GetCollectionStatus stay NOT_STARTED and are left out.
                foreach (ETraceProtocolType protocol in _dictProtocolAsKey.Keys)
                {
                    TraceSessionManager sessionManager = null;
                    _dictProtocolAsKey.TryGetValue(protocol, out sessionManager);
                    if (sessionManager.SessionStatus != ETraceStatus.NOT_STARTED)
                    {
                        protocols.Add(protocol);
                    }
                }
                return protocols.ToArray();
            }
        }

        /// <summary>
        /// This function will give you the list of protocols collected on a specified device.
        /// </summary>
        /// <returns></returns>
        public ETraceProtocolType[] GetCollectedProtocols(LNode device)
        {
            var protocols = new List<ETraceProtocolType>();
            // The collected sessions, dry ones left out, whose devices include the given one.
            foreach (KeyValuePair<ETraceProtocolType, LNode[]> devicesPerProtocol in GetTraceEnabledDevices())
            {
                // Array.IndexOf compares the device with each entry of the session's device list
                // by Equals.
                if (Array.IndexOf(devicesPerProtocol.Value, device) >= 0)
                {
                    protocols.Add(devicesPerProtocol.Key);
                }
            }
            return protocols.ToArray();
        }


        /// <summary>
        /// Records a device as the owner of its source key in the protocol's session. Returns true
        /// when the key is new and false when it was already taken. TARGET_MEMORY keeps a single
        /// device for the whole session; IO_SPC keys on the uncore's I2c node; DCI_IC and
        /// OBS_ACCUMULATED key on its Obs node. A source that matches no case records nothing and
        /// returns true. The protocol's session must already be in the dictionary.
        /// </summary>
        private bool _RegisterLnode(LNode device, ETraceProtocolType traceProtocolType, ETraceSource traceSource)
        {
            TraceSessionManager sessionManager = null;
            bool isFound = false;
            _dictProtocolAsKey.TryGetValue(traceProtocolType, out sessionManager);
            switch (traceSource)
            {
                case ETraceSource.TARGET_MEMORY:
                    if (sessionManager.device_TargetMemory == null)
                        sessionManager.device_TargetMemory = device;
                    else
                        isFound = true;
                    break;
                case ETraceSource.IO_SPC:

                    if (!(isFound = sessionManager.DictSourceRef.ContainsKey(_GetDescendentUncore(device).I2c)))
                    {
                        sessionManager.DictSourceRef.Add(_GetDescendentUncore(device).I2c, device);
                    }
                    break;
                case ETraceSource.DCI_IC:
                    if (!(isFound = sessionManager.DictSourceRef.ContainsKey(_GetDescendentUncore(device).Obs)))
                    {
                        sessionManager.DictSourceRef.Add(_GetDescendentUncore(device).Obs, device);
                    }
                    break;
                case ETraceSource.OBS_ACCUMULATED:
                    if (!(isFound = sessionManager.DictSourceRef.ContainsKey(_GetDescendentUncore(device).Obs)))
                    {
                        sessionManager.DictSourceRef.Add(_GetDescendentUncore(device).Obs, device);
                    }
                    break;

            }
            return !isFound;
        }

        /// <summary>
        /// Inverse of _RegisterLnode. It switches on the session's own source, not a parameter, and
        /// returns the device that owns the given device's key. For TARGET_MEMORY, any device
        /// resolves to the single recorded one. For the other sources, only a device whose uncore
        /// key was recorded resolves, and a source matching no case returns false.
        /// </summary>
        private bool _GetRegisteredLNode(LNode device, out LNode deviceNode, ETraceProtocolType traceProtocolType)
        {
            TraceSessionManager sessionManager;
            bool isFound = false;
            deviceNode = null;
            _dictProtocolAsKey.TryGetValue(traceProtocolType, out sessionManager);
            switch (sessionManager.TraceSource)
            {
                case ETraceSource.TARGET_MEMORY:
                    if (sessionManager.device_TargetMemory != null)
                    {
                        deviceNode = sessionManager.device_TargetMemory;
                        isFound = true;
                    }
                    break;
                case ETraceSource.IO_SPC:
                    isFound = sessionManager.DictSourceRef.TryGetValue(_GetDescendentUncore(device).I2c, out deviceNode);
                    break;
                case ETraceSource.DCI_IC:
                    isFound = sessionManager.DictSourceRef.TryGetValue(_GetDescendentUncore(device).Obs, out deviceNode);
                    break;
                case ETraceSource.OBS_ACCUMULATED:
                    isFound = sessionManager.DictSourceRef.TryGetValue(_GetDescendentUncore(device).Obs, out deviceNode);
                    break;
            }
            return isFound;
        }

        /// <summary>
        ///This function will load the TraceSessionManager object using the data in Tarce file to give user information of collected data. 
        /// </summary>
        /// <param name="traceFileName">Path of trace file</param>      
        public void OpenTraceFile(string traceFileName, bool loadTopology)
        {
            // Replaces all sessions with those stored in the file. The file is loaded before the
            // lock is taken. ClearAll then throws if a collection is in progress. After that, each
            // stored session is validated, added and replayed offline.
            GlobalContext.Properties["Trace_User_Mode"] = System.IO.Path.GetFileName(traceFileName);
            try
            {
                var fileManager = new TraceTdfFileManager(_serviceRegistry, _discriminatorTrace);
                fileManager.OpenFile(traceFileName, loadTopology);
                TraceSessionManager[] tdfSessions = fileManager.GetTdfSessions();
                lock (_dictProtocolAsKey)
                {
                    ClearAll();
                    foreach (TraceSessionManager session in tdfSessions)
                    {
                        _traceProcessorFactory.isProtocolAndSourceValid(session.DeviceNodeList, session.TraceProtocol, session.TraceSource, session.ServiceRegistry);
                        // A second session for the same protocol in the file replaces the first,
                        // but takes over its processor status table.
                        if (!_dictProtocolAsKey.ContainsKey(session.TraceProtocol))
                        {
                            // Load the OffLine Session manager into Dictionary to support GetCollectionStatus/ClearAll functionalities.
                            _dictProtocolAsKey.Add(session.TraceProtocol, session);
                        }
                        else
                        {
                            TraceSessionManager tsManager = null;
                            _dictProtocolAsKey.TryGetValue(session.TraceProtocol, out tsManager);
                            session.DictTraceProcessorStatus = tsManager.DictTraceProcessorStatus;
                            _dictProtocolAsKey.Remove(session.TraceProtocol);
                            _dictProtocolAsKey.Add(session.TraceProtocol, session);
                        }
                        _StartOfflineCollection(session);
                    }
                }
            }
            catch (Exception ex)
            {
                // If its a TraceException, re-throwing back to the client...
                if (ex is TraceException)
                    throw ex;

                // Trace exceptions are rethrown just above without wrapping; any other failure is
                // wrapped with the original as its inner exception.
                throw new TraceException("Failed to open the trace file", ex);
            }
        }

        /// <summary>
        /// Writes each session whose protocol bits all lie inside the mask to the trace file.
        /// Sessions that share a session path are written once. A missing session folder throws,
        /// possibly after earlier sessions were already written.
        /// </summary>
        private void SaveData(ETraceProtocolType traceProtocol, string traceFileName)
        {
            List<string> lstSessionPath = new List<string>();
            foreach (ETraceProtocolType prot in _dictProtocolAsKey.Keys)
            {
                if ((traceProtocol & prot) == prot)
                {
                    TraceSessionManager session = _dictProtocolAsKey[prot];
                    if (!Directory.Exists(session.SessionPath))
                    {
                        throw new TraceInvalidSessionException("TraceInvalidSession: Session path is invalid");
                    }
                    //Bug 191658, all data (dci and obs) was put in a same folder

                    if (!lstSessionPath.Contains(session.SessionPath))
                    {
                        TraceTdfFileManager.SaveTraceFile(traceFileName, session);
                        lstSessionPath.Add(session.SessionPath);
                    }
                }
            }
        }

        ///<summary>
        ///This function is used to flush all the in-memory collected data into the target tdf(TraceDataFile- zip) file for the specified protocol.
        ///If there are multiple sessions of the same protocol the latest one is used for promotion. 
        /// </summary>
        /// <param name="traceProtocol">Trace protocol type for which the collected trace data needs to be promoted into tdf file.</param>      
        /// <param name="traceFileName">Path of trace file</param>      
        public void SaveCollectedData(ETraceProtocolType traceProtocol, string traceFileName)
        {
            // A requested protocol whose session is a dry NOT_STARTED one is removed from the mask
            // by XOR. A requested session with any processor still INPROGRESS or NOT_STARTED
            // throws before anything is written.
            foreach (ETraceProtocolType prot in _dictProtocolAsKey.Keys)
            {
                if ((traceProtocol & prot) == prot)
                {
                    TraceSessionManager session = _dictProtocolAsKey[prot];
                    if (session.SessionStatus != ETraceStatus.NOT_STARTED)
                    {
                        foreach (ITraceProcessor traceProcessor in session.DictTraceProcessor.Values)
                        {
                            if (traceProcessor.GetProcessorStatus().CollectionStatus == ETraceStatus.INPROGRESS ||
                               traceProcessor.GetProcessorStatus().CollectionStatus == ETraceStatus.NOT_STARTED)
                            {
                                throw new TraceCollectionInProgressException(string.Format("Trace Collection for protocol {0} is in INPROGRESS state", prot));
                            }
                        }
                    }
                    else
                    {
                        traceProtocol = traceProtocol ^ prot;
                    }
                }
            }
            // If no collected protocol is left in the mask, nothing is saved and the call throws.
            if (traceProtocol == ETraceProtocolType.PROTOCOL_UNKNOWN)
            {
                throw new TraceCollectionNotStartedException("Collection not done for any of the requested protocols");
            }
            //If file doesnt exist just write to it.
            if (!File.Exists(traceFileName))
            {
                // An existing file is never overwritten. The data goes to a new name beside it,
                // for example run.tdf becomes run_<32 hex digits>.tdf. The call then throws
                // TraceInvalidFileFormatException naming that file, although the data was saved.
                SaveData(traceProtocol, traceFileName);

            }
            //else write to a new file beside it
            else
            {
                traceFileName = Path.Combine(Path.GetDirectoryName(traceFileName), Path.GetFileNameWithoutExtension(traceFileName) + "_" + Guid.NewGuid().ToString("N") + Path.GetExtension(traceFileName));
                SaveData(traceProtocol, traceFileName);
                throw new TraceInvalidFileFormatException(string.Format("File already Exist. Created a new file at {0}", traceFileName));
            }

        }
        ///<summary> 
        ///This function is used to get the list of devices on which trace is being collected for each protocol
        ///</summary>
        public Dictionary<ETraceProtocolType, LNode[]> GetTraceEnabledDevices()
        {
            lock (_dictProtocolAsKey)
            {
                Dictionary<ETraceProtocolType, LNode[]> dictDevicesPerProtocol = new Dictionary<ETraceProtocolType, LNode[]>();
                foreach (ETraceProtocolType prot in _dictProtocolAsKey.Keys)
                {
                    TraceSessionManager session = _dictProtocolAsKey[prot];
                    // Dry sessions that only exist because of status queries are left out, as in GetCollectedProtocols.
                    if (session.SessionStatus != ETraceStatus.NOT_STARTED)
                    {
                        dictDevicesPerProtocol.Add(prot, session.DeviceNodeList);
                    }
                }
                return dictDevicesPerProtocol;
            }
        }

        ///<summary> 
        ///This function is used to dispose the trace sessions managers. The traceCollectionManager 
        ///is no longer usable after calling this. 
        ///</summary>
        public void Dispose()
        {
            // Runs under the session lock, so cleanup cannot interleave with a start or a stop.
            // SuppressFinalize is reached only if cleanup returns. A throw from an in-progress
            // collection leaves the object undisposed and still finalizable.
            lock (_dictProtocolAsKey)
            {
                _Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private void _Dispose(bool disposing)
        {
            // Does its work once per disposed state. Sessions are cleaned up only on the Dispose
            // path, not from the finalizer.
            if (!_disposed)
            {
                if (disposing)
                {
                    _CleanupSessions();
                }
                if (_logger.IsDebugEnabled) _logger.Debug("TraceCollectionManager has been disposed off.");
                _disposed = true;
            }
        }

        private void _CleanupSessions()
        {
            // For each started session: throws if a collection is still in progress, otherwise
            // stops every device's processor and disposes the session. The dictionary keeps its
            // entries; ClearAll empties it afterwards.
            foreach (ETraceProtocolType protocolType in _dictProtocolAsKey.Keys)
            {
                TraceSessionManager session = _dictProtocolAsKey[protocolType];
                if (session.SessionStatus != ETraceStatus.NOT_STARTED)
                {
                    _ValidateInProgressCollection(protocolType);
                    // Stop the threads now
                    foreach (LNode dev in session.DeviceNodeList)
                    {
                        ITraceProcessor processor = null;
                        if (session.DictTraceProcessor.TryGetValue(dev, out processor))
                        {
                            processor.StopProcessing();
                        }
                    }
                    session.Dispose();
                }
            }
        }

        ///<summary>
        ///This function will remove all the existing TraceProcessors and free up the streams and its contents.
        ///This function is useful before opening the same trace file again after collection(Since all the opened trace files in a collector
        ///are stored in a dictionary, so for memory management purpose diff trace files should be cleared at the end of their usage with 
        ///TraceCollector by calling this method).  
        /// </summary>
        public void ClearAll()
        {
            lock (_dictProtocolAsKey)
            {
                // Cleanup runs first, so an in-progress collection throws and nothing is removed.
                // Dry sessions are dropped without being disposed.
                _CleanupSessions();
                if (_dictProtocolAsKey != null)
                {
                    _dictProtocolAsKey.Clear();
                }
            }
        }

        /// <summary>
        /// Builds and runs the OBS streaming job for a port's siblings. Settings come from the
        /// first node. FILL_EXIT circular-buffer mode selects StreamStop, and every other mode
        /// selects Stream. The job opens a stream under streamName, which the caller then takes
        /// from the returned receipt.
        /// </summary>
        private IExecutionReceipt _StartOBSTrace(LNode[] deviceNodeList, string streamName)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("StartObsTracE: creating obs job with stream name {0}", streamName);
            }
            ITraceServiceConfiguration theTraceServiceConfiguration = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(deviceNodeList[0], _serviceRegistry);

            IJobService jobManager = _serviceRegistry.GetService<IJobService>();
            IJob job = jobManager.CreateJob(START_TRACE);
            job.Tag = "TRACE";

            //Bug 369696:Debug_Error while collecting data from p1275
            // Bug 379575 - labeling all the trace jobs, with tag =="Trace".
            jobManager.GetBuilder<IBuilderPodHooks>(job.Main);
            IBuilderObs obsBuilder = jobManager.GetBuilder<IBuilderObs>(job.Main);
            if (theTraceServiceConfiguration.TraceCollectionCfg.CircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_FILL_EXIT)
            {
                obsBuilder.PodConfiguration = PODConfiguration.StreamStop;

            }
            else
            {
                obsBuilder.PodConfiguration = PODConfiguration.Stream;
            }

            obsBuilder.Start(streamName);

            var deviceList = new List<Node>();
            foreach (LNode device in deviceNodeList)
            {
                deviceList.Add(device);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("StartObsTrace: obs device {0}", device.Name);
                }

            }
            // The job is executed on all nodes together. The caller checks the receipt's status
            // and stores the receipt so the job can be cancelled later.
            return job.Execute(deviceList);
        }
        #endregion
    }
}
