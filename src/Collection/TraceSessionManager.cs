/*
 * Holds the state of one trace collection session: a data stream pair for each device node,
 * collection status per physical node, the device nodes grouped by shared debug port, and a cache
 * that maps each package to its uncore. Initialize, or DryInitialize for lookups only, must run
 * first, because the status and uncore lookups need the target definitions service that those
 * calls fetch. When saving is on, Initialize starts a background thread running
 * TraceTdfFileManager.CreateSessionFiles with this manager as its argument. waitArchiveReadiness
 * and ClearSessionFiles each wait up to about a minute for that thread. Dispose marks the session
 * closed and deletes the session directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.Composite.Interface;
using log4net;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    public class TraceSessionManager : IDisposable
    {

        /// <summary>
        /// Sets the size of each debug port's SiblingNodeStatus array, so a package's PackageId
        /// must be below 16 to be flagged there.
        /// </summary>
        private const uint MAX_PACKAGE_PER_DEBUGPORT = 16;
        /// <summary>
        /// Name of the target definitions table that an uncore's device type must define for
        /// GetUncoreforPackage to pick that uncore.
        /// </summary>
        private const string PROCESSER_FACTORY = "traceprocessorfactory";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TraceSessionManager));

        private bool _disposed;
        private bool _closeSession;
        private Thread _threadSessionFiles;
        private IServiceTargetDefinitions _tdefs;
        /// <summary>
        /// Reset to null by each Initialize call.
        /// </summary>
        public LNode device_TargetMemory;

        // A dictionary to contain all processors of the session. Should add, iterate and remove processors from it with a lock
        public Dictionary<LNode, ITraceProcessor> DictTraceProcessor;
        /// <summary>
        /// Keyed by the physical node that the trace source selects; GetCollectionStatus and
        /// AddCollectionStatus pick the key the same way, so an entry is only found under the trace
        /// source it was added with.
        /// </summary>
        public Dictionary<PNode, TraceCollectionStatus> DictTraceProcessorStatus;
        /// <summary>
        /// Created and cleared together with DictTraceProcessor in Initialize.
        /// </summary>
        public Dictionary<PNode, LNode> DictSourceRef;

        //A dictionary to cache all session files paths. Should add, iterate, get and remove entries from it with a lock
        public  Dictionary<LNode, string> DataFileNameList;
        public IServiceRegistry ServiceRegistry { get; internal set; }
        public Trace.Configuration.ITraceConfigurationManager ConfigurationManager { get; set; }
        public Common.ETraceStatus SessionStatus { get; set; }
        public ETraceSource TraceSource { get; private set; }
        public Protocol.ETraceProtocolType TraceProtocol { get; private set; }
        public LNode[] DeviceNodeList { get; private set; }
        public bool IsLiveTrace { get; private set; }
        public bool SaveCollectedFile { get; private set; }

        public Dictionary<LNode, IDataStream> DictOutputStream { get; internal set; }
        public Dictionary<LNode, IDataStream> DictInputStream { get; private set; }
        public string SessionPath { get; internal set; }
        public TraceDiscriminator TraceDiscriminator { get; internal set; }
        /// <summary>
        /// Filled by Initialize; each debug port reached from a device's Obs node gets one session
        /// listing every device node behind it.
        /// </summary>
        public Dictionary<PNodeDebugPort, TraceObsBucketizerSession> DictObsDebugPortSession;
        /// <summary>
        /// Filled only by GetUncoreforPackage, under its own lock.
        /// </summary>
        public Dictionary<LNode, LNode> DictPackageUncore; 
        public bool WCDataStreamMode;
        public int WCDataStreamSize;

        internal ITraceServiceConfiguration _traceServiceConfiguration;
        public TraceSessionManager()
        {
            DictTraceProcessorStatus = new Dictionary<PNode, TraceCollectionStatus>();
            DictOutputStream = new Dictionary<LNode, IDataStream>();
            DictInputStream = new Dictionary<LNode, IDataStream>();
            DictObsDebugPortSession = new Dictionary<PNodeDebugPort, TraceObsBucketizerSession>();
            DictPackageUncore = new Dictionary<LNode, LNode>();
        }

        /// <summary>
        /// Returns false with a null status when a package has no qualifying uncore or when the
        /// trace source is not one of the five handled below. The uncore lookup takes the
        /// DictPackageUncore lock while this one is held, so code holding that lock must not wait
        /// for DictTraceProcessorStatus.
        /// </summary>
        public bool GetCollectionStatus(LNode deviceNode, out TraceCollectionStatus traceCollectionStatus)
        {
            bool res = false;
            traceCollectionStatus = null;
            LNode lookupNode = deviceNode;
            lock (this.DictTraceProcessorStatus)
            {
                if (lookupNode is LNodePkg)
                {
                    lookupNode = GetUncoreforPackage(lookupNode);
                }

                if (lookupNode != null)
                {
                    // The status key depends on the trace source: the Obs node for DCI_IC and
                    // OBS_ACCUMULATED, the Jtag node for TARGET_MEMORY and JTAG, and the I2c node for IO_SPC.
                    switch (this.TraceSource)
                    {
                        case ETraceSource.DCI_IC:
                        case ETraceSource.OBS_ACCUMULATED:
                            res = this.DictTraceProcessorStatus.TryGetValue(lookupNode.Obs, out traceCollectionStatus);
                            break;
                        case ETraceSource.TARGET_MEMORY:
                        case ETraceSource.JTAG:
                            res = this.DictTraceProcessorStatus.TryGetValue(lookupNode.Jtag, out traceCollectionStatus);
                            break;
                        case ETraceSource.IO_SPC:
                            res = this.DictTraceProcessorStatus.TryGetValue(lookupNode.I2c, out traceCollectionStatus);
                            break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Unlike GetCollectionStatus, resolves the uncore before taking the status lock.
        /// Dictionary.Add throws ArgumentException if the key node already has a status. A package
        /// with no qualifying uncore, or an unhandled trace source, is skipped without notice.
        /// </summary>
        public void AddCollectionStatus(LNode deviceNode, TraceCollectionStatus traceCollectionStatus)
        {
            LNode lookupNode = deviceNode;
            if (lookupNode is LNodePkg)
            {
                lookupNode = GetUncoreforPackage(lookupNode);
            }
            if (lookupNode != null)
            {
                lock (this.DictTraceProcessorStatus)
                {
                    switch (this.TraceSource)
                    {
                        case ETraceSource.DCI_IC:
                        case ETraceSource.OBS_ACCUMULATED:
                            this.DictTraceProcessorStatus.Add(lookupNode.Obs, traceCollectionStatus);
                            break;
                        case ETraceSource.TARGET_MEMORY:
                        case ETraceSource.JTAG:
                            this.DictTraceProcessorStatus.Add(lookupNode.Jtag, traceCollectionStatus);
                            break;
                        case ETraceSource.IO_SPC:
                            this.DictTraceProcessorStatus.Add(lookupNode.I2c, traceCollectionStatus);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once when saving was off and no thread exists. Otherwise it checks once a
        /// second, up to 60 times, and throws TraceDataSourceFileException if the file thread is
        /// still running after about 60 seconds.
        /// </summary>
        public void waitArchiveReadiness()
        {
            int count = 0;
            if (this._threadSessionFiles != null)
            {
                //Wait for the file process to finish
                while (this._threadSessionFiles.IsAlive && count < 60)
                {
                    count++;
                    Thread.Sleep(1000);
                }
                if (this._threadSessionFiles.IsAlive)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("Failed to save the session information for {0} protocol", this.TraceProtocol.ToString());
                    }

                    throw new TraceDataSourceFileException(string.Format("Failed to save the session information for {0} protocol", this.TraceProtocol.ToString()));

                }
            }
        }

        public bool isSessionClosed()
        {
            return _closeSession;
        }

        /// <summary>
        /// Can be called again on the same instance, because the streams, processor maps and debug
        /// port sessions are cleared or recreated here.
        /// </summary>
        public void Initialize(
                IServiceRegistry serviceRegistry,
                LNode[] deviceNodeList,
                Protocol.ETraceProtocolType traceProtocol,
                ETraceSource traceSource,
                TraceDiscriminator traceDiscriminator,
                bool liveTrace,
                bool saveCollectedData)
        {
            
             
            this.ServiceRegistry = serviceRegistry;
            this.IsLiveTrace = liveTrace;
            this.DeviceNodeList = deviceNodeList;
            this.TraceSource = traceSource;
            this.TraceProtocol = traceProtocol;
            // Configuration comes from the first device node only, so an empty deviceNodeList
            // throws IndexOutOfRangeException here.
            _traceServiceConfiguration = ServiceConfig.TraceServiceConfigurationFactory.GetTraceServiceConfiguration(deviceNodeList[0], serviceRegistry);

            _tdefs = this.ServiceRegistry.GetService<IServiceTargetDefinitions>();
             

            int dataThreshold = 0;//Value = 0 will let DataStream to pickup the back storage threshold from local.config 
            // Convert.ToInt32 turns a null setting into 0 and throws FormatException on text that
            // is not a number.
            if (Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("DataStreamThreshold")) != 0)
            {
                dataThreshold = Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("DataStreamThreshold"));

            }

            // Any value other than "0", a missing (null) one included, turns write-combining mode
            // on; BackingStoreMode below follows the same rule.
            this.WCDataStreamMode = ((_traceServiceConfiguration.GetServiceConfig("WriteCombiningMode") == "0") ? false : true);

            this.WCDataStreamSize = Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("WriteCombiningBufferLen"));

            bool BackingStoreMode = ((_traceServiceConfiguration.GetServiceConfig("BackingStoreMode") == "0") ? false : true);

            int BackingStoreThreshold = Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("BackingStoreThreshold"));

            DictOutputStream.Clear();
            DictInputStream.Clear();
            IDataStream outputStream = null;
            IDataStream inputStream = null;
            foreach (LNode item in deviceNodeList)
            {
                // A new stream pair is made for the first node and for each package node; any
                // other node reuses the most recent pair. For example, the list [package A,
                // non-package X, package B, non-package Y] gives X the streams of A and Y the
                // streams of B.
                if ((item is LNodePkg) || (outputStream == null))
                {
                    if (this.WCDataStreamMode)
                    {
                        if (BackingStoreMode)
                        {
                            outputStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions()
                            {
                                Name = string.Format("TraceSessionMgr OutputStream for {0}",item.Name),
                                WcSize = this.WCDataStreamSize,
                                MaxDataAvailableSize = (dataThreshold == 0) ? (long?)null : (long)dataThreshold,
                                BackingStoreThreshold = (long)BackingStoreThreshold

                            });
                            //Input stream doesn't have back storage cache for now.
                            inputStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions()
                            {
                                Name = string.Format("TraceSessionMgr InputStream for {0}", item.Name),
                                WcSize = this.WCDataStreamSize
                            });
                        }
                        else
                        {
                            outputStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions()
                            {
                                Name = string.Format("TraceSessionMgr OutputStream for {0}", item.Name),
                                WcSize = this.WCDataStreamSize,
                                MaxDataAvailableSize = (dataThreshold == 0) ? (long?)null : (long)dataThreshold,
                            });
                            inputStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions()
                            {
                                Name = string.Format("TraceSessionMgr InputStream for {0}", item.Name),
                                WcSize = this.WCDataStreamSize
                            });
                        }
                    }
                    else
                    {
                        outputStream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions()
                            {
                                Name = string.Format("TraceSessionMgr OutputStream for {0}", item.Name),
                                MaxDataAvailableSize = (dataThreshold == 0) ? (long?)null : (long)dataThreshold,
                            }
                        );
                        inputStream = DataStreamFactory.Create(string.Format("TraceSessionMgr InputStream for {0}", item.Name));

                    }
                }
                // Add throws ArgumentException if the same node appears twice in deviceNodeList.
                DictOutputStream.Add(item, outputStream);
                DictInputStream.Add(item, inputStream);

            }
             
            // The session is marked in progress before the processor maps and debug port sessions
            // are reset below.
            this.SessionStatus = Common.ETraceStatus.INPROGRESS;
            this.TraceDiscriminator = traceDiscriminator;
            this._disposed = false;
            this._closeSession = false;
            this. device_TargetMemory = null;
            // The two maps are created together on the first call, so checking one of them is
            // enough.
            if (this.DictTraceProcessor != null)
            {
                this.DictTraceProcessor.Clear();
                this.DictSourceRef.Clear();
            }
            else
            {
                this.DictTraceProcessor = new Dictionary<LNode, ITraceProcessor>();
                this.DictSourceRef = new Dictionary<PNode, LNode>();
            }

            this.SaveCollectedFile = saveCollectedData;
            
            DictObsDebugPortSession.Clear();
            foreach (var item in deviceNodeList)
            {
                // Devices are grouped by the debug port found as an ancestor of their Obs node, so
                // devices behind one port share a single session.
                PNodeDebugPort debugPort = item.Obs.FindAncestor<PNodeDebugPort>();
                TraceObsBucketizerSession obsSession = new TraceObsBucketizerSession();
                if (!DictObsDebugPortSession.TryGetValue(debugPort, out obsSession))
                {
                    obsSession = new TraceObsBucketizerSession();
                    obsSession.SiblingNodes = new List<LNode>();
                    // Every new port session starts as NO_COLLECTION_STARTED, which isObsPortInUse
                    // treats as free.
                    obsSession.Status = Common.ETraceStatus.NO_COLLECTION_STARTED; // if the Status value changes, "IsObsPortInUse" needs update.
                    obsSession.SiblingNodeStatus = new bool[MAX_PACKAGE_PER_DEBUGPORT];
                    DictObsDebugPortSession.Add(debugPort, obsSession);
                }
                obsSession.SiblingNodes.Add(item);

                LNodePkg pkg = item as LNodePkg;
                if (pkg != null)
                {
                    // Flags the package's slot so the port session records which package IDs sit
                    // behind it.
                    obsSession.SiblingNodeStatus[pkg.PackageId] = true;
                }
            }

            //Check whether the file saving process has been enabled
            //Create a background thread to process all trace received for a specific session
            if (saveCollectedData)
            {
                //The SessionPath is the session-based location for all information files created during the trace process
                this.SessionPath = Path.GetTempPath() + Guid.NewGuid().ToString("N");
                // The directory must exist before the thread starts, since the thread gets this
                // manager and can read SessionPath from it.
                Directory.CreateDirectory(SessionPath);
                this._threadSessionFiles = new Thread(new ParameterizedThreadStart(TraceTdfFileManager.CreateSessionFiles));
                // As a background thread it does not keep the process alive at exit.
                this._threadSessionFiles.IsBackground = true;
                this._threadSessionFiles.Start(this);
            }

        }


        /// <summary>
        /// Returns a new array, so callers cannot change the session's list; an unknown port gives
        /// an empty array.
        /// </summary>
        public LNode[] GetSibingLNodeList(PNodeDebugPort dbgPort)
        {
            TraceObsBucketizerSession oSession;
            return DictObsDebugPortSession.TryGetValue(dbgPort, out oSession) ? oSession.SiblingNodes.ToArray() : new LNode[0];
        }

        /// <summary>
        /// A port counts as in use only while its session is INPROGRESS or COMPLETED; an unknown
        /// port counts as free.
        /// </summary>
        public bool isObsPortInUse(PNodeDebugPort dbgPort)
        {
            bool result = false;
            TraceObsBucketizerSession oSession;
            if (DictObsDebugPortSession.TryGetValue(dbgPort, out oSession) &&
                (oSession.Status == Common.ETraceStatus.INPROGRESS || oSession.Status == Common.ETraceStatus.COMPLETED))
            {
                result = true;
            }
            return result;
        }


        /// <summary>
        /// Sets only what the node lookups need. It creates no streams or port sessions and starts
        /// no thread, but GetUncoreforPackage and the status methods work after it.
        /// </summary>
        public void DryInitialize(IServiceRegistry serviceRegistry, LNode[] deviceList, ETraceProtocolType traceProtocol, ETraceSource traceSource)
        {
            this.DeviceNodeList = deviceList;
            this.TraceProtocol = traceProtocol;
            this.TraceSource = traceSource;
            this._tdefs = serviceRegistry.GetService<IServiceTargetDefinitions>();
        }
        
        /// <summary>
        /// Returns the first enabled uncore below the node whose device type defines the processor
        /// factory table. Only hits are cached, under the cache's own lock. A package with no such
        /// uncore is searched again on every call and yields null.
        /// </summary>
        public LNode GetUncoreforPackage(LNode node)
        {
            LNode uncNode = null;
            lock (DictPackageUncore)
            {
                if (DictPackageUncore.TryGetValue(node, out uncNode) == false)
                { 
                    // The first matching uncore in FindDescendants order wins and is cached, so
                    // later calls for that package return the same uncore.
                    foreach (LNodeUncore uncore in node.FindDescendants<LNodeUncore>(EEnabledType.Enabled))
                    {
                        if (_tdefs.GetTableNames(uncore.DeviceType).Contains(PROCESSER_FACTORY))
                        {
                            uncNode = uncore;
                            DictPackageUncore.Add(node, uncore);
                            break;
                        }
                    }
                }
            }
            
            return uncNode;
        }

        /// <summary>
        /// GC.SuppressFinalize has no finalizer to skip here, but it keeps the usual dispose
        /// pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does any work; _closeSession is set before the wait in
        /// ClearSessionFiles, so isSessionClosed already returns true while the file thread is
        /// being awaited.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    this._closeSession = true;
                    this.ClearSessionFiles();
                }
                _disposed = true;
            }
        }


        /// <summary>
        /// Waits for the file thread the same way as waitArchiveReadiness, up to about 60 seconds,
        /// but goes on to delete without throwing if the thread is still running. Directory.Delete
        /// removes the whole session tree and throws an IOException if a file in it is still in
        /// use.
        /// </summary>
        public void ClearSessionFiles()
        {
            //Wait for the file process to finish
            if (_threadSessionFiles != null)
            {
                int count = 0;
                while (_threadSessionFiles.IsAlive && count < 60)
                {
                    count++;
                    Thread.Sleep(1000);
                }
            }
            //Clean all session files
            if ((null != SessionPath) && Directory.Exists(SessionPath))
            {
                Directory.Delete(SessionPath, true);
            }

            // Drops the configuration manager reference, so the manager needs a new one assigned
            // before it is used again.
            ConfigurationManager = null;
            Thread.Sleep(1500);
        }


    }
}
