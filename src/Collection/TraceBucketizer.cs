using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Builders.DfxHooks;
using Intel.DAL.Builders.TargetHooks;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Services.Trace.Utils;
using log4net;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    public class TraceBucketizer
    {
        private const uint MAX_PACKAGES = 16;

        private readonly ILog _logger = LogManager.GetLogger(typeof (TraceBucketizer));

        private IServiceRegistry _serviceRegistry = null;

        private const string START_TRACE = "StartTrace";
        private const string STOP_TRACE = "StopTrace";

        private TraceSessionManager _sessionManager = null;
        private Thread _LiveObsBucketizerThread = null;

        private LNode _deviceNode = null;
        private ITraceServiceConfiguration _traceServiceConfiguration = null;
        private ETraceStatus _bucketizerStatus;

        private uint _WaitingPackageMask = 0;
        private uint _GoldPackageMask = 0;

        // Members for LivePkgOBSBucketizerThread
        private IDataStream _obsDataStream;
        private TraceObsBucketizerSession _ObsBucketizerSession = null;

        private bool _ObsCancelInProgress = false;
        private IDataStream[] _ObsDataStreamArray = null;
        private int _CurrentObsDataStreamIndex = 0;
        private AutoResetEvent _ObsStartEvent = null;

        public TraceBucketizer(TraceSessionManager sessionManager,
            LNode deviceNode, IServiceRegistry serviceRegistry)
        {
            _sessionManager = sessionManager;
            _deviceNode = deviceNode;
            _serviceRegistry = serviceRegistry;

            _bucketizerStatus = ETraceStatus.NO_COLLECTION_STARTED;

            _ObsStartEvent = new AutoResetEvent(false);
            // This looks up the OBS session shared by the packages on this device's debug port.
            // The constructor goes on to use it right away.
            _sessionManager.DictObsDebugPortSession.TryGetValue(_deviceNode.Obs.Parent as PNodeDebugPort, out _ObsBucketizerSession);

            _traceServiceConfiguration = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(_deviceNode, _serviceRegistry);

            foreach (LNodePkg pkg in _ObsBucketizerSession.SiblingNodes)
            {
                // Each package sets the bit at its PackageId, so package ids must stay below 32 to
                // fit in the uint mask. The stream table in the thread also limits them to below
                // MAX_PACKAGES.
                uint mask = 0x1;            
                _GoldPackageMask |= mask << (int)pkg.PackageId;
            }

        }

        /// <summary>
        /// The stream name is built from device type, protocol and source, so it is the same for
        /// every call on this device.
        /// </summary>
        private string _GetUniqueStreamName(LNode deviceNode, ETraceProtocolType protocolType, ETraceSource source)
        {
            return deviceNode.DeviceType + "_" + protocolType + "_" + source;
        }

        #region OBS Live buckectizer

        /// <summary>
        /// Function needs to be called to start the live obs bucketizer thread
        /// </summary>
        public void Start()
        {
            if (_bucketizerStatus != ETraceStatus.INPROGRESS)
            {
                _ObsDataStreamArray = new IDataStream[2];
                // Setting the flag to true makes the first OpenTraceWindow start an OBS job, since
                // no job exists yet.
                _ObsCancelInProgress = true;
                _bucketizerStatus = ETraceStatus.NOT_STARTED;
                _LiveObsBucketizerThread = new Thread(_LiveObsPkgBucketizerThread);
                _LiveObsBucketizerThread.IsBackground = true;
                _WaitingPackageMask = 0x0;
                _LiveObsBucketizerThread.Start();
            }
        }

        /// <summary>
        /// Function to stop the live obs bucketizer
        /// </summary>
        public void Stop()
        {
            if (_bucketizerStatus == ETraceStatus.INPROGRESS)
            {
                _ObsBucketizerSession.StopProcessingFlag = true;
                // Wakes the thread if it is blocked waiting for a window, so that it sees the flag.
                _ObsStartEvent.Set();
            }
        }

        /// <summary>
        /// This function is called from the packrat menu state when it waits for data from obs
        /// </summary>
        public void WaitingOnData(int PackageId)
        {
            uint mask = 0x1;
            mask = mask << PackageId;

            // The thread object serves as the lock shared by all consumer calls. Start must run
            // before any of them so that it is not null.
            lock (_LiveObsBucketizerThread)
            {
                // Update the package specific mask and also package waiting mask
                if ((_GoldPackageMask & mask) != 0)
                {
                     _WaitingPackageMask |= mask;
                }

                // Only once every package that is still active is waiting is the running OBS job
                // cancelled, so that the next OpenTraceWindow can start a fresh one.
                if (_WaitingPackageMask == _GoldPackageMask)
                {
                    if (_ObsBucketizerSession.executionReceipt != null)
                    {
                        if (_ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.RUNNING || 
                            _ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.QUEUED)
                        {
                            _ObsBucketizerSession.executionReceipt.CancelJob();
                        }
                        // A job that has already ended on its own is replaced the same way.
                        _ObsCancelInProgress = true;
                    }

                     // The waiting mask is cleared whether or not a job was cancelled, so the next
                     // round of waits starts from empty.
                     _WaitingPackageMask = 0x0;
                }
            }
        }

        /// <summary>
        /// This function is called from the packrat menu state to open trace window
        /// </summary>
        public void OpenTraceWindow(int PackageId)
        {
            uint mask = 0x1;
            mask = mask << PackageId;
            lock(_LiveObsBucketizerThread)
            {
                // A new OBS job is started only after the previous one has ended. The wait below
                // spins while its receipt still reports RUNNING or QUEUED.
                if (_ObsCancelInProgress)               // make sure that obs bucketizer is giving up the control before initiating a new session
                {
                    while (_ObsBucketizerSession.executionReceipt != null)
                    {
                        if( _ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.RUNNING ||
                            _ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.QUEUED)
                        {                            
                            Thread.Sleep(10);                            
                        }
                        else
                        {
                            break;
                        }
                    }

                    string streamName = _GetUniqueStreamName(_deviceNode, _sessionManager.TraceProtocol, _sessionManager.TraceSource);

                    _ObsBucketizerSession.executionReceipt = _StartOBSTrace(_ObsBucketizerSession.SiblingNodes.ToArray<LNode>(), streamName);

                    // okay now start the obs thread
                    _CurrentObsDataStreamIndex = _CurrentObsDataStreamIndex == 1 ? 0 : 1;
                    _ObsDataStreamArray[_CurrentObsDataStreamIndex] = _ObsBucketizerSession.executionReceipt.GetDataStream(streamName);
                    _ObsCancelInProgress = false;
                    // This wakes the bucketizer thread if it is blocked waiting for a live stream.
                    _ObsStartEvent.Set();        
                }
                else
                {
                    // No cancel is pending, so this package is simply removed from the waiting set
                    // and the current OBS job keeps running.
                    _WaitingPackageMask &= ~mask;
                }
            }
        }

        /// <summary>
        /// packrat menu state calls this function when done with package collection
        /// </summary>
        public void Done(int PackageId)
        {
            uint mask = 0x1;
            mask = mask << PackageId;

            lock (_LiveObsBucketizerThread)
            {
                if ((_GoldPackageMask & mask) != 0)
                {
                    // The package leaves the active set. When the set becomes empty, the outer
                    // loop of the bucketizer thread ends.
                    _GoldPackageMask &= ~mask;
                    _WaitingPackageMask &= ~mask;
                }

                // mark package as done
                _ObsBucketizerSession.SiblingNodeStatus[PackageId] = false;

                if (_GoldPackageMask == 0 && _ObsBucketizerSession.executionReceipt != null)
                {
                    if (_ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.RUNNING || 
                        _ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.QUEUED)
                    {
                        _ObsBucketizerSession.executionReceipt.CancelJob();
                    }
                }
                // Wakes the thread if it is blocked waiting for a window, so that it re-checks the set.
                _ObsStartEvent.Set();
            }
        }

        public ETraceStatus GetBucketizerStatus()
        {
            return _bucketizerStatus;
        }

        private void _LiveObsPkgBucketizerThread()
        {
            int extractionMethod = 0;

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("ObsBucketizer: Starting obs bucketizer...");
            }
            IDataStream[] dataStreamArray = new IDataStream[MAX_PACKAGES];
            //Setup datastreams for each individual package
            foreach (LNode lNode in _ObsBucketizerSession.SiblingNodes)
            {
                IDataStream dataStream = null;
                _sessionManager.DictInputStream.TryGetValue(lNode, out dataStream);

                LNodePkg pkgNode = lNode as LNodePkg;
                if (null != pkgNode)
                {
                    dataStreamArray[pkgNode.PackageId] = dataStream;
                }
            }

            try
            {
                // local variables
                UInt32[] dataTemp = null;
                UInt32[] dataPrevTemp = null;

                int PackageTag = 0;
                int PayloadSize = 0;
                int PayloadIndex = 0;
                int TotalOBSDataCollected = 0;      // temporary data collected when obs bucketizer is running thread
                int TotalDataWritten = 0;           // data that was written in the cirular buffer
                bool isCircularCollection = false;

                extractionMethod = Convert.ToInt16(_traceServiceConfiguration.MemoryExtractionMethod);

                // ForceCollectionToStop makes the inner loop leave as soon as StopProcessingFlag
                // is set. In the other mode the current stream is read until it ends.
                ECollectionStopMode mode = _traceServiceConfiguration.ForceCollectionToStop ? ECollectionStopMode.ForceStop : ECollectionStopMode.WaitStop;
                // LiveCollectionLimit is in bytes and is turned into dwords here. For example, a
                // limit of 4096 allows 1024 dwords.
                int maxAllowedData = (int)(_traceServiceConfiguration.LiveCollectionLimit / 4);     // 4: Dword
                isCircularCollection = (_traceServiceConfiguration.TraceCollectionCfg.CircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS ? false : true);

                _ObsBucketizerSession.Status = ETraceStatus.INPROGRESS;
                _bucketizerStatus = ETraceStatus.INPROGRESS;

                // The loop runs until every package is done, a stop is requested or the circular
                // limit is reached. The stream to read is taken from whichever of the two slots is
                // still open.
                while(_GoldPackageMask != 0 && !_ObsBucketizerSession.StopProcessingFlag && !(isCircularCollection && TotalDataWritten >= maxAllowedData))
                {
                    if ( _ObsDataStreamArray[0] != null && _ObsDataStreamArray[0].IsEndOfStream == false )
                    {
                        _obsDataStream = _ObsDataStreamArray[0];
                    }
                    else if( _ObsDataStreamArray[1] != null && _ObsDataStreamArray[1].IsEndOfStream == false )
                    {
                        _obsDataStream = _ObsDataStreamArray[1];
                    }
                    else
                    {
                        // No open stream exists, so the thread blocks until OpenTraceWindow
                        // publishes a new one.
                        _ObsStartEvent.WaitOne();
                        continue;
                    }

                    while (!_obsDataStream.IsEndOfStream && !(_ObsBucketizerSession.StopProcessingFlag && mode == ECollectionStopMode.ForceStop) && _GoldPackageMask != 0)
                    {
                        //if we have previous data too the try and concatinate the data
                        dataTemp = _obsDataStream.Read();

                        //This section Assembles the join data to eliminate the shear packet problem in the packrat menu
                        if (dataTemp != null)
                        {
                            TotalOBSDataCollected += dataTemp.Length * 4;

                            if (dataPrevTemp != null)
                            {
                                // Only the unparsed tail of the previous buffer is carried over,
                                // starting at its last header. For example, with a previous length
                                // of 20, PayloadIndex 17 and a new read of 50, the joined buffer
                                // is 3 + 50 = 53 dwords. Buffer.BlockCopy counts bytes, hence the
                                // factor of 4.
                                UInt32[] tempJoinData = new UInt32[dataPrevTemp.Length - PayloadIndex + dataTemp.Length];
                                Buffer.BlockCopy(dataPrevTemp, PayloadIndex * 4, tempJoinData, 0, (dataPrevTemp.Length - PayloadIndex) * 4);
                                Buffer.BlockCopy(dataTemp, 0, tempJoinData, (dataPrevTemp.Length - PayloadIndex) * 4, dataTemp.Length * 4);
                                dataTemp = tempJoinData;                                   // temp join data is concatinated . break if we cant parse the data.
                            }
                            // The joined buffer always starts at a header, so parsing restarts at
                            // index 0. This reset has to come after the copy above, because the
                            // copy reads the old PayloadIndex.
                            PayloadIndex = 0;

                            while (PayloadIndex < dataTemp.Length)
                            {
                                // Each OBS header dword carries the package tag in bits 8..15 and
                                // the payload length in dwords in bits 0..7, and the payload
                                // follows the header. For example, header 0x0000020A means package
                                // 2 with 10 payload dwords, and the next header sits at
                                // PayloadIndex + 11.
                                PackageTag = ((int)(dataTemp[PayloadIndex]) & 0xFF00) >> 8;      // gives us the package tag
                                PayloadSize = ((int)(dataTemp[PayloadIndex]) & 0xFF);            // gives us the payload size; can get corrupted. we need to check if we have special case in payload check

                                if (PayloadSize > 15)
                                {
                                    _logger.DebugFormat("Found large payload in obs {0}", PayloadSize);
                                }

                                if (PayloadSize < 9)
                                {
                                    _logger.DebugFormat("Found small payload {0}", PayloadSize);
                                }

                                // The payload runs past the end of this read, so the whole buffer
                                // is kept and the loop waits for more data. On the next read the
                                // tail from PayloadIndex onward is joined in front of the new
                                // data.
                                if (PayloadSize > dataTemp.Length - (PayloadIndex + 1))         // detect shear, also detect a term count for corrupted packet
                                {
                                    dataPrevTemp = dataTemp;
                                    break;      // sheared packet, get some more data
                                }
                                // A tag beyond the array or a package with no stream is skipped,
                                // but the index still advances by the header's length. Packets
                                // meant for finished packages are dropped this way.
                                if (dataStreamArray.Length > PackageTag && dataStreamArray[PackageTag] != null)
                                {
                                    dataStreamArray[PackageTag].Write(dataTemp, PayloadSize, PayloadIndex + 1);
                                    TotalDataWritten += PayloadSize;
                                }

                                // In circular mode collection stops once maxAllowedData dwords
                                // have been routed. TotalDataWritten counts payload dwords only,
                                // not headers.
                                if( isCircularCollection && (TotalDataWritten >= maxAllowedData) )
                                {
                                    break;
                                }

                                PayloadIndex += (PayloadSize + 1);
                            }

                            // The circular limit also ends the collection, and any packets left in
                            // the buffer are discarded.
                            if (isCircularCollection && (TotalDataWritten >= maxAllowedData))       // cancel connection on packrat
                            {
                                break;
                            }

                            // The previous buffer is dropped only when every packet was consumed
                            // exactly. If the inner loop stopped on a shear, dataPrevTemp was
                            // already set to this buffer and must stay.
                            if (PayloadIndex == dataTemp.Length)        // breaking condition is we have written out all the join data out or
                            {
                                dataPrevTemp = null;        // set the previous data to null
                            }

                            // closing the stream for the IP blocks the packrat has shown an interest in
                            // Now we set the data stream to null
                            // we should just end the stream for that guy
                            if ((_ObsBucketizerSession.SiblingNodeStatus.Length > PackageTag) && !(_ObsBucketizerSession.SiblingNodeStatus[PackageTag]))
                            {
                                dataStreamArray[PackageTag] = null;
                            }
                        }
                    }
                    // A packet cut off at the end of a stream is not continued by the next stream.
                    dataPrevTemp = null;
                }

                // Cancelling the job on the way out ensures the OBS job does not outlive the
                // collection.
                if (_ObsBucketizerSession.executionReceipt != null)
                {
                    if (_ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.RUNNING || 
                        _ObsBucketizerSession.executionReceipt.Status == EExecutionStatus.QUEUED)
                    {
                        _ObsBucketizerSession.executionReceipt.CancelJob();
                    }
                }
               
                // Mark all Pipes as complete
                foreach (LNode lNode in _ObsBucketizerSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    _sessionManager.DictInputStream.TryGetValue(lNode, out dataStream);
                    dataStream.DoneWriting();
                }

                // A stop request is reported as cancelled, while running out of active packages is
                // reported as finished.
                if (_ObsBucketizerSession.StopProcessingFlag)
                {
                    _bucketizerStatus = ETraceStatus.STOPPED;
                    _ObsBucketizerSession.Status = ETraceStatus.STOPPED;
                }
                else
                {
                    _bucketizerStatus = ETraceStatus.COMPLETED;
                    _ObsBucketizerSession.Status = ETraceStatus.COMPLETED;
                }

                _logger.DebugFormat("Total data collected in obs bucketizer {0} datawritten = {1}", TotalOBSDataCollected, (TotalDataWritten * 4));
            }
            catch (DataStreamException dse)
            {
                string errMsg = string.Format("ObsBucketizer: Encountered dataStream Exception :: {0}", dse);
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, dse);
                }

                // if we get exception for one of the stream pipe then we dont really care about the handler we can just close it out here
                foreach (LNode lNode in _ObsBucketizerSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    _sessionManager.DictInputStream.TryGetValue(lNode, out dataStream);
                    dataStream.Terminate();
                }
                _ObsBucketizerSession.Status = ETraceStatus.ERROR;
            }
            catch (Exception ex)
            {
                if( _logger.IsErrorEnabled)
                {
                    _logger.Error("ObsBucketizer: General Exception occoured", ex);
                }
                // if we get exception for one of the stream pipe then we dont really care about the handler we can just close it out here
                foreach (LNode lNode in _ObsBucketizerSession.SiblingNodes)
                {
                    IDataStream dataStream = null;
                    _sessionManager.DictInputStream.TryGetValue(lNode, out dataStream);
                    dataStream.Terminate();
                }
                _ObsBucketizerSession.Status = ETraceStatus.ERROR;
            }
            finally
            {
                try
                {
                    // The post configuration procedure runs for each package whatever the outcome,
                    // and its failures are only logged.
                    foreach (LNode traceDevice in _ObsBucketizerSession.SiblingNodes)
                    {
                        if (!_LivePrePostConfiguration(false, traceDevice, _sessionManager.TraceProtocol,
                                                      _sessionManager.TraceSource,
                                                      (EMemoryExtractMethod) extractionMethod))
                        {
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.ErrorFormat(
                                    "Found error while executing Post Configuration Procedure for Live trace Collection {0}",
                                    traceDevice);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("Found error while executing Post Configuration Procedure for Live trace Collection {0}", e);
                }
            }
 
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("ObsBucketizer: Ending obs bucketizer : status {0}", _ObsBucketizerSession.Status);
            }
        }

        private bool _LivePrePostConfiguration(bool bIsPreConfiguration, LNode pkgNode, ETraceProtocolType traceProtocol,
                                              ETraceSource traceSource,EMemoryExtractMethod traceExtractionMethod)
        {
            bool bResult = true;
            bool isProcedureFound = false;
            IJobService serviceJob = _serviceRegistry.GetService<IJobService>();
            IJob job = null;
            string procedureName = null;
            if (bIsPreConfiguration)
            {
                procedureName = "TRACE_COLLECTION_PRE_CONFIGURATION";
            }
            else
            {
                procedureName = "TRACE_COLLECTION_POST_CONFIGURATION";
            }
            job = serviceJob.CreateJob(procedureName);

            LNode uncore = _sessionManager.GetUncoreforPackage(pkgNode);
                
            // The global procedure lookup may throw when none is defined, and that case is treated
            // as success with nothing to run.
            try                                 // custom event procedure can also be null
            {
               job.Main = serviceJob.GetGlobalProcedure(uncore, procedureName);
               isProcedureFound = true;
            }
            catch (Exception exp)
            {
                _logger.WarnFormat("Collection Configuration Procedure not found {0} :{1} ", procedureName, exp);
            }

            if (isProcedureFound)
            {
                // The procedure receives the protocol, source and extraction method as their enum
                // names, in that order.
                object[] inputArgs = new object[3] { traceProtocol.ToString(), traceSource.ToString(), traceExtractionMethod.ToString() };
                IExecutionReceipt receipt = job.Execute(uncore, inputArgs);
                // The procedure gets up to 5000 ms. It counts as failed if it times out or does
                // not report COMPLETED.
                bool execStatus = receipt.WaitCompletion(5000);

                if (!execStatus || receipt.Status != EExecutionStatus.COMPLETED)
                {
                    _logger.ErrorFormat("Unable to complete {0} Procedure with {1} and Exception {2}", procedureName, receipt.Status, receipt.ExecutionException);
                    bResult = false;
                }
            }
            return bResult;
        }

        private IExecutionReceipt _StartOBSTrace(LNode[] deviceNodeList, string streamName)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("StartObsTracE: creating obs job with stream name {0}", streamName);
            }
            IJobService jobService = _serviceRegistry.GetService<IJobService>();
            IJob jobStartTrace = jobService.CreateJob(START_TRACE);
            jobStartTrace.Tag = "TRACE";

            // Apply to all supported devices
            IBuilderPodHooks builderDnxInitialize = jobService.GetBuilder<IBuilderPodHooks>(jobStartTrace.Main);

            IBuilderObs builderObs = jobService.GetBuilder<IBuilderObs>(jobStartTrace.Main);
            builderObs.Start(streamName);
            List<Node> deviceNodes = new List<Node>();
            foreach (LNode node in deviceNodeList)
            {
                deviceNodes.Add(node);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("StartObsTrace: obs device {0}", node.Name);
                }
            }
            // A single StartTrace job covers all sibling packages and writes into the stream named
            // by streamName.
            return jobStartTrace.Execute(deviceNodes);

        }

        #endregion OBS Live buckectizer
    }
}
