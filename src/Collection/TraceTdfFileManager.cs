/*
 * Manages trace data files, which are zip archives holding a saved topology, a serialized session
 * list with a format version, trace configuration (or per-device hooks in older files) and raw
 * per-device data files. CreateSessionFiles writes these parts into a live session's folder.
 * SaveTraceFile then either zips that folder into a new archive or merges it into an existing one.
 * OpenFile extracts an archive into a new temporary folder, checks or loads its topology, reads
 * the session list and version, and builds one configuration manager; it converts version 2 and 3
 * layouts to the current one in the extracted copy. GetTdfSessions must follow OpenFile, because
 * it reads the folder, session inputs, version and configuration manager that OpenFile leaves in
 * instance fields. The static topology check reads the target definitions service that the
 * constructor stores in a static field.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using System.Xml;
using System.Xml.Serialization;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Utils;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.DfxHooks;
using Intel.Composite.Interface;

using Intel.DAL.Services.Trace.Collection;

using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.Private.Configuration;
using Intel.DAL.Services.Trace.Private.ServiceConfig;



namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>Utility class to manage tdf files.</summary>
    internal class TraceTdfFileManager
    {
        /// <summary>
        /// Shared by the static and instance members; every log call first checks that its level is
        /// enabled.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(typeof(TraceTdfFileManager));

        IServiceRegistry _serviceRegistry = null;
        /// <summary>
        /// Passed unchanged to every session that GetTdfSessions creates.
        /// </summary>
        TraceDiscriminator _traceDiscriminator = null;

        /// <summary>
        /// Static, so each new instance overwrites it with its own registry's service, and the
        /// static topology check uses whichever value was stored last.
        /// </summary>
        private static IServiceTargetDefinitions _tdefs=null;
        /// <summary>
        /// Matched against the upper-cased hardware type of the first enabled debug port; a match
        /// lets a mismatched topology be loaded from the file instead of being rejected.
        /// </summary>
        private const string cTARGSIM_HARDWARE_TYPE = "TARGSIM";
        /// <summary>
        /// Table name whose presence in an uncore's device-type definitions selects that uncore for
        /// reading the service configuration in the topology check.
        /// </summary>
        private const string  PROCESSER_FACTORY="traceprocessorfactory";
        string _tdfFileName = null;
        /// <summary>
        /// Temporary extraction folder set by OpenFile; GetTdfSessions and the sessions it builds
        /// read their data from here.
        /// </summary>
        string folderPath = null;
        /// <summary>
        /// Session inputs read from the Configuration part by OpenFile and turned into sessions by
        /// GetTdfSessions.
        /// </summary>
        TraceTdfFileHandler.TraceSessionInput[] _sessionInputs = null;
        /// <summary>
        /// Stays 0 until OpenFile reads a version; besides the upgrade check, it picks the data
        /// file naming scheme in GetTdfSessions.
        /// </summary>
        double _tdfVersion = 0; // Indicates the version of TDF file
        /// <summary>
        /// Files with a higher version are rejected; OpenFile upgrades version 2 and 3 files to
        /// this value in the extracted copy.
        /// </summary>
        internal const double SupportedTdfVersion = 4; // Indicates the latest version of this driver

        // Dictionary to hold device hooks
        Dictionary<LNode, List<IDfxHook>> _DictDfxHooks = null;
        
        public double TdfVersion
        {
            get
            {
                return _tdfVersion;
            }
            private set
            {
                // Values below 1 are ignored, so a missing or zero version in the session file
                // keeps the previous value (0 on a fresh instance), which sends OpenFile down the
                // version 3-or-older path.
                if (value >= 1)
                    _tdfVersion = value;
            }
        }

        /// <summary>
        /// Built once per OpenFile from the combined protocols, then shared by every session
        /// GetTdfSessions returns.
        /// </summary>
        TraceConfigurationManager _configManager = null;

        private bool _disposed = false;
        /// <summary>
        /// Cleared before a topology load, set by the reconfiguration callback, and polled by
        /// OpenFile while it waits.
        /// </summary>
        private bool _bReconfigComplete = false;
        
        /// <summary>Constructor</summary>
        public TraceTdfFileManager(IServiceRegistry serviceRegistry, TraceDiscriminator traceDiscriminator)
        {
            _serviceRegistry = serviceRegistry;
            _traceDiscriminator = traceDiscriminator;
            // The registry is stored before this check; without a registry, neither the target
            // definitions nor the topology services used later could be obtained.
            if (_serviceRegistry == null)
            {
                throw new TraceException("Cannot get Target Definitions service." +
                    "Service registry was null");               
            }
            // Stored into the static field that _ValidateTopologyConflict reads.
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>(); 
        }

        internal static void CreateSessionFiles(object oSession)
        {
            // Any failure in here is only logged, never rethrown. A null or non-session argument
            // fails when the session path is combined, and also ends up in this catch.
            try
            {
                // Save available targets, corresponding target hooks
                TraceSessionManager session = oSession as TraceSessionManager;
                IServiceRegistry serviceRegistry = session?.ServiceRegistry;
                IServiceTargetTopology serviceTargetTopology = serviceRegistry?.GetService<IServiceTargetTopology>();
                // The topology is written before the closed check below, so a session that is
                // already closed still gets its Targets part.
                if (serviceTargetTopology != null)
                {
                    serviceTargetTopology.SaveTargetDevices(System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Targets.ToString())); // Save the topology
                }

                if (session != null && session.isSessionClosed())
                {
                    return;
                }
                
                // Starts at the current version; it drops to 3 only when saving the configuration
                // fails.
                double tdfVersion = SupportedTdfVersion;

                string traceServiceConfigFilePath = System.IO.Path.Combine(session?.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.TraceConfig.ToString());
                try
                {
                    TraceConfigurationManager configMgr = session?.ConfigurationManager as TraceConfigurationManager;
                    if (configMgr != null)
                    {
                        // Writes the configuration into the TraceConfig folder; the version 4 path
                        // of OpenFile loads this same folder back.
                        configMgr.SaveConfiguration(traceServiceConfigFilePath);
                    }
                }
                catch (Exception e)
                {
                    // Unable to save configurations to tdf; hence moving to previous version.
                    if (_logger.IsErrorEnabled)
                        _logger.Error(String.Format("Unable to save configuration due to exception: {0} . Hence moving to older tdf version 3", e.Message));

                    // Version 3 makes OpenFile rebuild the configuration from the per-device files
                    // in the Hooks folder written below, instead of from TraceConfig.
                    tdfVersion = 3; // move to version 3.

                    // Delete the trace service configuration folder that might have got creating when trying 
                    // to save configuration files.
                    if (Directory.Exists(traceServiceConfigFilePath))
                        Directory.Delete(traceServiceConfigFilePath, true);

                    // Save trace hooks which might contain trace config info as well
                    // If in this trial user disconnects , the tdf would not be usable anyway.
                    //  Hence no policies for that here.
                    string dfxHooksFolderPath = System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Hooks.ToString());
                    // The Hooks folder is created even when no device hook is saved afterwards.
                    System.IO.Directory.CreateDirectory(dfxHooksFolderPath);
                    foreach (Node node in serviceTargetTopology?.LogicalRoot.FindDescendants<Node>(EEnabledType.Enabled))
                    {
                        // Root, domain, package and die nodes get no hook file; every other
                        // enabled logical node gets one.
                        if (node is LNodeDie || node is LNodePkg || node is LNodeRoot || node is LNodeDomain)
                        {
                            continue;
                        }
                        // For an uncore, only the uncore the session picks for its package is
                        // saved; other uncores of the same package are skipped.
                        if (node is LNodeUncore)
                        {
                            LNode pkg = node.FindAncestor<LNodePkg>();
                            LNode pkgUncore = session.GetUncoreforPackage(pkg);
                            if (pkgUncore != null && !pkgUncore.Equals(node))
                            {
                                continue;
                            }
                        }

                        // Each device has its own try, so one failing device is logged and the
                        // loop goes on with the rest.
                        try
                        {
                            // In case of CTD where in multiple threads try to close
                            //  the prev session waiting for session folder to be deleted
                            // Instead dont write it into non existent folder resulting
                            //  in a thread exception error.
                            if (session.isSessionClosed())
                            {
                                break;
                            }
                            IServiceDfxHooks dfxService = node.GetService<IServiceDfxHooks>();
                            // The file is named after the device name; _LoadTargetHooks matches
                            // files back to nodes by this name.
                            string deviceFile = System.IO.Path.Combine(dfxHooksFolderPath, ((LNode)node).Name);
                            dfxService.SaveDfxHooks(EClass.Collect, deviceFile);
                        }
                        catch (Exception ex)
                        {
                            if (_logger.IsErrorEnabled)
                                _logger.Error(String.Format("Unable to save hooks for device {0}. Message: {1}", ((LNode)node).Name, ex.Message));
                        }
                    }
                }

                // Checked again, so no session file is written into the folder of a session that
                // closed while the hooks were saved.
                if (session != null && session.isSessionClosed())
                {
                    return;
                }
                
                // A saved session always holds exactly one input. Without a session, the protocol
                // defaults to PROTOCOL_UNKNOWN and the source defaults to TARGET_MEMORY.
                TraceTdfFileHandler.TraceSessionInput[] sessionInputs = new TraceTdfFileHandler.TraceSessionInput[1];
                sessionInputs[0] = new TraceTdfFileHandler.TraceSessionInput();
                sessionInputs[0].Initialize(session?.DeviceNodeList,
                    session?.TraceProtocol ?? Protocol.ETraceProtocolType.PROTOCOL_UNKNOWN,
                    session?.TraceSource ?? ETraceSource.TARGET_MEMORY);
                
                // Create session file
                TraceTdfFileHandler.TraceSessions sessions = new TraceTdfFileHandler.TraceSessions();
                sessions.TraceSessionList = sessionInputs;
                // Records 4, or 3 when the configuration could not be saved; OpenFile branches on
                // this value.
                sessions.TDFVersion = tdfVersion;

                XmlSerializer sessionserializer = new XmlSerializer(typeof(TraceTdfFileHandler.TraceSessions));
                // The StreamWriter overwrites any earlier Configuration file in the session
                // folder.
                using (TextWriter writer = new StreamWriter(System.IO.Path.Combine(session?.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString())))
                {
                    sessionserializer.Serialize(writer, sessions);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error(String.Format("Failed creating session files: {0}", e.Message));
            }
        }

        // Read data from session file
        static TraceTdfFileHandler.TraceSessions _readSessionFile(string sessionFileName)
        {
            // Deserialize raises InvalidOperationException on malformed XML; OpenFile maps that
            // exception to TraceDataSourceFileException.
            XmlSerializer sessionSerializer = new XmlSerializer(typeof(TraceTdfFileHandler.TraceSessions));
            TraceTdfFileHandler.TraceSessions returnSessions = null;
            using (TextReader reader = new StreamReader(sessionFileName))
            {
                returnSessions = (TraceTdfFileHandler.TraceSessions)sessionSerializer.Deserialize(reader);
            }
            // An empty or missing list means the file may use the version 1 layout, which stores
            // the input array directly under a TraceSessions root. The file is read again in that
            // shape, but only when the first read returned an object.
            if (returnSessions == null || returnSessions.TraceSessionList == null || returnSessions.TraceSessionList.Length == 0)
            {
                // Try to read version 1.
                XmlRootAttribute xmlRoot = new XmlRootAttribute("TraceSessions");
                // The root name override lets a bare TraceSessionInput array be read from an
                // element named TraceSessions.
                sessionSerializer = new XmlSerializer(typeof(TraceTdfFileHandler.TraceSessionInput[]), xmlRoot);
                using (TextReader reader = new StreamReader(sessionFileName))
                {
                    if (returnSessions != null)
                    {
                        returnSessions.TraceSessionList = (TraceTdfFileHandler.TraceSessionInput[])sessionSerializer.Deserialize(reader);
                        // Forced to 1 because that layout carries no version; GetTdfSessions then
                        // names data files by device type rather than by device name.
                        returnSessions.TDFVersion = 1;
                    }
                }
            }
            return returnSessions;
        }

        #region APIs used by TraceSessionManaget

        // Callback handler for ConfigChangeComplete event
        private void _callbackTopoReconfig(ReconfigInformation info)
        {
            // The reconfiguration details are ignored; the flag only ends the wait loop in
            // OpenFile.
            _bReconfigComplete = true;
        }

        // Open previously saved tdf file
        public void OpenFile(string tdfFile, bool loadTopology)
        {
            // The file name and folder are reset first, so a failed open does not leave a previous
            // file's folder in place.
            _tdfFileName = tdfFile;
            folderPath = null;
            try
            {
                TraceTdfFileHandler.TraceSessionInput[] sessionInputs = null;
                IServiceTargetTopology tdfTargets = null;

                // A fresh folder is used for each open: GetTempPath ends with a separator, and the
                // "N" format gives 32 hex digits without hyphens. The folder is left in place on
                // success, because sessions read from it.
                folderPath = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString("N"); // Working folder for extracting the trace data
                using (ZipFile zip = ZipFile.Read(tdfFile))
                {
                    foreach (ZipEntry entry in zip.Entries)
                    {
                        // Every entry is checked before it is extracted. An entry whose resolved
                        // path leaves the folder, such as one beginning "../", rejects the whole
                        // file; entries extracted before it stay on disk.
                        if (!_IsInsideFolder(folderPath, entry.FileName))
                        {
                            throw new TraceInvalidFileFormatException(tdfFile);
                        }
                        entry.Extract(folderPath);

                        // The topology is handled as soon as its entry is extracted, whatever its
                        // position in the archive relative to the Configuration entry.
                        if (entry.FileName.Equals(Utils.TraceTdfFileHandler.ETraceFilePartType.Targets.ToString()))
                        {
                            // Create Topology
                            tdfTargets = _serviceRegistry.GetService<IServiceTargetTopology>();

                            // Validate the topology found in the TDF with the 
                            // active topology and provide necessary information
                            // if any.
                            if (_ValidateTopologyConflict(_serviceRegistry,
                                    System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Targets.ToString()),
                                    loadTopology))
                            {
                                // TDF topology and the active topology are different.
                                // Caller wants the topology to be activated.
                                _bReconfigComplete = false;
                                IEventBroker eventBroker = _serviceRegistry.GetService<IEventBroker>();
                                // The handler is subscribed before loading starts, so a completion
                                // event raised during the load is not missed.
                                eventBroker.GetEvent<ReconfigCompleteEvent>().Subscribe(_callbackTopoReconfig);
                                try
                                {
                                    tdfTargets.LoadTargetDevices(System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Targets.ToString()));
                                    // Polls up to 100 times at 100 ms, about 10 seconds in all. If
                                    // the event never arrives, opening simply goes on, with no
                                    // error.
                                    int timeout = 100;
                                    while (0 < timeout-- && _bReconfigComplete == false)
                                    {
                                        System.Threading.Thread.Sleep(100);
                                    }
                                }
                                finally
                                {
                                    // The handler is unsubscribed whether or not the event arrived
                                    // and even when loading throws, so a late reconfiguration does
                                    // not flip the flag during a later open.
                                    eventBroker.GetEvent<ReconfigCompleteEvent>().Unsubscribe(_callbackTopoReconfig);
                                }
                            }
                        }
                        else if (entry.FileName.Equals(Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()))
                        {
                            // Read session file
                            TraceTdfFileHandler.TraceSessions sessions = _readSessionFile(System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()));
                            sessionInputs = sessions.TraceSessionList;
                            // Goes through the property setter, so a version below 1 does not
                            // replace the current value.
                            TdfVersion = sessions.TDFVersion;

                            if (_tdfVersion > SupportedTdfVersion)
                                throw new TraceInvalidFileFormatException("Current supported tdf version is " + SupportedTdfVersion + " but found version " + _tdfVersion +
                                    ". The tdf file was created using DAL version " + sessions.DALVersion);
                        }
                    }
                }
                // Both the Targets and the Configuration parts are required; an archive lacking
                // either one is reported as an invalid format.
                if (tdfTargets == null || sessionInputs == null)
                {
                    throw new TraceInvalidFileFormatException(tdfFile);
                }
                _sessionInputs = sessionInputs;

                // Get ETraceProtocolType representation for all sessions
                Protocol.ETraceProtocolType allProtocolInfo = Protocol.ETraceProtocolType.PROTOCOL_UNKNOWN;
                // Each session's protocol value is combined with a bitwise OR. For example,
                // sessions with protocols A and B give A|B, and the configuration manager is
                // created for that combination.
                foreach (TraceTdfFileHandler.TraceSessionInput sessionInput in _sessionInputs)
                {
                    allProtocolInfo |= sessionInput.TraceProtocolType;
                }

                //Create config manager
                _configManager = new TraceConfigurationManager(_serviceRegistry, allProtocolInfo);
                // Files at version 3 or older carry per-device hooks instead of a TraceConfig
                // folder, so the configuration is rebuilt from those hooks for the traced
                // packages.
                if (_tdfVersion <= 3)
                {
                    // extract hooks folder
                    string hooksFolderPath = System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Hooks.ToString());

                    // Target hooks contained in /hooks folder of tdf are replaced by
                    // the /traceconfig folder and the version in tdf is updated
                    string traceServCfgFolderPath = System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.TraceConfig.ToString());

                    // Load target hooks from the tdf to create the _DictDfxHooks object
                    _LoadTargetHooks(_serviceRegistry, hooksFolderPath);
                    // Load configuration from hook .
                    // First identify the "PKG" based LNodes 
                    LNode[] tracedTargetNodes = _IdentifyTracedPkgs(_serviceRegistry, sessionInputs);
                    _configManager.LoadFromOfflineHook(tracedTargetNodes, _DictDfxHooks);

                    // Only versions 2 and 3 are converted. The Hooks folder is replaced by a saved
                    // TraceConfig folder, and the session file is rewritten at the current
                    // version. A version 1 file keeps its hooks and version. Only the extracted
                    // copy changes; the archive does not.
                    if (_tdfVersion >= 2)
                    {
                        // Remove the target hooks folder and store the
                        // configuration in the trace service configuration folder
                        System.IO.Directory.Delete(hooksFolderPath, true);

                        // Create the service configuration  hooks folder now and save the configurations in them
                        System.IO.Directory.CreateDirectory(traceServCfgFolderPath);
                        _configManager.SaveConfiguration(traceServCfgFolderPath);

                        // Rewrite the saved TraceSession object
                        // with the current version.
                        XmlSerializer sessionserializer = new XmlSerializer(typeof(TraceTdfFileHandler.TraceSessions));
                        using (TextWriter writer = new StreamWriter(System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()), false))
                        {
                            TraceTdfFileHandler.TraceSessions sessions = new TraceTdfFileHandler.TraceSessions(SupportedTdfVersion);
                            sessions.TraceSessionList = sessionInputs;
                            sessionserializer.Serialize(writer, sessions);
                            writer.Close();
                        }
                        // Update the tds version
                        _tdfVersion = SupportedTdfVersion;
                    }
                }
                else
                {
                    // for newer tdf versions, load the configuration info
                    string folder = System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.TraceConfig.ToString());
                    // Version 4 files load their configuration straight from the extracted
                    // TraceConfig folder.
                    _configManager.LoadConfiguration(folder);
                }

            }
            catch (ZipException ze)
            {
                // Only the general Exception branch below removes the extraction folder; the typed
                // branches leave it on disk.
                throw new TraceInvalidFileFormatException("Failed to extract data from Trace Data File", ze);
            }
            catch (IOException ioe)
            {
                throw new TraceDataSourceFileException("Failed to read extracted trace data", ioe);
            }
            catch (InvalidOperationException owe)
            {
                // XmlSerializer reports malformed session XML as InvalidOperationException, so
                // deserialization failures land here.
                throw new TraceDataSourceFileException("Failed to process/deserialize the data in Trace Data file", owe);
            }
            catch (TraceException te)
            {
                throw te;
            }
            catch (Exception e)
            {
                if (folderPath != null && System.IO.Directory.Exists(folderPath))
                {
                    System.IO.Directory.Delete(folderPath, true);
                }
                throw new TraceException("Failed to open the trace file", e);
            }
        }

        // Check that an archive entry resolves to a location below the extraction folder
        private static bool _IsInsideFolder(string baseFolder, string entryName)
        {
            // The base path is normalised to end in exactly one separator. Without it, a base of
            // "C:\t\ab" would also accept "C:\t\abc\x" as a prefix match.
            string basePath = System.IO.Path.GetFullPath(baseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments. With a base of "C:\t\ab\", the entry "..\x"
            // becomes "C:\t\x", fails the prefix test and returns false. The comparison ignores
            // case.
            string targetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        // Retrieve sessions contained in the tdf file
        public TraceSessionManager[] GetTdfSessions()
        {
            try
            {
                // Relies on folderPath, _sessionInputs, _tdfVersion and _configManager as OpenFile
                // left them.
                string dataFilesFolder = System.IO.Path.Combine(folderPath, Utils.TraceTdfFileHandler.ETraceFilePartType.RAW.ToString());
                List<TraceSessionManager> returnSessions = new List<TraceSessionManager>();

                foreach (TraceTdfFileHandler.TraceSessionInput sessionInput in _sessionInputs)
                {
                    // Device names are resolved to their package nodes, with no repeats, so each
                    // package appears at most once per session input.
                    LNode[] deviceNodes = _IdentifyLNodeDevices(_serviceRegistry, sessionInput);

                    // Identify the files corresponding to each session
                    Dictionary<LNode, string> dataFileNameList = new Dictionary<LNode, string>();
                    foreach (LNode node in deviceNodes)
                    {
                        string dataFile = null;
                        // Version 0 and 1 files name data files by device type, later files by
                        // device name. For example, a node named N with protocol P and source S
                        // expects "N_P_S.bin" in the RAW folder.
                        if (_tdfVersion < 2)
                        {
                            dataFile = String.Format("{0}_{1}_{2}.bin", node.DeviceType, sessionInput.TraceProtocolType.ToString(), sessionInput.TraceSource.ToString());
                        }
                        else
                        {
                            dataFile = String.Format("{0}_{1}_{2}.bin", node.Name, sessionInput.TraceProtocolType.ToString(), sessionInput.TraceSource.ToString());
                        }
                        // One missing data file fails the whole call with an invalid-format error
                        // naming the device, protocol and source.
                        if (System.IO.File.Exists(System.IO.Path.Combine(dataFilesFolder, dataFile)))
                        {
                            dataFileNameList.Add(node, System.IO.Path.Combine(dataFilesFolder, dataFile));
                        }
                        else
                            throw new TraceInvalidFileFormatException(String.Format("Missing data in trace file for device {0}, protocol {1} and source {2}", node.DeviceType, sessionInput.TraceProtocolType.ToString(), sessionInput.TraceSource.ToString()));
                    }

                    // Create session with the identified details
                    TraceSessionManager session = new TraceSessionManager();
                    // Every returned session shares this one configuration manager.
                    session.ConfigurationManager = _configManager;
                    session.Initialize(_serviceRegistry, deviceNodes, sessionInput.TraceProtocolType, sessionInput.TraceSource, _traceDiscriminator, false, false);
                    // Sessions point at the extraction folder, so that folder must stay on disk
                    // for as long as they are in use.
                    session.SessionPath = folderPath;
                    session.DataFileNameList = dataFileNameList;

                    returnSessions.Add(session);
                }
                return returnSessions.ToArray();
            }
            catch (Exception e)
            {
                // On any failure the extraction folder is deleted, so sessions cannot be fetched
                // again without calling OpenFile again.
                if (folderPath != null && System.IO.Directory.Exists(folderPath))
                {
                    System.IO.Directory.Delete(folderPath, true);
                }
                throw new TraceException("Failed to process the trace file", e);
            }
        }

        // Update tdfFile with latest config and hooks .. synchronize tdf info
        // with current session    
        public static void SaveTraceFile(string zipFileName, TraceSessionManager session)
        {
            try
            {
                // For configuration which might read properties and make topology requests
                // allow an additional read for processors to finish their pending work.
                session.waitArchiveReadiness();
                // An existing archive is merged with the current session; otherwise a new archive
                // is built from the whole session folder.
                if (System.IO.File.Exists(zipFileName))
                {

                    // A scratch folder inside the session path, emptied and recreated, is used to
                    // extract and rewrite the archive's session file.
                    string temp_dir = System.IO.Path.Combine(session.SessionPath, "tmp");

                    if (System.IO.Directory.Exists(temp_dir))
                    {
                        System.IO.Directory.Delete(temp_dir, true);
                    }
                    System.IO.Directory.CreateDirectory(temp_dir);

                    List<ZipEntry> itemsToRemove = new List<ZipEntry>();
                    List<string> itemsToAdd = new List<string>();
                    using (ZipFile zip = ZipFile.Read(zipFileName))
                    {
                        foreach (ZipEntry entry in zip.Entries)
                        {
                            // The archive's session list and the current session's list are
                            // joined, archive entries first. For example, 2 stored sessions plus 1
                            // current session give 3 inputs, written at the current version.
                            if (entry.FileName.Equals(Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()))
                            {
                                entry.Extract(temp_dir);

                                var archiveSessions = _readSessionFile(System.IO.Path.Combine(temp_dir, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()));
                                // Both session files are checked, so neither one with a newer
                                // version is merged.
                                if (archiveSessions.TDFVersion > SupportedTdfVersion)
                                    throw new TraceInvalidFileFormatException("Current supported tdf version is " + SupportedTdfVersion + " but found version " + archiveSessions.TDFVersion +
                                        ". The tdf file was created using DAL version " + archiveSessions.DALVersion);

                                var currentSessions = _readSessionFile(System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()));
                                if (currentSessions.TDFVersion > SupportedTdfVersion)
                                    throw new TraceInvalidFileFormatException("Current supported tdf version is " + SupportedTdfVersion + " but found version " + currentSessions.TDFVersion +
                                        ". The tdf file was created using DAL version " + currentSessions.DALVersion);

                                TraceTdfFileHandler.TraceSessionInput[] sessionInputs = new TraceTdfFileHandler.TraceSessionInput[archiveSessions.TraceSessionList.Length + currentSessions.TraceSessionList.Length];
                                archiveSessions.TraceSessionList.CopyTo(sessionInputs, 0);
                                currentSessions.TraceSessionList.CopyTo(sessionInputs, archiveSessions.TraceSessionList.Length);

                                // Serialise the new session.
                                XmlSerializer sessionserializer = new XmlSerializer(typeof(TraceTdfFileHandler.TraceSessions));
                                using (TextWriter writer = new StreamWriter(System.IO.Path.Combine(temp_dir, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString())))
                                {
                                    TraceTdfFileHandler.TraceSessions sessions = new TraceTdfFileHandler.TraceSessions(SupportedTdfVersion);
                                    sessions.TraceSessionList = sessionInputs;
                                    sessionserializer.Serialize(writer, sessions);
                                    writer.Close();
                                }

                                // Delete and update the file in archive.
                                itemsToRemove.Add(entry);
                                itemsToAdd.Add(System.IO.Path.Combine(temp_dir, Utils.TraceTdfFileHandler.ETraceFilePartType.Configuration.ToString()));
                            } else if (entry.FileName.Contains(Utils.TraceTdfFileHandler.ETraceFilePartType.Hooks.ToString()))
                            {
                                itemsToRemove.Add(entry);
                            }
                        }

                        foreach (ZipEntry entry in itemsToRemove)
                        {
                            zip.RemoveEntry(entry);
                        }
                        foreach (string item in itemsToAdd)
                        {
                            // The empty directory name puts the rewritten session file at the
                            // archive root, where OpenFile expects to find it.
                            zip.AddFile(item, "");
                        }

                        // Hook directory may be empty or missing if all processor 
                        // sessions have been closed
                        string tracecfgfolder = System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.TraceConfig.ToString());
                        if (System.IO.Directory.Exists(tracecfgfolder))
                        {
                            // Add (or update) all files with extn TraceSvcConfig.xml
                            foreach (string file in System.IO.Directory.GetFiles(tracecfgfolder))
                            {
                                // UpdateFile adds the file under the TraceConfig folder, or
                                // replaces an entry of the same name there.
                                zip.UpdateFile(file, Utils.TraceTdfFileHandler.ETraceFilePartType.TraceConfig.ToString());
                            }
                        }
                        else
                        {		//Instead of the config folder backward compatibility datafiles are present. Add them for backward compatibility. This is very unlikely

                            // When there is no TraceConfig folder, the session's Hooks files are
                            // added instead; if that folder is missing too, GetFiles throws and
                            // the save fails.
                            string backwardcomp_folder = System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.Hooks.ToString());
                            foreach (string file in System.IO.Directory.GetFiles(backwardcomp_folder))
                            {
                                zip.AddFile(file, Utils.TraceTdfFileHandler.ETraceFilePartType.Hooks.ToString());
                            }
                        }

                        // Add all files in Data; a data file of the same name already in the
                        // archive is replaced.
                        string dataFolder = System.IO.Path.Combine(session.SessionPath, Utils.TraceTdfFileHandler.ETraceFilePartType.RAW.ToString());
                        foreach (string file in System.IO.Directory.GetFiles(dataFolder))
                        {
                            // RAW files with the same name as stored ones replace them; new names
                            // are added beside the data of earlier sessions.
                            zip.UpdateFile(file, Utils.TraceTdfFileHandler.ETraceFilePartType.RAW.ToString());
                        }
                        // Zip64 is used only when the size or entry count requires it.
                        zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                        zip.Save();
                    }
                }
                else
                {
                    _CreateTraceDataFile(zipFileName, session);
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error(String.Format("Failed to update the archive {0}", ex.Message));
                // Every failure is reported as an invalid-format exception that carries only the
                // original message, not the original exception object.
                throw new TraceInvalidFileFormatException(String.Format("Failed to save data to tdf file. {0}", ex.Message));
            }
        }

        // Create tdf if there is no tdf yet
        static void _CreateTraceDataFile(string traceFile, TraceSessionManager session)
        {
            // The session folder's contents go to the archive root, so Targets, Configuration,
            // TraceConfig or Hooks, and RAW keep the names OpenFile matches on.
            using (ZipFile zip = new ZipFile())
            {
                // Add current session path
                zip.AddDirectory(session.SessionPath, "");
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                zip.Save(traceFile);
            }
        }
        #endregion

        public void Dispose()
        {
            // Dispose(true) only sets the disposed flag; the extraction folder is not deleted
            // here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Validate whether the current topology is same as the topology
        // stored in TDF. If not the case , return "true"

        private static bool _ValidateTopologyConflict(IServiceRegistry serviceRegistry, string topologyFile, bool loadTopology)
        {
            // True means OpenFile must load the file's topology. That happens when nothing is
            // active, or when a mismatch is accepted on a simulator target. False means every
            // stored device matched. Any other mismatch throws.
            bool ansNeedsToBeReconfigured = true;
            LNode expectedPackage = null;
            IServiceTargetTopology tdfTargets = serviceRegistry.GetService<IServiceTargetTopology>();
            List<LNode> expectedDevices = new List<LNode>();

            // Collect the active threads and uncores to compare against
            List<LNodeThread> threads = tdfTargets.LogicalRoot.FindRelatedLNodeThreads(EEnabledType.All);
            List<LNodeUncore> uncores = tdfTargets.LogicalRoot.FindRelatedLNodeUncores(EEnabledType.All);

            foreach (LNodeUncore uncore in uncores)
            {
                // Uncores are added before threads, so the name search below tries uncores first.
                expectedDevices.Add(uncore);
            }
            foreach (LNodeUncore uncore in uncores)
            {
                // The first uncore whose definitions list the processor-factory table is chosen;
                // if none does, the configuration is requested with a null node.
                if (_tdefs.GetTableNames(uncore.DeviceType).Contains(PROCESSER_FACTORY))
                {
                    expectedPackage = uncore;
                    break ;
                }
            }
          
            ITraceServiceConfiguration configObj = TraceServiceConfigurationFactory.GetTraceServiceConfiguration(expectedPackage, serviceRegistry);
            bool checkStepping = false;
            // Only "1" turns on the stepping comparison; any other non-empty value turns it off,
            // and an empty value keeps it off.
            string checkSteppingSetting = configObj.GetServiceConfig("CheckSteppingMismatch");
            if(!string.IsNullOrEmpty(checkSteppingSetting))
            {   checkStepping = (checkSteppingSetting == "1")?true:false; }


            foreach (LNodeThread thread in threads)
            {
                expectedDevices.Add(thread);
            }

            // No active targets. No need for comparision. 
            if (expectedDevices.Count == 0)
            {
                return ansNeedsToBeReconfigured;
            }

            // Load the topology information present in the file to do compare them
            XmlDocument xmldoc = new XmlDocument();
            using (XmlTextReader reader = new XmlTextReader(topologyFile))
            {
                // With a null resolver, no external DTDs or entities are fetched while the file
                // loads.
                reader.XmlResolver = null;
                xmldoc.Load(reader);
                reader.Close();
            }
            bool found = false;
            string name = null;
            string stepping = null;
            // Identify each device and then check whether they belong active devices

            List<XmlNode> subNodes = new List<XmlNode>();

            // Uncore and Thread elements are collected from anywhere in the document, uncores
            // first; each element must have a Name attribute.
            foreach (XmlNode node in xmldoc.GetElementsByTagName("Uncore"))
            {
                subNodes.Add(node);
            }
            foreach (XmlNode node in xmldoc.GetElementsByTagName("Thread"))
            {
                subNodes.Add(node);
            }

            // A file with no Uncore or Thread elements never enters this loop, so found stays
            // false and the file counts as a mismatch.
            foreach (XmlNode node in subNodes)
            {
                found = false;
                name = node.Attributes["Name"].Value;
                foreach (Node expectedDevice in expectedDevices)
                {

                    if (name.Equals(((LNode)expectedDevice).Name))
                    {
                        if (_logger.IsDebugEnabled)
                            _logger.DebugFormat("TopoValidation:: Found devicee: {0}",name);
                        found= true;
                        // With stepping checks on, an uncore whose stored Stepping differs from
                        // the active one counts as not found, even though its name matched.
                        if (checkStepping && expectedDevice is LNodeUncore)
                        {
                            stepping = node.Attributes["Stepping"].Value;
                            if (expectedDevice.Stepping != stepping)
                            {
                                found = false;
                                if (_logger.IsDebugEnabled)
                                    _logger.DebugFormat("TopoValidation::Stepping Mismatch Found. Expected:{0}. Found:{1}",stepping,expectedDevice.Stepping);
                            }
                        }
                        break;
                    }
                }
                if (found == false)
                {
                    if (_logger.IsErrorEnabled)
                        _logger.ErrorFormat("TopoValidation:: Count not find device : {0}",name);
                    // Matching stops at the first stored device with no match; name and stepping
                    // are kept for the error message.
                    break;
                }
            }
            // Some unknown device was identified. Mark it conflict
            if (found == false)
            {
                // For logging purposes
                var domainNodes = xmldoc.GetElementsByTagName("Domain");
                var pkgNodes = xmldoc.GetElementsByTagName("Pkg");
                string platformName = "";
                int numSockets = 1;
                string ErrorDetail;
                try
                {
                    // The socket count is the number of Pkg elements, and the platform is the
                    // DeviceType of the first Domain element; both are used only in the message.
                    numSockets = pkgNodes.Count;
                    platformName = domainNodes[0].Attributes["DeviceType"].Value; 
                }
                finally
                {
                    if (platformName != "" && platformName != null)
                    {
                        ErrorDetail = String.Format("Current topology mismatches with the TDF topology.\nUnable to find device: \"{0}\".\nPlatform information from TDF file: \"{1}\"\nNumber of sockets from TDF file: {2}", name, platformName, numSockets);
                    }
                    else
                    {
                        ErrorDetail = String.Format("Current topology mismatches with the TDF topology.\nUnable to find device: \"{0}\".", name);
                    }   
                    if (string.IsNullOrEmpty(stepping) == false)
                    {
                        ErrorDetail+= "\nUncore Stepping:" + stepping;
                    }
                }

                // A mismatch is accepted only when loading was requested and the first enabled
                // debug port is a simulator; then it is logged and true is returned. Every other
                // mismatch throws TraceTopologyMismatchException.
                if (loadTopology == true)
                {
                    // If target is targsim, continue with the loaded cache
                    if (tdfTargets.PhysicalRoot.FindDescendants<PNodeDebugPort>(EEnabledType.Enabled)[0].HardwareType.ToUpper().Contains(cTARGSIM_HARDWARE_TYPE))
                    {
                        if (_logger.IsErrorEnabled)
                            _logger.Error(ErrorDetail);
                        if (_logger.IsDebugEnabled)
                            _logger.Debug("Trying to load the Topology available in Tdf");
                    }
                    else
                    {
                        throw new TraceTopologyMismatchException(tdfTargets.LogicalRoot, ErrorDetail);
                    }
                }
                else
                {
                    throw new TraceTopologyMismatchException(tdfTargets.LogicalRoot, ErrorDetail);
                }
            }
            else
            {
                // Every stored device matched, so the active topology is kept and OpenFile skips
                // the load.
                ansNeedsToBeReconfigured = false;
            }

            return ansNeedsToBeReconfigured;
        }

        // Fetch the list of "Pkg"s , that  used to collect traces
        private LNode[] _IdentifyTracedPkgs(IServiceRegistry serviceRegistry, TraceTdfFileHandler.TraceSessionInput[] aSessions)
        {
            List<LNode> pkgList = new List<LNode>();
            
            foreach (TraceTdfFileHandler.TraceSessionInput input in aSessions)
            {
                pkgList.AddRange(_IdentifyLNodeDevices(serviceRegistry, input));
            }
            // Distinct drops packages that several session inputs share, so each traced package is
            // passed to the configuration manager once.
            return pkgList.Distinct().ToArray();
        }

        // Parse the available targets to identify devices
        private LNode[] _IdentifyLNodeDevices(IServiceRegistry serviceRegistry, TraceTdfFileHandler.TraceSessionInput sessionInput)
        {
            List<LNode> deviceList = new List<LNode>();

            IServiceTargetTopology tdfTargets = serviceRegistry.GetService<IServiceTargetTopology>();
            // Only enabled logical nodes take part; a stored device name with no enabled match is
            // dropped without an error.
            List<Node> allLNodeDevices = tdfTargets.LogicalRoot.FindAllDescendants(EEnabledType.Enabled);

            foreach (string device in sessionInput.Devices)
            {
                foreach (Node node in allLNodeDevices)
                {
                    if (device.Equals(((LNode)node).Name))
                    {
                        // This method is applicable for trace procesors only 
                        // So adding the related package
                        LNode pkgNode = null;
                        // A package node stands for itself; any other device is replaced by its
                        // package ancestor. For example, two thread names in one package give a
                        // single entry.
                        if (node is LNodePkg)
                        {
                            pkgNode = node as LNode;
                        }
                        else
                        {
                            pkgNode = ((LNode)node).FindAncestor<LNodePkg>();
                        }
                        // Only the first node with a matching name is used; its package is added
                        // unless it is already listed.
                        if (deviceList.Find((item) => item == pkgNode) != null)
                        {
                            // Device already marked. 
                            break;
                        }
                        deviceList.Add(pkgNode);
                        break;
                    }
                }
            }

            return deviceList.ToArray();
        }

        // Read the serialized hooks data from disk and restore them so that they can be
        // used during decoding
        private void _LoadTargetHooks(IServiceRegistry serviceRegistry, string folderPath)
        {
            LNodeRoot root = serviceRegistry.GetService<IServiceTargetTopology>().LogicalRoot;
            Dictionary<LNode, List<IDfxHook>> dictDfxHooks = new Dictionary<LNode, List<IDfxHook>>();

            List<Node> nodes = root.FindAllDescendants(EEnabledType.Enabled);

            // Because the files are saved in the hooks folder with device name as the file name
            // we need to restore the data in the same way.
            if (Directory.Exists(folderPath))
            {
                foreach (string file in Directory.GetFiles(folderPath))
                {
                    // File names without their extension are matched against enabled node names,
                    // the same names CreateSessionFiles used when saving.
                    string device = Path.GetFileNameWithoutExtension(file);
                    foreach (Node node in nodes)
                    {
                        if (device.Equals(((LNode)node).Name))
                        {
                            try
                            {
                                List<IDfxHook> hookList = node.GetService<IServiceDfxHooks>().RestoreDfxHooks(EClass.Collect, file);
                                dictDfxHooks.Add((LNode)node, hookList);
                            }
                            catch (Exception e)
                            {
                                if (_logger.IsErrorEnabled)
                                    _logger.Error(String.Format("Unable to restore hooks for device {0}. Message: {1}", ((LNode)node).Name, e.Message));
                                // This means we could not restore the hooks data.
                                // This will lead to problems so cancel opening file
                                throw new TraceDataSourceFileException("Failed to reload the hooks data", e);
                            }
                            // The matched node is removed so it cannot take a second file; the
                            // break right after it ends the loop before the list is enumerated
                            // again.
                            nodes.Remove(node);
                            break;
                        }
                    }
                }
            }
            // Replaces any hooks from an earlier open; OpenFile passes this dictionary to the
            // configuration manager.
            _DictDfxHooks = dictDfxHooks;
        }
        
        private void Dispose(bool disposing)
        {
            // Only the first call changes anything; later calls find the flag already set.
            if (!_disposed)
            {
                _disposed = true;
            }
        }
    }
}
