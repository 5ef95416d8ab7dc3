/*
 * Validates, then builds, per-device trace processors from target definition tables.
 * isProtocolAndSourceValid is the only code that loads those tables, caching one root iterator per
 * device type in _dictProcessorNavIter. Create reads that cache through _getTraceProcessor, so
 * validation must run first on the same factory instance for each device type. Both paths read the
 * memory extract method from service configuration and fall back to ITP when reading or converting
 * it throws. The name found in the tables is mapped to TraceProcessorEnum and then to a concrete
 * processor class.
 */
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Private.Collection;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.Composite.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Picks a trace processor per device from the "TraceProcessorFactory" target definition
    /// tables, walked as source, then protocol, then memory extract method (skipped for the DCI_IC
    /// source), then processor name.
    /// </summary>
    public class TraceProcessorFactory
    {
        /// <summary>
        /// Member names must match the processor names in the tables exactly, because
        /// _getTraceProcessor converts the found name with case-sensitive Enum.Parse. INVALID is
        /// the result when no name is found or the name matches no member.
        /// </summary>
        internal enum TraceProcessorEnum : int
        {
            /// <summary>
            /// NOA Trace Processor
            /// </summary>
            NOATraceProcessor,
            /// <summary>
            /// MBP Trace Processor
            /// </summary>
            MBPTraceProcessor,
            /// <summary>
            /// VLV Trace Processor
            /// </summary>
            VLVTraceProcessor,
            /// <summary>
            /// Memory ITP Trace Processor
            /// </summary>
            TgtMemoryJTAGTraceProcessor,
            /// <summary>
            /// Memory VCU Trace Processor
            /// </summary>
            TgtMemoryVCUTraceProcessor,
            /// <summary>
            /// Memory KAST Trace Processor
            /// </summary>
            TgtMemoryKASTTraceProcessor,
            /// <summary>
            /// Cache VCU Trace Processor
            /// </summary>
            CacheVCUTraceProcessor,
            /// <summary>
            /// Cache ITP Trace Processor
            /// </summary>
            CacheJTAGTraceProcessor,
            /// <summary>
            /// Generic OBS based Trace Processor
            /// </summary>
            GenericOBSTraceProcessor,
            /// <summary>
            /// Invalid
            /// </summary>
            INVALID
        }
        readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(TraceProcessorFactory));
        /// <summary>
        /// Keyed by DeviceType, so devices of the same type share one cached root iterator; only
        /// isProtocolAndSourceValid adds entries.
        /// </summary>
        private Dictionary<string, IStateNavIterator> _dictProcessorNavIter;
        /// <summary>
        /// Lowercase table name looked for in each uncore node's table list to choose the node
        /// whose definitions get loaded.
        /// </summary>
        private const string PROCESSER_FACTORY = "traceprocessorfactory";
        private IServiceRegistry _serviceRegistry;
        /// <summary>
        /// Overwritten on every Create call, so the factory holds only the latest session's manager
        /// and registry.
        /// </summary>
        private TraceSessionManager _sessionManager;
        /// <summary>
        /// Fetched from the registry on the first validation call and reused after that.
        /// </summary>
        private IServiceTargetDefinitions _tdefs;


        public TraceProcessorFactory()
        {
            this._dictProcessorNavIter = new Dictionary<string, IStateNavIterator>(); 
        }
       /// <summary>
       /// Attaches a header validator only to NOA and MBP processors; the other processor kinds are
       /// returned without one. Throws TraceInvalidDeviceException when the tables yield no usable
       /// processor name.
       /// </summary>
       public ITraceProcessor Create(LNode deviceNode, TraceSessionManager sessionManager)
        {
            ITraceProcessor traceProcessor = null;
            ITraceHeaderValidator traceHeaderValidator = null;
            _sessionManager = sessionManager;
            ETraceProtocolType protocol = _sessionManager.TraceProtocol;
            ETraceSource source = _sessionManager.TraceSource;
            _serviceRegistry = _sessionManager.ServiceRegistry;
            ITraceServiceConfiguration service_Config = TraceServiceConfigurationFactory.
                                                        GetTraceServiceConfiguration(deviceNode, _serviceRegistry);
            EMemoryExtractMethod extractMethod;
            try
            {
                // The configured value is converted to a short and cast to the enum. A number with
                // no named member still casts, and its ToString is just the digits, so it matches
                // no table node.
                extractMethod = (EMemoryExtractMethod)Convert.ToInt16(service_Config.GetServiceConfig("TraceCollection_TargetMemory_Mode"));
            }
            catch(Exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Info("Memory Extraction method is set to default as service configuration returns error!!!");
                }
                extractMethod = EMemoryExtractMethod.ITP;

            }
            // The device type's tables must already be cached by isProtocolAndSourceValid.
            TraceProcessorEnum currentProcessor = _getTraceProcessor(
                                                                     source,
                                                                     protocol,
                                                                     extractMethod, 
                                                                     deviceNode);
            if (currentProcessor == TraceProcessorEnum.INVALID)
            {
                throw new TraceInvalidDeviceException(string.Format(@"Collection is not supported for current Device {0}",
                                                                      deviceNode.DeviceType));
            }
           

            // Five processor kinds are built here. The four other named members, such as
            // CacheVCUTraceProcessor, reach default and throw TraceInvalidSourceException.
            switch (currentProcessor)
            {
                case TraceProcessorEnum.NOATraceProcessor:
                    traceProcessor = new NOATraceProcessor(deviceNode, sessionManager);
                    traceHeaderValidator = new NOATraceHeaderValidator();
                    traceProcessor.AttachValidator(traceHeaderValidator);
                    break;
                case TraceProcessorEnum.MBPTraceProcessor:
                    traceProcessor = new MBPTraceProcessor(deviceNode, sessionManager);
                    traceHeaderValidator = new SNBTraceHeaderValidator();
                    traceProcessor.AttachValidator(traceHeaderValidator);
                    break;
                case TraceProcessorEnum.VLVTraceProcessor:
                    traceProcessor = new VLVTraceProcessor(deviceNode, sessionManager);
                    break;
                case TraceProcessorEnum.GenericOBSTraceProcessor:
                    traceProcessor = new GenericOBSTraceProcessor(deviceNode, sessionManager);
                    break;
                case TraceProcessorEnum.TgtMemoryJTAGTraceProcessor:
                    traceProcessor = new TgtMemoryJTAGTraceProcessor(deviceNode, sessionManager);
                    break;
		default:
                    throw new TraceInvalidSourceException("TraceProcessor specified is not supported for trace");

            }

            return traceProcessor;
        }

 

        public virtual void Dispose()
        {

        }

        /// <summary>
        /// Throws on the first device whose tables lack the source, the protocol under that source,
        /// or, for sources other than DCI_IC, the configured extract method; returns normally when all are
        /// found.
        /// </summary>
        public void isProtocolAndSourceValid(LNode[] deviceNodeList, ETraceProtocolType traceProtocol,
                                        ETraceSource traceSource, IServiceRegistry serviceReg)
        {
            ETraceProtocolType protocol = traceProtocol;
            ETraceSource source = traceSource;
            IStateNavIterator sourceNavIter = null;
            IStateNavIterator protocolNavIter = null;
            IStateNavIterator memCollectionMethodIter = null;
            IStateNavIterator processorNavIter;
            string nodeName;
            // sourceFound, protocolFound and extractMethodFound are reset for each device, so every device must match on its own.
            bool sourceFound = false;
            bool protocolFound = false;
            bool extractMethodFound = false;
            EMemoryExtractMethod extractMethod;
            List<LNodeUncore> unCoreNodeList = null;

            // serviceReg is needed only while the definitions service has not yet been fetched.
            if (_tdefs == null)
            {
                if (serviceReg == null)
                {
                    throw new TraceException("Cannot get Target Definitions service." +
                                                "Service registry was null");
                }
                _tdefs = serviceReg.GetService<IServiceTargetDefinitions>();
            }

            // The extract method comes from the first device's configuration and is applied to
            // every device in the list, so the list must have at least one element.
            ITraceServiceConfiguration service_Config = TraceServiceConfigurationFactory.
                                                    GetTraceServiceConfiguration(deviceNodeList[0], serviceReg);
            try
            {
                extractMethod = (EMemoryExtractMethod)Convert.ToInt16(service_Config.GetServiceConfig("TraceCollection_TargetMemory_Mode"));
                this._logger.DebugFormat("ExtractionMethod from Service Config:{0}", extractMethod.ToString());
            }
            catch (Exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Info("Memory Extraction method is set to default as service configuration returns error!!!");
                }
                extractMethod = EMemoryExtractMethod.ITP;

            }
            // Example: source S, protocol P and no readable mode (so ITP) pass only when the tree
            // has S, then P under it, then ITP under P. A missing S throws
            // TraceInvalidSourceException, a missing P throws TraceInvalidProtocolException, and a
            // missing ITP throws TraceInvalidSourceException naming the mode.
            foreach (LNode deviceNode in deviceNodeList)
            {
                        sourceFound = protocolFound = extractMethodFound = false;
                        LNode factoryNode = null;
                        // The first enabled uncore descendant that lists the factory table
                        // supplies the definitions for the whole device.
                        unCoreNodeList = deviceNode.FindDescendants<LNodeUncore>(EEnabledType.Enabled);
                        foreach (LNode uncoreNode in unCoreNodeList)
                        {
                            if (_tdefs.GetTableNames(uncoreNode.DeviceType).Contains(PROCESSER_FACTORY))
                            {
                                factoryNode = uncoreNode;
                                break;
                            }
                        }
                        
                        // Check if tables are loaded or Not
                    
                        if (!_dictProcessorNavIter.TryGetValue(deviceNode.DeviceType, out processorNavIter))
                        { 
                            try
                            {
                                // Reached only for a device type not cached yet; later devices of
                                // that type, in this or later calls, reuse the stored iterator.
                                processorNavIter = _tdefs.GetTables(factoryNode, "TraceProcessorFactory");
                            }
                            catch (Exception e)
                            {
                                throw new TraceException(string.Format("Exception while obtaining Target definitions for TraceProcessorFactory:{0} ",e));
                 
                            }
                            if (processorNavIter == null)
                            {
                                if (_logger.IsErrorEnabled)
                                {
                                    _logger.Info(@"TraceProcessor Definition is missing for the given Package!!!");
                                }
                                throw new TraceInvalidDeviceException(string.Format(@"Collection is not supported for Device {0} ",
                                                                          unCoreNodeList[0].DeviceType));
                            }
                            _dictProcessorNavIter.Add(deviceNode.DeviceType,processorNavIter);
                            // The single MoveNext puts Current on the root node, whose children
                            // are the sources. _getTraceProcessor relies on Current already being
                            // there.
                            processorNavIter.MoveNext();
                        }
                        

                        // Each pass asks the cached root for its child nodes again, and the root
                        // iterator is not advanced further.
                        sourceNavIter = processorNavIter.Current.GetNextGenNodes() ;

                        while (sourceNavIter.MoveNext())
                        {
                            nodeName = sourceNavIter.Current.Name;
                            // Matching uses the enum ToString, so table node names must spell the
                            // member names exactly.
                            if (nodeName == source.ToString())
                            {
                                sourceFound = true;
                                protocolNavIter = sourceNavIter.Current.GetNextGenNodes();
                                while (protocolNavIter.MoveNext())
                                {
                                    if (protocolNavIter.Current.Name == protocol.ToString())
                                    {
                                        protocolFound = true;
                                        // The DCI_IC source has no extract-method level in the
                                        // tables, so the mode check applies only to the others.
                                        if (nodeName != "DCI_IC" )
                                        {
                                            memCollectionMethodIter = protocolNavIter.Current.GetNextGenNodes();
                                            while (memCollectionMethodIter.MoveNext())
                                            {
                                                if (memCollectionMethodIter.Current.Name == extractMethod.ToString())
                                                {
                                                    // Scanning goes on after a match, so the flag only
                                                    // records that at least one child matched.
                                                    extractMethodFound = true;
                                                }
                                            }
                                            if (!extractMethodFound)
                                            {
                                                throw new TraceInvalidSourceException(
                                                     string.Format(
                                                     "TraceCollection mode {0} for source={1} and Protocol = {2} is not supported for device {3}",
                                                     extractMethod,
                                                     source,
                                                     protocol,
                                                     unCoreNodeList[0].DeviceType));
                                            }

                                        }
                                    }
                                }
                                // Checked inside the source match, so a wrong protocol throws
                                // before the source check is reached.
                                if (!protocolFound)
                                {
                                    throw new TraceInvalidProtocolException(
                                                  string.Format("Protocol={0} is not supported for Source={1} for device {2}", 
                                                  protocol,
                                                  source,
                                                  unCoreNodeList[0].DeviceType));
                                }
                            }
                        }
                        if (!sourceFound)
                        {
                            throw new TraceInvalidSourceException(
                                        string.Format("Source={0}  is not supported for device {1} by Trace", 
                                        source,
                                        unCoreNodeList[0].DeviceType));
                        }
            }
        }


        /// <summary>
        /// Follows the same source, protocol and extract-method path as validation and takes the
        /// first child of the last node as the processor name. When no path matches, processorName
        /// stays null, Parse throws, the catch swallows it, and INVALID is returned.
        /// </summary>
        private TraceProcessorEnum _getTraceProcessor(ETraceSource source, ETraceProtocolType protocol,
                                                      EMemoryExtractMethod memoryMethod, LNode device)
        {
            IStateNavIterator traceSourceIterator = null;
            IStateNavIterator protocolIterator = null;
            IStateNavIterator memCollectionMethodIter = null;
            IStateNavIterator processorNavIter = null;
            string nodeName;
            string processorName = null;
            TraceProcessorEnum processor = TraceProcessorEnum.INVALID;
            try
            {
                // Leaves processorNavIter null when the device type was never validated, which is
                // why validation must come first.
                _dictProcessorNavIter.TryGetValue(device.DeviceType, out processorNavIter);

            }
            catch (Exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Info(@"Dictionary of traceProcessorFactory do not have processorNavIter for current devicetype!!!");
 
                }
            }
            traceSourceIterator = processorNavIter.Current.GetNextGenNodes();
            while (traceSourceIterator.MoveNext())
            {
                nodeName = traceSourceIterator.Current.Name;
                if (nodeName == source.ToString())
                {
                    protocolIterator = traceSourceIterator.Current.GetNextGenNodes();
                    while (protocolIterator.MoveNext())
                    {
                        if (protocolIterator.Current.Name == protocol.ToString())
                        {
                            if (nodeName != "DCI_IC")
                            {
                                memCollectionMethodIter = protocolIterator.Current.GetNextGenNodes();
                                while (memCollectionMethodIter.MoveNext())
                                {
                                    if (memCollectionMethodIter.Current.Name == memoryMethod.ToString())
                                    {
                                        // Only the first child is read. This break ends just the
                                        // extract-method loop, so the protocol and source loops
                                        // keep scanning, and a later matching path would replace
                                        // processorName.
                                        IStateNavIterator processorIter = memCollectionMethodIter.Current.GetNextGenNodes();
                                        processorIter.MoveNext();
                                        processorName = processorIter.Current.Name;
                                        break;

                                    }
                                }
                      
                            }
                            else
                            {
                                // Under DCI_IC the processor name is the protocol node's first
                                // child, one level higher than for other sources; this break
                                // leaves the protocol loop.
                                IStateNavIterator processorIter = protocolIterator.Current.GetNextGenNodes();
                                processorIter.MoveNext();
                                processorName = processorIter.Current.Name;
                                break;
                            }
                        }
                    }
                }


            }

            
            try
            {
                processor = (TraceProcessorEnum)Enum.Parse(typeof(TraceProcessorEnum), processorName);
            }
            catch
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Info(@"TraceProcessorEnum do not have definition of CurrentTraceProcessor so returning null!!!");
 
                }
            }

            return processor;
        }
 
  
   

    }
}
