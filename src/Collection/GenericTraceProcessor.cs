/*
 * Provides the shared base for trace processors that collect trace data for one device, either
 * live from a running job or offline from a trace file reader. The device constructor binds the
 * processor to a session: it looks up the output stream and the collection status, and it
 * subscribes to reset and power-loss events. Callers run InitializeLiveTrace or
 * InitializeOfflineTrace before the matching Process method, because _SetConfigurations reads the
 * service configuration and target definitions, picks the stream and file modes, and opens the
 * output files. Derived classes supply the worker thread bodies and use the protected helpers to
 * write data, rotate a size-limited capture file, publish status and release resources in
 * _CleanUp.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using log4net;
using Intel.Composite.Interface;
using Intel.DAL.Common.Utils;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Job;

using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Utils;

using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Builders.TargetHooks;
using Intel.DAL.Builders.DfxHooks;

using Ionic.Zip;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    public abstract class GenericTraceProcessor : ITraceProcessor
    {
        #region Constants
        protected const int OBS_FLUSH_THRESHOLD = 0x20000;
        /// <summary>
        /// Configuration keys are matched as substrings of each entry's "key" tag in
        /// _SetConfigurations, so any key that contains one of these strings is accepted.
        /// </summary>
        protected const string COLLECTION_CONFIGURATION = "CollectionConfiguration";
        protected const string SOURCEID_START_BIT = "SourceId_Startbit";
        protected const string SOURCEID_LENGTH = "SourceId_Length";
        protected const string SOURCEID_OFFSET = "SourceId_Offset";

        #endregion

        #region Protected Data Members
        private static readonly ILog _logger = LogManager.GetLogger(typeof(GenericTraceProcessor));

        // Trace Validator to help verify TID and byte counts
        protected ITraceHeaderValidator _headerValidator;
        // Characteristics of a device
        protected string _deviceType = null;
        protected ETraceSource _traceChannel = ETraceSource.DCI_IC;
        protected ETraceProtocolType _traceProtocol;
        // Stream to which data will be written continously after being processed
        protected IDataStream _outputStream;
        // Stream to which data will be written continously after being processed
        protected IDataStream _dataStream;

        // Thread through which the background processing will occur
        protected Thread _threadHandle;

        // Offline support
        protected ITraceFileReader _fileReader;
        // Collection status for this processor
        protected TraceCollectionStatus _processorStatus;
        /// <summary>
        /// Set in the constructor and reset on every StopProcessing call. ForceStop makes
        /// StopProcessing wait for _threadHandle to finish.
        /// </summary>
        protected ECollectionStopMode _stopProcessingMode;
        // Indicator to stop processing
        protected bool _stopProcessing;
        protected TraceDiscriminator _traceDiscriminator;
        protected IServiceRegistry _serviceRegistry;
        // Event for updating status
        protected TraceCollectionStatusEvent _statusEvent;
        protected TargetResetEvent _resetEvent;
        protected TargetPowerLossEvent _pwrLossEvent;
        // Host block for Processor debugging
        protected LNode _deviceNode;
        protected LNode _deviceUncore;
        // contains list of all non-IP package devices
        protected LNode[] _DeviceNodeList;
        // Buffers for realtime data writing to data stream
        protected uint[] _outputBuffer;
        protected int _outputCnt;
        protected IExecutionReceipt _executionReceipt;
        protected TraceSessionManager _sessionManager;
        // Used to get Trace Service Configuration from Platform Service Configuration file.
        protected ITraceServiceConfiguration _traceServiceConfiguration;
        protected IServiceTargetDefinitions _tdefs;
        // User logger used to log who the user is
        protected readonly ILog _userlogger;

        // Processor configurations
        protected bool _headerValidationEnabled; // Header validation needs to be enabled when data needs to be trimmed with respect to byte count and possible number of bad TIDs.
        protected bool _saveCapturedData;
        protected string _captureFileName;
        protected bool _bDataStreamMode;
        protected bool _bFileMode;
        protected bool _bOfflineMode;
        /// <summary>
        /// Only CIRCULAR_BUFFER_MODE_CONTINUOUS, together with a nonzero _collectionLimit, turns on
        /// capture-file rotation in _WriteToCaptureFileStream and the merge in
        /// _CloseCaptureFileStream.
        /// </summary>
        protected ECircularBufferMode _eCircularBufferMode;
        /// <summary>
        /// Rounded down in place to a multiple of the packet size on each _WriteToCaptureFileStream
        /// call. For example, 100 with 16-byte packets becomes 96.
        /// </summary>
        protected uint _collectionLimit; // in Bytes
        protected bool _bWriteCombining;
        // Source Id parsing variables
        protected ushort _sourceId_Startbit;
        /// <summary>
        /// Filled from the CollectionConfiguration entries of the TraceProcessorFactory table, not
        /// from the service configuration.
        /// </summary>
        protected ushort _sourceId_Length;
        /// <summary>
        /// Has the low _sourceId_Length bits set. It is computed when the length entry is parsed.
        /// </summary>
        protected ushort _sourceId_Mask;
        protected ushort _sourceId_Offset;

        // Collection File handling for raw asm file
        protected System.IO.FileStream _fileStream;
        // Collection File handling for live Capture
        protected System.IO.FileStream _captureFileStream;

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor to be used at least when processing trace from an asm file in offline mode is needed.
        /// It is not dependent on a device or a session so can be used by instantiating the object directly from
        /// the service layer.
        /// </summary>
        public GenericTraceProcessor()
        {
            // Creating the "TraceUser" repository can throw log4net's LogException, for example
            // when it already exists. The catch lets construction go on either way, so the logger
            // below is always fetched from that repository.
            try
            {
                LogManager.CreateRepository("TraceUser");
            }
            catch (log4net.Core.LogException)
            {
                Thread.Sleep(0);
            }

            _userlogger = LogManager.GetLogger("TraceUser", "Trace.Collection");
        }
        /// <summary>
        /// Constructor to initialize values in the base class.  Sets up the entities that are device specific.
        /// </summary>
        public GenericTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager, ILog logger)
        {
            // Supports single logger shared by many processors
            _userlogger = logger;

            // The first enabled uncore is taken, so a device with no enabled uncore makes the
            // indexer throw here. _SetConfigurations later replaces this value with the
            // package-level uncore.
            _deviceNode = deviceNode;
            _deviceUncore = _deviceNode.FindRelatedLNodeUncores(EEnabledType.Enabled)[0];
            _sessionManager = sessionManager;
            _DeviceNodeList = sessionManager.DeviceNodeList;
            _deviceType = deviceNode.DeviceType;
            _traceChannel = sessionManager.TraceSource;
            _traceProtocol = sessionManager.TraceProtocol;
            _traceServiceConfiguration = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(deviceNode, _serviceRegistry);

            // TryGetValue leaves _outputStream null when the session has no stream registered for
            // this device. In that case _WriteOutputDataStream and _CleanUp would use a null
            // stream.
            sessionManager.DictOutputStream.TryGetValue(deviceNode, out _outputStream);
            try
            {
                // Any nonzero value means offline mode. If parsing fails, the exception is only
                // logged and the field keeps its default of false. _SetConfigurations parses the
                // same key again without a catch.
                _bOfflineMode = Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("LiveCollectionOnly")) == 0 ? false : true;
            }
            catch (Exception)
            {
                _logger.DebugFormat("Exception thrown converting Configuration string to Integer ");
            }
            // An existing status for this device is reused and reset, so repeated processors for
            // the same device share one status object. Otherwise a NOT_STARTED status is created
            // and registered with the session.
            if (!sessionManager.GetCollectionStatus(deviceNode, out _processorStatus))
            {
                _processorStatus = new TraceCollectionStatus(_sessionManager, deviceNode, ETraceStatus.NOT_STARTED,
                    null, "Collection not started", 0, 0);
                sessionManager.AddCollectionStatus(deviceNode, _processorStatus);
            }
            else if (null != _processorStatus)
            {
                _processorStatus.ResetStatus();
            }

            _serviceRegistry = sessionManager.ServiceRegistry;
            _traceDiscriminator = sessionManager.TraceDiscriminator;
            // Publishing event
            IEventBroker eventBroker = _serviceRegistry.GetService<IEventBroker>();

            // ForceCollectionToStop selects ForceStop, in which StopProcessing blocks until the
            // worker thread exits. Otherwise WaitStop returns without waiting.
            _stopProcessingMode = _traceServiceConfiguration.ForceCollectionToStop ? ECollectionStopMode.ForceStop : ECollectionStopMode.WaitStop;
            // A discriminator scopes the status event to one trace session instance. Without one,
            // the global TraceCollectionStatusEvent is used.
            if (_traceDiscriminator != null)
            {
                _statusEvent = eventBroker.GetEventByDiscriminatorInstance<TraceCollectionStatusEvent, TraceDiscriminator>(_traceDiscriminator);
                _logger.ErrorFormat("Getting discriminator event : desc = {0}", _traceDiscriminator.UniqueID);
            }
            else
            {
                _statusEvent = eventBroker.GetEvent<TraceCollectionStatusEvent>();
            }

            _resetEvent = eventBroker.GetEvent<TargetResetEvent>();
            // Reset and power-loss events both go to _TopoEventHandler, which stops a collection
            // that has not finished.
            _resetEvent.Subscribe(this._TopoEventHandler);
            _pwrLossEvent = eventBroker.GetEvent<TargetPowerLossEvent>();
            _pwrLossEvent.Subscribe(this._TopoEventHandler);

            // Publish on construction
            this._PublishEvent();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Must run before ProcessLiveTrace. It clears the stop flag left by an earlier run and
        /// stores the job receipt that StopProcessing and _CleanUp cancel. It then reads all
        /// configuration and opens the output files.
        /// </summary>
        public void InitializeLiveTrace( IExecutionReceipt receipt, IDataStream dataStream, bool saveCapturedData, string captureFileName)
        {
            this._stopProcessing = false;
            this._dataStream = dataStream;
            _saveCapturedData = saveCapturedData;
            _captureFileName = captureFileName;
            _executionReceipt = receipt;

            // Parsing configuration for base class and dispatch till leaf class
            _SetConfigurations();
        }

        /// <summary>
        /// Must run before ProcessOfflineTrace. Unlike the live path, no execution receipt is
        /// stored here.
        /// </summary>
        public void InitializeOfflineTrace( ITraceFileReader fileReader, bool saveCapturedData, string captureFileName)
        {
            this._stopProcessing = false;
            this._fileReader = fileReader;
            _saveCapturedData = saveCapturedData;
            _captureFileName = captureFileName;

            // Parsing configuration for base class and dispatch till leaf class
            _SetConfigurations();
            // Set after _SetConfigurations so that offline processing still writes to the output
            // stream, even though _SetConfigurations turns stream mode off when LiveCollectionOnly
            // is set.
            _bDataStreamMode = true;
        }
        // This function call returns the collection status for the processor
        public virtual ITraceCollectionStatus GetProcessorStatus()
        {
            return _processorStatus;
        }

        public IDataStream GetUnderlyingStream()
        {
            return _outputStream;
        }

        /// <summary>
        /// Sets the stop flag, cancels the collection job if it is still running or queued, and
        /// reads the stop mode from the configuration again. In ForceStop mode it polls every
        /// millisecond until the worker thread is no longer alive. In WaitStop mode it returns at
        /// once.
        /// </summary>
        public virtual void StopProcessing()
        {
            _stopProcessing = true;
            _stopProcessingMode = _traceServiceConfiguration.ForceCollectionToStop ? ECollectionStopMode.ForceStop : ECollectionStopMode.WaitStop;
            if (null != _executionReceipt)
            {
                if (_executionReceipt.Status == EExecutionStatus.RUNNING ||
                    _executionReceipt.Status == EExecutionStatus.QUEUED)
                {
                    _executionReceipt.CancelJob();
                }
                _logger.DebugFormat("StopProcessing:: protocol : {0} source {1} executionReceipt status :: {2}", _traceProtocol, _traceChannel, _executionReceipt.Status);
            }

            if (null != _threadHandle && ECollectionStopMode.ForceStop == _stopProcessingMode)
            {
                _logger.Info("Going for wait for thread to exit");
                while (_threadHandle.IsAlive)
                {
                    Thread.Sleep(1);
                }
                _logger.Info("Thread exited");
            }
        }
        /// <summary>
        /// Runs the derived class's live loop on a background thread, so the thread does not keep
        /// the process alive. The handle is kept for StopProcessing.
        /// </summary>
        public virtual void ProcessLiveTrace()
        {
            _threadHandle = new Thread(new ThreadStart(_ProcessLiveTraceThread));
            _threadHandle.IsBackground = true;
            _threadHandle.Start();
        }

        public virtual void ProcessOfflineTrace()
        {
            _threadHandle = new Thread(new ThreadStart(_ProcessOfflineTraceThread));
            _threadHandle.IsBackground = true;
            _threadHandle.Start();
        }

        protected abstract void _ProcessLiveTraceThread();
        protected abstract void _ProcessOfflineTraceThread();

        // This call to attach traceHeaderValidator
        public void AttachValidator(ITraceHeaderValidator headerValidator)
        {
            _headerValidator = headerValidator;
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Reads every collection setting in a fixed order. It gets the target definitions service
        /// if needed and resolves the package-level uncore. It parses the source-id fields from the
        /// TraceProcessorFactory table, derives the stream and file modes, and then creates the raw
        /// and capture files. A missing registry or a failed table lookup raises TraceException.
        /// Convert calls on missing or malformed values throw from here.
        /// </summary>
        protected void _SetConfigurations ()
        {
            // Configuration File Reading
            _headerValidationEnabled = (Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("HeaderValidation_Mode")) == 0) ? false : true;

            // Parsed as a number and cast to the enum. Values other than StreamOnly and
            // FileAndStream fall to the file-only branch below.
            ECollectionMode mode = (ECollectionMode)Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("ECollectionMode"));
            _bWriteCombining = (Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("WriteCombiningMode")) == 0) ? false : true;
            _bWriteCombining = false; // due to buffer overflow in vTune - 19.03 do not do any write combining
            if (_tdefs == null)
            {
                if (_serviceRegistry == null)
                {
                    throw new TraceException("Cannot get Target Definitions service.Service registry was null");
                }
                _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
            }
            // Parse the CollectionConfiguration from the pack.spec and get the data configurations

            // Change the device uncore to chip ID, if the device node is a package node. To get trace parameters set at the chip level other than processor level
            _deviceUncore = _sessionManager.GetUncoreforPackage(_deviceNode);

            IStateNavIterator traceprocessordefns = null;

            string key, value;

            try
            {

                // The table is looked up on the uncore that GetUncoreforPackage returned, so
                // settings defined at the chip level apply to package nodes.
                traceprocessordefns = _tdefs.GetTables(_deviceUncore, "TraceProcessorFactory");
            }
            catch (Exception ex)
            {
                throw new TraceException(String.Format("Exception while obtaining Target definitions for TraceProcessorFactory:{0} ", ex));
            }
            if (_deviceUncore != null && traceprocessordefns == null)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Info("TraceProcessor Definition is missing for the given Package!!!");
                }
                throw new TraceException(String.Format("Noa Collection do not find TraceProcessorFactory for device {0} ", _deviceUncore.DeviceType));
            }

            // Only the first table returned is used. Its child nodes are scanned for any whose
            // name contains CollectionConfiguration.
            traceprocessordefns.MoveNext();
            IStateNavIterator iter = traceprocessordefns.Current.GetNextGenNodes();
            IStateNavIterator iterConfigurations = null;

            while (iter.MoveNext())
            {
                if (iter.Current.Name.Contains(COLLECTION_CONFIGURATION))
                {
                    iterConfigurations = iter.Current.GetNextGenNodes();
                    while (iterConfigurations.MoveNext())
                    {
                        // Each configuration entry is a key/value tag pair. Entries whose key
                        // matches none of the three source-id constants are skipped. When a key
                        // appears more than once, the last value read wins.
                        iterConfigurations.Current.TryGetTagValue("key", out key);
                        if (key.Contains(GenericTraceProcessor.SOURCEID_START_BIT))
                        {
                            iterConfigurations.Current.TryGetTagValue("value", out value);
                            _sourceId_Startbit = Convert.ToUInt16(value);
                        }
                        else if (key.Contains(GenericTraceProcessor.SOURCEID_LENGTH))
                        {
                            iterConfigurations.Current.TryGetTagValue("value", out value);
                            _sourceId_Length = Convert.ToUInt16(value);
                            // The ushort cast keeps the low 16 bits of the complement. For a
                            // length of 4, 0xFFFF << 4 = 0xFFFF0, and its complement truncates to
                            // 0x000F. A length of 16 gives 0xFFFF, and a length of 0 gives 0.
                            _sourceId_Mask = (ushort)~(0x0FFFF << _sourceId_Length);
                        }
                        else if (key.Contains(GenericTraceProcessor.SOURCEID_OFFSET))
                        {
                            iterConfigurations.Current.TryGetTagValue("value", out value);
                            _sourceId_Offset = Convert.ToUInt16(value);
                        }
                    }
                }
            }

            // Parse the serviceconfig xml for data streaming and or output file dump mode and extract important information from it
            if( mode == ECollectionMode.StreamOnly)
            {
                _bDataStreamMode = true;
                _bFileMode = false;
            }
            else if (mode == ECollectionMode.FileAndStream)
            {
                _bDataStreamMode = true;
                _bFileMode = true;
            }
            else
            {
                _bDataStreamMode = false;
                _bFileMode = true;
            }

            // Read again here, and it overrides any value set by the constructor.
            _bOfflineMode = (Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("LiveCollectionOnly")) == 0) ? false : true;
            _collectionLimit = Convert.ToUInt32(_traceServiceConfiguration.GetServiceConfig("LiveCollectionLimit"));

            // get circular information
            _eCircularBufferMode = _traceServiceConfiguration.TraceCollectionCfg.CircularBufferMode;

            // Get writeCombining buffer length
            if(_bWriteCombining)
            {
                _outputBuffer = new uint[ Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("WriteCombiningBufferLen")) ];
            }

            // if offline mode then disable datastream mode
            if (_bOfflineMode)
            {
                // Offline mode means data goes only to the file during live collection.
                // InitializeOfflineTrace turns stream mode back on afterwards.
                _bDataStreamMode = false;
            }

            // Open file for writing
            if(_bFileMode)
            {
                string filepath = _traceServiceConfiguration.GetServiceConfig("RawCollectionFilePath");
                // The directory value is joined without adding a separator, so the configured path
                // must end with one. The name is device type, trace source and protocol, joined by
                // underscores, with a .bin extension.
                string autoGenFilename = filepath + _deviceType + "_" + _traceChannel + "_" + _traceProtocol + ".bin";

                // FileMode.Create replaces any file left by an earlier run with the same device,
                // source and protocol.
                _fileStream = new FileStream(autoGenFilename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            }

            if(_saveCapturedData)
            {
                _captureFileStream = new FileStream(_captureFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            }
        }
        /// <summary>
        /// Swaps the byte order of each 32-bit word in place. For example, 0x11223344 gives 0x11 |
        /// 0x2200 | 0x44000000 | 0x330000 = 0x44332211.
        /// </summary>
        protected void _ReverseDWBytes(uint[] dwords)
        {
            for (int i = 0; i < dwords.Length; i++)
            {
                dwords[i] = (dwords[i] >> 24) | ((dwords[i] >> 8) & 0xFF00) | (dwords[i] << 24) | ((dwords[i] << 8) & 0xFF0000);
            }
        }

        /// <summary>
        /// Writes only whole packets: trailing bytes of byteArray that do not fill a packet are
        /// dropped. In continuous circular mode with a limit, the capture file holds at most
        /// _collectionLimit bytes. When it fills, it is renamed to the _1.bin file and a new file
        /// is started. bytesWrittenToCaptureFile is the caller's running count for the current
        /// file.
        /// </summary>
        protected void _WriteToCaptureFileStream(int PacketSize, byte[] byteArray, ref uint bytesWrittenToCaptureFile)
        {
            // With 16-byte packets, a 50-byte array has a remainder of 2, so 48 bytes are written.
            int remainder = byteArray.Length % PacketSize;
            uint modulo = _collectionLimit % (uint)PacketSize;
            if (modulo != 0)
            {
                _collectionLimit -= modulo;
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("Changing Offline limit to " + _collectionLimit);
                }
            }
            if (_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && _collectionLimit > 0)
            {
                // The aligned data alone is larger than the limit. Only its last _collectionLimit
                // bytes are kept; they become the _1.bin file, and an empty current file is
                // opened. For example, with a limit of 96 and 192 aligned bytes, start is 96, so
                // bytes 96 to 191 are kept and the counter is reset to 0.
                if (byteArray.Length - remainder > _collectionLimit)
                {
                    _captureFileStream.Close();
                    _captureFileStream = new FileStream(_captureFileName, FileMode.Create, FileAccess.Write);
                    long start = byteArray.Length - remainder - _collectionLimit;
                    _captureFileStream.Write(byteArray, (int)start, (int)_collectionLimit);
                    _captureFileStream.Close();
                    if (File.Exists(_captureFileName + "_1.bin"))
                        File.Delete(_captureFileName + "_1.bin");
                    File.Move(_captureFileName, _captureFileName + "_1.bin");
                    _captureFileStream = new FileStream(_captureFileName, FileMode.Create, FileAccess.Write);
                    bytesWrittenToCaptureFile = 0;
                    return;
                }
                // The chunk would overflow the current file. It is topped up to exactly the limit,
                // rotated to _1.bin, and the rest starts the new file. For example, with a limit
                // of 96, 80 bytes already written and 48 new bytes: 16 bytes complete the file, 32
                // bytes go into the new one, and the counter becomes 32.
                if ((byteArray.Length - remainder) + bytesWrittenToCaptureFile > _collectionLimit)
                {
                    int start = (int)(_collectionLimit - bytesWrittenToCaptureFile);
                    _captureFileStream.Write(byteArray, 0, start);
                    _captureFileStream.Close();
                    if (File.Exists(_captureFileName + "_1.bin"))
                        File.Delete(_captureFileName + "_1.bin");
                    File.Move(_captureFileName, _captureFileName + "_1.bin");
                    _captureFileStream = new FileStream(_captureFileName, FileMode.Create, FileAccess.Write);
                    _captureFileStream.Write(byteArray, start, (int)(byteArray.Length - remainder) - start);
                    bytesWrittenToCaptureFile = (uint)(byteArray.Length - remainder) - (uint)start;
                    return;
                }
                _captureFileStream.Write(byteArray, 0, byteArray.Length - remainder);
                bytesWrittenToCaptureFile += (uint)(byteArray.Length - remainder);
                return;
            }
            // In non-circular modes, or when the limit is 0, the capture file grows without bound,
            // and the counter is left unchanged.
            _captureFileStream.Write(byteArray, 0, byteArray.Length - remainder);
        }
        /// <summary>
        /// Does nothing unless stream mode is on. On each write, the status counts the number of
        /// words passed in.
        /// </summary>
        protected void _WriteOutputDataStream(uint[] dataArray, int length)
        {
            if (_bDataStreamMode)
            {
                _outputStream.Write(dataArray, length);
                this._processorStatus.DWordsWrittenToOutputStream += length;
            }
        }
        protected void _UpdateCollectionStatusError(string strErrorInformation)
        {
            this._processorStatus.SetCollectionStatusError(strErrorInformation);
            this._PublishEvent();
        }
        protected void _UpdateCollectionStatusNoError(ETraceStatus newTraceStatus)
        {
            this._processorStatus.SetCollectionStatusNoError(newTraceStatus);
            this._PublishEvent();
        }
        protected void _UpdateInformation(string information)
        {
            this._processorStatus.SetInformation(information);
            if (_userlogger.IsInfoEnabled)
            {
                this._userlogger.InfoFormat(information);
            }
            this._PublishEvent();
        }
        /// <summary>
        /// Sends a separate status copy for every session device that shares this processor's
        /// transport connection. Package nodes are first mapped to their uncore. The match compares
        /// the JTAG link for TARGET_MEMORY, I2C for IO_SPC, and OBS for DCI_IC and OBS_ACCUMULATED.
        /// Any other trace source publishes nothing. The copy carries the original list node, not
        /// the uncore.
        /// </summary>
        protected virtual void _PublishEvent()
        {
            foreach (LNode eachDeviceNode in this._DeviceNodeList)
            {
                LNode packOrCoreNode = eachDeviceNode;

                if (packOrCoreNode is LNodePkg)
                    packOrCoreNode = _sessionManager.GetUncoreforPackage(packOrCoreNode);

                bool correctDevice = false;
                if (packOrCoreNode != null)
                {
                    switch (this._traceChannel)
                    {
                        case ETraceSource.TARGET_MEMORY:
                            if (packOrCoreNode.Jtag.Equals(_processorStatus.Device.Jtag))
                                correctDevice = true;
                            break;
                        case ETraceSource.IO_SPC:
                            if (packOrCoreNode.I2c.Equals(this._processorStatus.Device.I2c))
                                correctDevice = true;
                            break;
                        case ETraceSource.DCI_IC:
                            if (packOrCoreNode.Obs.Equals(this._processorStatus.Device.Obs))
                                correctDevice = true;
                            break;
                        case ETraceSource.OBS_ACCUMULATED:
                            if (packOrCoreNode.Obs.Equals(this._processorStatus.Device.Obs))
                                correctDevice = true;
                            break;
                    }
                }

                if (correctDevice)
                {
                    // publish event
                    TraceCollectionStatus traceCollectionStatus = new TraceCollectionStatus(_sessionManager, eachDeviceNode, this._processorStatus.CollectionStatus,
                        this._processorStatus.ErrorInformation, this._processorStatus.Information, this._processorStatus.CollectedBytes, this._processorStatus.RemainingBytes);
                    this._statusEvent.Publish(traceCollectionStatus);
                }
            }
        }
        /// <summary>
        /// Handles target reset and power-loss events. A collection that has already ended or
        /// failed is left as it is. An active or not-yet-started one gets the event text as its
        /// message, unless an error is already set, and is then stopped. In ForceStop mode this
        /// blocks the event thread until the worker exits.
        /// </summary>
        protected void _TopoEventHandler(string eventInfo)
        {
            if ((_processorStatus.CollectionStatus == ETraceStatus.INPROGRESS) ||
                ( _processorStatus.CollectionStatus == ETraceStatus.NOT_STARTED ))
            {
                // The event text is recorded as the message unless an error string is already set.
                if (String.IsNullOrEmpty(_processorStatus.ErrorInformation))
                {
                    _processorStatus.SetCollectionMessage(eventInfo);
                }
                StopProcessing();
                _logger.DebugFormat("Event received : {0}: Stopping trace ...", eventInfo);
            }
        }
        /// <summary>
        /// Finishes a continuous circular capture so that the final file holds the newest data.
        /// This applies only when a rotation produced the _1.bin file and the current file is
        /// shorter than the limit. The current file becomes _2.bin, and the final file is built
        /// from the tail of _1.bin followed by _2.bin. Whole packets are kept and the total is
        /// capped at the limit. Both temporary files are deleted afterwards.
        /// </summary>
        protected void _CloseCaptureFileStream(int PacketSize)
        {
            if (_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS)
            {
                if (File.Exists(_captureFileName + "_1.bin"))
                {
                    if (_captureFileStream.Length < _collectionLimit)
                    {
                        _captureFileStream.Close();
                        if (File.Exists(_captureFileName + "_2.bin"))
                            File.Delete(_captureFileName + "_2.bin");
                        File.Move(_captureFileName, _captureFileName + "_2.bin");
                        FileStream file1 = new FileStream(_captureFileName + "_1.bin", FileMode.Open, FileAccess.Read);
                        FileStream file2 = new FileStream(_captureFileName + "_2.bin", FileMode.Open, FileAccess.Read);
                        _captureFileStream = new FileStream(_captureFileName, FileMode.Create, FileAccess.Write);
                        // The tail taken from _1.bin is the space left under the limit, rounded
                        // down to whole packets. For example, with a limit of 96, 16-byte packets
                        // and a 32-byte _2.bin, 64 bytes are read from the end of _1.bin and then
                        // all 32 bytes of _2.bin, giving 96 bytes.
                        int remaining = (int)_collectionLimit - (int)file2.Length;
                        if (remaining % PacketSize != 0)
                            remaining -= remaining % PacketSize;
                        byte[] byteBuffer = new byte[remaining];
                        try
                        {
                            file1.Seek(-remaining, System.IO.SeekOrigin.End);
                            file1.Read(byteBuffer, 0, byteBuffer.Length);
                            _captureFileStream.Write(byteBuffer, 0, byteBuffer.Length);
                            byteBuffer = new byte[file2.Length - file2.Length%PacketSize];
                            file2.Read(byteBuffer, 0, byteBuffer.Length);
                            _captureFileStream.Write(byteBuffer, 0, byteBuffer.Length);
                        }
                        finally
                        {
                            file1.Close();
                            file2.Close();
                            file1.Dispose();
                            file2.Dispose();
                        }
                        if(File.Exists(_captureFileName + "_2.bin"))
                            File.Delete(_captureFileName + "_2.bin");
                    }
                    // When the current file already reached the limit, it holds the newest full
                    // window by itself, so _1.bin is simply removed.
                    if (File.Exists(_captureFileName + "_1.bin"))
                        File.Delete(_captureFileName + "_1.bin");
                }
            }
            if(_captureFileStream != null)
                _captureFileStream.Close();
        }
        /// <summary>
        /// Releases the processor's resources in order. It signals end of data on the output
        /// stream, closes the raw file, and cancels a running or queued job and waits for it to
        /// finish. It then closes the capture file and the file reader. Fields are set to null
        /// after closing, so a second call skips them, but DoneWriting is called again every time.
        /// </summary>
        protected void _CleanUp()
        {
            _outputStream.DoneWriting();
            if (_fileStream != null)
            {
                _fileStream.Close();
                _fileStream = null;
            }
            if (null != _executionReceipt)
            {
                if (_executionReceipt.Status == EExecutionStatus.RUNNING ||
                    _executionReceipt.Status == EExecutionStatus.QUEUED)
                {
                    _executionReceipt.CancelJob();
                    _executionReceipt.WaitCompletion();
                }
            }
            if (_captureFileStream != null)
            {
                _captureFileStream.Close();
                _captureFileStream = null;
            }
            if (_fileReader != null)
            {
                _fileReader.Close();
                _fileReader = null;
            }
        }
        #endregion  Protected Members

    }
}
