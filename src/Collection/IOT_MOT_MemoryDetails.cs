/*
 * Reads the memory layout that one trace protocol (IOT, MOTDATA or PSMI) occupies on the target,
 * then drives the dumps that pull that memory out. Each of the three protocol loaders fills the
 * public start, end, size, tail-pointer and wrap fields from one of two sources. With no concrete
 * configuration manager, it runs jobs that read DFX hooks on the first enabled uncore. Otherwise
 * it parses configuration strings. Every loader also refreshes a shared cacheline window, which
 * later replaces the computed dump size and feeds the IOT VCU trigger. The triggers and the size
 * helper only read fields the loaders set, so a load has to happen before a dump is triggered;
 * validation can sit in between and throws on inconsistent ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.Composite.Interface;
using Intel.DAL.Services.Trace.Log;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Builders;
using Intel.DAL.Builders.DfxHooks;
using log4net;
using System.IO;
using Intel.DAL.Services.Trace.Private.Configuration;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.Utils;
using System.Diagnostics;


namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// One instance serves the single protocol fixed at construction, and its public fields are
    /// mutable state carried between the load, validate and trigger calls.
    /// </summary>
    internal class IOT_MOT_MemoryDetails
    {
        /// <summary>
        /// Recomputed by the loaders as IOTEndAddr minus IOTStartAddr and cast to 32 bits;
        /// GetProtocolRegionSizeToDump uses it as the full dump size when the buffer has wrapped.
        /// </summary>
        public UInt32  IOTMemorySize ;
        public UInt64 IOTStartAddr;
        public UInt64 IOTEndAddr;
        public Boolean IOTBufferWrap;
        /// <summary>
        /// Built from a HI and a LO register value as HI &lt;&lt; 38 | LO &lt;&lt; 6, so its low
        /// six bits are always zero; without wrap, the dump size is this pointer minus
        /// IOTStartAddr.
        /// </summary>
        public UInt64 IOTTailPointer;

        public UInt32 MOTMemorySize;
        public UInt64 MOTStartAddr;
        public UInt64 MOTEndAddr;
        public UInt64 MOTTailPointer;
        /// <summary>
        /// Unlike IOTBufferWrap, this flag is kept as read even when a cacheline window is set,
        /// because the MOT loader has no override step.
        /// </summary>
        public Boolean MOTBufferWrap;
        /// <summary>
        /// PSMI has no tail pointer or wrap flag, so unless the cacheline window is set, a PSMI
        /// dump always covers the whole start-to-end range.
        /// </summary>
        public UInt64 PSMIStartAddress;
        public UInt64 PSMIEndAddress;
        public UInt64 PSMIMemorySize;
        /// <summary>
        /// Shared cacheline window filled by _GetRegionStartAndNumCL on every protocol load; if
        /// either value is nonzero, every protocol's dump size becomes NumCacheline * 64 and the
        /// IOT wrap flag is cleared, while both zero means no window.
        /// </summary>
        UInt32 _RegionStartCacheline=0;
        UInt32 _RegionNumCacheline=0;
        const UInt32 REGION_CACHELINE_SIZE_BYTES = 64;

        #region private Fields
        private static readonly ILog _logger = LogManager.GetLogger(typeof(IOT_MOT_MemoryDetails));

        private Intel.DAL.Services.Trace.Protocol.ETraceProtocolType _traceProtocol;
        private IServiceRegistry _serviceRegistry = null;
        private Intel.DAL.Services.Trace.Private.Configuration.TraceConfigurationManager _configManager = null;

        private IJobService _jobService;
        private IServiceTargetTopology _topology;
        private LNode _deviceUncore;
        private IServiceDfxHooks _serviceDfxHooks;
        #endregion
        public IOT_MOT_MemoryDetails(IServiceRegistry serviceRegistry, ETraceProtocolType traceProtocol, ITraceConfigurationManager configManager)
        {
            _serviceRegistry = serviceRegistry;
            _traceProtocol = traceProtocol;
            // The as cast yields null for a null argument or for any manager that is not this
            // concrete class, and a null _configManager switches every loader to reading DFX hooks
            // from the target instead of configuration items.
            _configManager = configManager as Intel.DAL.Services.Trace.Private.Configuration.TraceConfigurationManager;
            // With a null registry the job, topology and DFX services are never resolved, so the
            // loaders and triggers all depend on a registry having been passed.
            if (null != serviceRegistry)
            {
                _jobService = _serviceRegistry.GetService<IJobService>();
                _topology = _serviceRegistry.GetService<IServiceTargetTopology>();
                List<LNodeUncore> uncores = _topology.LogicalRoot.FindRelatedLNodeUncores(EEnabledType.Enabled);
                // The first enabled uncore becomes the device that every job here runs on, except
                // KAST; an empty list makes the List indexer throw ArgumentOutOfRangeException.
                _deviceUncore = uncores[0];
                _serviceDfxHooks = _deviceUncore.GetService<IServiceDfxHooks>();
            }            
        }



        /// <summary>
        /// Fills the IOT fields with fixed values instead of reading the target: start 0x50000,
        /// size 0xE000, end 0x5E000. MOTDATA and PSMI leave every field as it was, and the
        /// cacheline window is not touched.
        /// </summary>
        public void LoadAllVCUParameters_Stub()
        {
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:
                    IOTMemorySize =  0xE000; //Initial 
                    IOTStartAddr = 0x50000;
                    IOTEndAddr = IOTStartAddr + IOTMemorySize;


                   
                    if (_logger.IsDebugEnabled)
					{
						_logger.DebugFormat("IOTMemorySize = 0x{0:X} MemRegionStartAddr = {1:X} MemREgionEndAddr = {2:X}"
                            , IOTMemorySize, IOTStartAddr, IOTEndAddr);
					}

                    IOTBufferWrap = false;

                    IOTTailPointer = IOTStartAddr;

                    // The tail finishes at the region end, 0x5E000, so with no wrap and no window
                    // the size helper yields 0x5E000 - 0x50000 = 0xE000, the whole region.
                    IOTTailPointer = IOTStartAddr + IOTMemorySize; // Initial
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.DebugFormat("IOTBufferWrap = {0} IOTTailPointer = {1:X}", IOTBufferWrap, IOTTailPointer);
                    }
                    break;
                case ETraceProtocolType.MOTDATA:

                    break;
                case ETraceProtocolType.PSMI:
                    break;
            }
        }

        /// <summary>
        /// Sets the PSMI start, end and size from either the PSMI.Extraction hook or two
        /// configuration items, using the same 2^23 address scaling as the other protocols.
        /// </summary>
        private void _LoadPSMIMemoryParameters()
        {


            // Loads the cacheline window first, because GetProtocolRegionSizeToDump lets a nonzero
            // window replace PSMIMemorySize.
            _GetRegionStartAndNumCL();
            if (null == _configManager)
            {
                UInt32 rawValue = 0;

                // Hardware path: the hook is read by a job on the uncore and waited on, and only
                // after completion are its parameter values taken from the hook found through the
                // DFX service.
                IJob dfxJob = _jobService.CreateJob("ReadDfxPSMI");
                IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading dfxhook PSMI.Extraction");
                builder.ReadDfxHook("PSMI.Extraction");
                dfxJob.Execute(_deviceUncore).WaitCompletion();
                if (_logger.IsTraceEnabled()) _logger.Trace("Read of PSMI.Extraction complete");
                IDfxHook dfxHookVCU = _serviceDfxHooks.Find("PSMI.Extraction");

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading PSMI StartAddr");
                rawValue = (UInt32)dfxHookVCU.Parameters["StartAddr"].Value;
                // Region addresses are stored in units of 2^23, so a raw value of 3 becomes 3 <<
                // 23 = 0x1800000; widening to UInt64 before the shift keeps the high bits.
                PSMIStartAddress = ((UInt64)rawValue) << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading PSMI EndAddr");
                rawValue = (UInt32)dfxHookVCU.Parameters["EndAddr"].Value;
                PSMIEndAddress = ((UInt64)rawValue) << 23;
                // Unsigned subtraction: an end below the start wraps to a very large size, and
                // ValidateTargetMemoryParameters is the step that rejects that ordering.
                PSMIMemorySize = PSMIEndAddress - PSMIStartAddress;
            }
            else
            {
                UInt32 rawValue = 0;

               

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading PSMI StartAddr");

                // UInt32.Parse throws on a null, empty or non-numeric item and, with default
                // styles, accepts decimal text only, so these items hold decimal field values
                // before the shift.
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "PSMI_StartAddress"));
                PSMIStartAddress = ((UInt64)rawValue) << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading PSMI EndAddr");


                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "PSMI_EndAddress"));
                PSMIEndAddress = ((UInt64)rawValue) << 23;
                PSMIMemorySize = PSMIEndAddress - PSMIStartAddress;

            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("PSMI.Region.Start = {0:X} PSMI.Region.End = {1:X} PSMI.Region.Size = {2:X}", PSMIStartAddress, PSMIEndAddress, PSMIMemorySize);
            }
        }

        
        /// <summary>
        /// Fills the shared cacheline window from the IOT.Extraction.RegionCfg hook or from two
        /// configuration items; each protocol loader calls it, so the window always reflects the
        /// most recent load.
        /// </summary>
        private void _GetRegionStartAndNumCL()
        {
            if (_logger.IsTraceEnabled()) _logger.Trace("Reading dfxhook IOT.Extraction.RegionCfg");
            if (null == _configManager)
            {
                IJob job = _jobService.CreateJob("ReadDfxIOT");

                IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(job.Main);
                
                builder.ReadDfxHook("IOT.Extraction.RegionCfg");
                // The read must complete before Find, since the StartCacheLine and NumCacheLine
                // values are taken from the hook right after.
                job.Execute(_deviceUncore).WaitCompletion();
            
                if (_logger.IsTraceEnabled()) _logger.Trace("Read of IOT.Extraction.RegionCfg complete");

                IDfxHook dfxHookBufferCfg = _serviceDfxHooks.Find("IOT.Extraction.RegionCfg");
                
                _RegionStartCacheline = (UInt32)dfxHookBufferCfg.Parameters["StartCacheLine"].Value;
                _RegionNumCacheline = (UInt32)dfxHookBufferCfg.Parameters["NumCacheLine"].Value;
            }
            else
            {
                
                // A missing or non-numeric item throws here before any protocol address is read,
                // since every loader calls this first.
                _RegionStartCacheline = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "ExtractionStartCacheLine"));
                _RegionNumCacheline = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "ExtractionNumCacheLine"));
            }
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("Extraction region Start cacheline = {0}", _RegionStartCacheline);
                _logger.DebugFormat("Extraction region Num cacheline = {0}", _RegionNumCacheline);
            }
        }



        /// <summary>
        /// Reads the IOT region from IOT.Storage and then the wrap flag and tail pointer from
        /// IOT.Status in a second job, or the matching configuration items. It finally clears the
        /// wrap flag when a cacheline window is set.
        /// </summary>
        private void _LoadIOTMemoryParameters()
        {
            _GetRegionStartAndNumCL();
            if (null == _configManager)
            {
                UInt32 rawValue = 0;

                IJob dfxJob = _jobService.CreateJob("ReadDfxIOT");

                //Get the IOT properties -> Memory Size
                IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading dfxhook IOT.Storage");
                builder.ReadDfxHook("IOT.Storage");
                dfxJob.Execute(_deviceUncore).WaitCompletion();
                if (_logger.IsTraceEnabled()) _logger.Trace("Read of IOT.Storage complete");
                IDfxHook dfxHookVCU = _serviceDfxHooks.Find("IOT.Storage");

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOTMemorySize");
                IOTMemorySize = (UInt32)dfxHookVCU.Parameters["IOTMemorySize"].Value;


                if (_logger.IsTraceEnabled()) _logger.Trace("Reading MemRegionStartAddr");
                rawValue = (UInt32)dfxHookVCU.Parameters["MemRegionStartAddr"].Value;
                IOTStartAddr = ((UInt64)rawValue) << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading MemRegionEndAddr");
                rawValue = (UInt32)dfxHookVCU.Parameters["MemRegionEndAddr"].Value;
                IOTEndAddr = ((UInt64)rawValue) << 23;
                // The size is taken from the scaled addresses; for example, raw start 2 and raw
                // end 4 give 0x1000000 and 0x2000000, so the size is 0x1000000.
                IOTMemorySize = (UInt32)(IOTEndAddr - IOTStartAddr);
                
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("IOTMemorySize = 0x{0:X} MemRegionStartAddr = {1:X} MemREgionEndAddr = {2:X}"
                        , IOTMemorySize, IOTStartAddr, IOTEndAddr);
                }


                


                // The status hook is read in its own job after the storage job has completed,
                // reusing the builder variable for the new job.
                IJob statusJob = _jobService.CreateJob("ReadDfxStatus");
                builder = _jobService.GetBuilder<IBuilderDfxHooks>(statusJob.Main);
                builder.ReadDfxHook("IOT.Status");
                statusJob.Execute(_deviceUncore).WaitCompletion();
                dfxHookVCU = _serviceDfxHooks.Find("IOT.Status");

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading Overflow");
                IOTBufferWrap = (Boolean)dfxHookVCU.Parameters["BufferWrap"].Value;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading OCLAPointerHI");
                rawValue = (UInt32)dfxHookVCU.Parameters["OCLAPointerHI"].Value;
                // HI supplies the bits from 38 upward and LO the bits 6 to 37; HI=1 and LO=0x10
                // give 0x4000000000 | 0x400 = 0x4000000400.
                IOTTailPointer = (((UInt64)rawValue) << 38);
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading OCLAPointerLO");
                rawValue = (UInt32)dfxHookVCU.Parameters["OCLAPointerLO"].Value;

                // The fields do not overlap, because LO shifted by 6 ends at bit 37 and HI starts
                // at bit 38, so OR gives the same result as adding.
                IOTTailPointer |= ((UInt64)rawValue << 6);
            }
            else
            {
                UInt32 rawValue = 0;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOTMemorySize");
                IOTMemorySize = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_MemorySize"));

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading MemRegionStartAddr");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_StartAddress"));
                IOTStartAddr = ((UInt64)rawValue) << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading MemRegionEndAddr");

                
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_EndAddress"));
                
                IOTEndAddr = ((UInt64)rawValue) << 23;
                IOTMemorySize = (UInt32)(IOTEndAddr - IOTStartAddr);
                
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("IOTMemorySize = 0x{0:X} MemRegionStartAddr = {1:X} MemREgionEndAddr = {2:X}"
                        , IOTMemorySize, IOTStartAddr, IOTEndAddr);
                }

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading Overflow");
                string wrappedSetting=_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_IsWrapped");
                // Wrap is true only for exactly "1" or a case-insensitive "true"; a missing item
                // (null) or any other text means not wrapped.
                IOTBufferWrap = (wrappedSetting != null && (wrappedSetting == "1" || wrappedSetting.ToLower() == "true"));
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading OCLAPointerHI");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_OCLAPointerHI"));
                IOTTailPointer = (((UInt64)rawValue) << 38);
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading OCLAPointerLO");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "IOT_OCLAPointerLO"));
                IOTTailPointer |= ((UInt64)rawValue << 6);

            }
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("IOTBufferWrap = {0} IOTTailPointer = {1:X}", IOTBufferWrap, IOTTailPointer);
                _logger.DebugFormat("IOT.Region.Start = {0:X} IOT.Region.End = {1:X} IOT.Region.Size = {2:X}", IOTStartAddr, IOTEndAddr, IOTMemorySize);
            }
            // When a cacheline window is set, the dump size comes from the window rather than the
            // wrap state, so wrap is forced false. LoadTargetMemoryParameters then reports data
            // only when the tail differs from the start.
            if (_RegionStartCacheline != 0 || _RegionNumCacheline != 0)
            {
                if (_logger.IsDebugEnabled) _logger.Debug("Overriding wrap ");
                IOTBufferWrap = false;
            }


        
        }
        /// <summary>
        /// Reads the MOT tail pointer, wrap flag and region in three separate hook jobs, or the
        /// matching configuration items, with the same HI &lt;&lt; 38 | LO &lt;&lt; 6 pointer
        /// layout and 2^23 address scaling as IOT.
        /// </summary>
        private void _LoadMOTDATAMemoryParameters()
        {

            _GetRegionStartAndNumCL();

            if (null == _configManager)
            {

                UInt32 rawValue = 0;

                IJob pointerJob = _jobService.CreateJob("ReadDfxMOTAddressPointer");
                IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(pointerJob.Main);
                builder.ReadDfxHook("IOT.Sources.MOT.AddressPointer");
                pointerJob.Execute(_deviceUncore).WaitCompletion();
                IDfxHook dfxHookVCU = _serviceDfxHooks.Find("IOT.Sources.MOT.AddressPointer");

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.AddressPointer.Hi");
                rawValue = (UInt32)dfxHookVCU.Parameters["Hi"].Value;
                // Same pointer layout as IOT: Hi=2 and Low=1 give 0x8000000000 | 0x40 =
                // 0x8000000040.
                MOTTailPointer = (((UInt64)rawValue) << 38);
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.AddressPointer.Low");
                rawValue = (UInt32)dfxHookVCU.Parameters["Low"].Value;
                MOTTailPointer |= ((UInt64)rawValue << 6);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("MOT.Addr.HI = {0:X} MOT.ADDr.low = {1:X} ", (UInt32)dfxHookVCU.Parameters["Hi"].Value, (UInt32)dfxHookVCU.Parameters["Low"].Value);
                }

                IJob wrapJob = _jobService.CreateJob("ReadDfxMOTBufferWrap");
                builder = _jobService.GetBuilder<IBuilderDfxHooks>(wrapJob.Main);
                builder.ReadDfxHook("IOT.Sources.MOT.BufferWrap");
                wrapJob.Execute(_deviceUncore).WaitCompletion();
                dfxHookVCU = _serviceDfxHooks.Find("IOT.Sources.MOT.BufferWrap");
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.BufferWrap.Wrap");
                // The wrap flag comes from its own hook, so its job has to complete before the
                // value is cast to Boolean.
                MOTBufferWrap = (Boolean)dfxHookVCU.Parameters["Wrap"].Value;

                IJob regionJob = _jobService.CreateJob("ReadDfxMOTRegion");
                builder = _jobService.GetBuilder<IBuilderDfxHooks>(regionJob.Main);
                builder.ReadDfxHook("IOT.Sources.MOT.Region");
                regionJob.Execute(_deviceUncore).WaitCompletion();
                dfxHookVCU = _serviceDfxHooks.Find("IOT.Sources.MOT.Region");

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.STart");
                rawValue = (UInt32)dfxHookVCU.Parameters["Start"].Value;
                // MOT region bounds use the same 2^23 units, so raw Start 1 becomes 0x800000.
                MOTStartAddr = (UInt64)rawValue << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.End");
                rawValue = (UInt32)dfxHookVCU.Parameters["End"].Value;
                MOTEndAddr = (UInt64)rawValue << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.MOTMemorySize");
                MOTMemorySize = (UInt32)dfxHookVCU.Parameters["MOTMemorySize"].Value;
                MOTMemorySize = (UInt32)(MOTEndAddr - MOTStartAddr);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("MOT.Region.STart = {0:X} MOT.Region.End = {1:X} MOT.Region.MOtMemorySize = {2:X}",
                        (UInt32)dfxHookVCU.Parameters["Start"].Value,
                        (UInt32)dfxHookVCU.Parameters["End"].Value,
                        (UInt32)dfxHookVCU.Parameters["MOTMemorySize"].Value);
                    _logger.DebugFormat("MOTTailPointer = {0:X} MOTBufferWrap = {1} MOTSTartAddr = {2:X} MOTEndAddr = {3}",
                        MOTTailPointer,MOTBufferWrap,MOTStartAddr, MOTEndAddr);
                }
            }
            else
            {
                UInt32 rawValue = 0;

                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.AddressPointer.Hi");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_PointerHI"));
                MOTTailPointer = (((UInt64)rawValue) << 38);
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.AddressPointer.Low");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_PointerLO"));
                
                MOTTailPointer |= ((UInt64)rawValue << 6);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("MOT.Addr.HI = {0:X} MOT.ADDr.low = {1:X} "
                        , UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_PointerHI")), UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_PointerLO")));
                }

                
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.BufferWrap.Wrap");

                string wrappedSetting = _configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_IsWrapped");
                // Same parsing rule as the IOT wrap item: only "1" or a case-insensitive "true"
                // count as wrapped.
                MOTBufferWrap = (wrappedSetting != null && (wrappedSetting == "1" || wrappedSetting.ToLower() == "true"));


                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.STart");
                rawValue =    UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_StartAddress"));
                MOTStartAddr = (UInt64)rawValue << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.End");
                rawValue = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_EndAddress"));
                MOTEndAddr = (UInt64)rawValue << 23;
                if (_logger.IsTraceEnabled()) _logger.Trace("Reading IOT.Sources.MOT.Region.MOTMemorySize");
                MOTMemorySize = UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_MemorySize"));
                MOTMemorySize = (UInt32)(MOTEndAddr - MOTStartAddr);
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("MOT.Region.STart = {0:X} MOT.Region.End = {1:X} MOT.Region.MOtMemorySize = {2:X}",
                        UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_StartAddress")),
                            _configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_EndAddress"),
                            UInt32.Parse(_configManager.GetTraceConfigurationItemValue(_deviceUncore, "MOT_MemorySize")));
                    _logger.DebugFormat("MOTTailPointer = {0:X} MOTBufferWrap = {1} MOTSTartAddr = {2:X} MOTEndAddr = {3}",
                        MOTTailPointer, MOTBufferWrap, MOTStartAddr, MOTEndAddr);
                }
            }
        }
        /// <summary>
        /// Loads the fields for the configured protocol and reports whether anything is left to
        /// dump. The answer is true when the buffer wrapped or the tail moved away from the start;
        /// for example, start and tail both at 0x1000000 with no wrap give false. PSMI and any
        /// other protocol always return true.
        /// </summary>
        public bool LoadTargetMemoryParameters()
        {
            bool moreDataToDump = true;
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:

                    _LoadIOTMemoryParameters();
                    // After an IOT load with a cacheline window, wrap is already false, so the
                    // answer then depends only on the tail.
                    moreDataToDump = IOTBufferWrap || (IOTStartAddr != IOTTailPointer);
                    break;
                case ETraceProtocolType.MOTDATA:
                    _LoadMOTDATAMemoryParameters();
                    moreDataToDump = MOTBufferWrap || (MOTStartAddr != MOTTailPointer);
                    break;
                case ETraceProtocolType.PSMI:
                    _LoadPSMIMemoryParameters();
                    break;

            }
            return moreDataToDump;       
        }

        /// <summary>
        /// Throws a plain Exception describing the first inconsistent range it cannot accept; the
        /// bounds are inclusive, so a tail equal to the end passes. Protocols outside the switch
        /// pass unchecked.
        /// </summary>
        public void ValidateTargetMemoryParameters()
        {
            string strErrorMessage = null;
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:
                    if (IOTEndAddr < IOTStartAddr)
                    {
                        strErrorMessage = "IOTEndAddr: " + IOTEndAddr + " is less than IOTStartAddr: " + IOTStartAddr;
                    }
                    // This check runs after the order check, so when both fail (an end below the
                    // start usually fails both), the tail message replaces the order message.
                    if (!((IOTTailPointer >= IOTStartAddr) && (IOTTailPointer <= IOTEndAddr)))
                    {
                        strErrorMessage = "IOTTailPointer: " + IOTTailPointer + " doesn't fall in IOTStartAddr: " + IOTStartAddr + " and IOTEndAddr: " + IOTEndAddr;
                    }
                    break;
                case ETraceProtocolType.MOTDATA:
                    if (MOTEndAddr < MOTStartAddr)
                    {
                        strErrorMessage = ("MOTEndAddr: " + MOTEndAddr + " is less than MOTStartAddr: " + MOTStartAddr);
                    }
                    if (!((MOTTailPointer >= MOTStartAddr) && (MOTTailPointer <= MOTEndAddr)))
                    {
                        strErrorMessage = ("MOTTailPointer: " + MOTTailPointer + " doesn't fall in MOTStartAddr: " + MOTStartAddr + " and MOTEndAddr: " + MOTEndAddr);
                    }
                    break;
                case ETraceProtocolType.PSMI:
                    if(PSMIEndAddress < PSMIStartAddress)
                    {
                        strErrorMessage = ("PSMIEndAddr: " + PSMIEndAddress + " is less than PSMIStartAddr: " + PSMIStartAddress);
                    }
                    break;
            }
            if (null != strErrorMessage)
            {
                throw new Exception(strErrorMessage);
            }
        }
        
        /// <summary>
        /// Requests the CloseDump hook, trying up to three times with a 2000 ms wait per attempt.
        /// Each exception is followed by a 100 ms sleep and an error log entry, and the first
        /// attempt that completes without an exception breaks out. After three failures the method
        /// returns without throwing.
        /// </summary>
        public void CloseVCUDump()
        {
            IDfxHook dfxHookVCU = _serviceDfxHooks.Find("IOT.Extraction.CloseDump");
            IJob dfxJob = null;
            for (int i = 1; i <= 3; i++)
            {
                try
                {
                    dfxJob = _jobService.CreateJob("WriteDfx");
                    IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);
                    builder.RequestDfxHook(dfxHookVCU.Path);
                    dfxJob.Execute(_deviceUncore).WaitCompletion(2000);
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(100);
                    _logger.Error("Error while executing CloseDump ", e);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Only the execution and wait are guarded: job creation, the hook lookup and the request
        /// can still throw to the caller, while an execution failure is only logged.
        /// </summary>
        public void AbortVCUDump()
        {
            IJob dfxJob = _jobService.CreateJob("WriteDfx");
            IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);
            // The Collect hook list is requested before Find looks up AbortDump.
            _serviceDfxHooks.GetSupportedDfxHooks(EClass.Collect);
            IDfxHook dfxHookVCU = _serviceDfxHooks.Find("IOT.Extraction.AbortDump");
            builder.RequestDfxHook(dfxHookVCU.Path);
            try
            {
                dfxJob.Execute(_deviceUncore).WaitCompletion(2000);
            }
            catch (Exception e)
            {
                _logger.Error("Error while executing AbortDump ", e);
            }
        }
        /// <summary>
        /// Sets the VCU extraction hook's region for the current protocol and runs it on the
        /// uncore, waiting up to 5000 ms. For a protocol outside the switch, the job executes with
        /// no hook requested.
        /// </summary>
        public void triggerVCUDump()
        {
            IJob dfxJob = _jobService.CreateJob("WriteDfx");
            IServiceDfxHooks vcuDfx = _deviceUncore.GetService<IServiceDfxHooks>();
            IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:
                    //writing to VCU registers
                    IDfxHook dfxHookVCU = vcuDfx.Find("IOT.Extraction.VCU");
                    dfxHookVCU.Parameters["RegionSelect"].Value = "OCLA_Region";
                    // The cacheline window comes from the last load, so a load has to precede this
                    // trigger; with no window configured, both offset and count are written as 0.
                    dfxHookVCU.Parameters["DCacheLinesOffset"].Value = _RegionStartCacheline;

                    dfxHookVCU.Parameters["NumDCacheLines"].Value = _RegionNumCacheline;
                    builder.RequestDfxHook("IOT.Extraction.VCU");
                    break;
                case ETraceProtocolType.MOTDATA:
                    dfxHookVCU = vcuDfx.Find("IOT.Extraction.VCU");
                    dfxHookVCU.Parameters["RegionSelect"].Value = "MOT_Region";
                    builder.RequestDfxHook("IOT.Extraction.VCU");
                    break;
                case ETraceProtocolType.PSMI:
                    //writing to VCU registers
                    dfxHookVCU = vcuDfx.Find("IOT.Extraction.VCU");
                    dfxHookVCU.Parameters["RegionSelect"].Value = "expose_region";
                    builder.RequestDfxHook("IOT.Extraction.VCU");
                    break;
            }

            dfxJob.Execute(_deviceUncore).WaitCompletion(5000);
        }

        /// <summary>
        /// Starts a KAST dump of the current protocol's region on the first enabled thread node
        /// rather than the uncore. The start and size come from the fields of the last load.
        /// </summary>
        public void triggerKASTDump()
        {
            IJobService jsKAST = _serviceRegistry.GetService<IJobService>();
            IJob dfxJob = jsKAST.CreateJob("WriteDfx");
            //Get Thread Node so that job can be scheduled on thread node
            LNode deviceThread = _serviceRegistry.GetService<IServiceTargetTopology>().LogicalRoot.FindRelatedLNodeThreads(EEnabledType.Enabled)[0];
            IBuilderDfxHooks builder = jsKAST.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);

            builder.RequestDfxHook("Kast");
            UInt64 memoryStartAddress=0;
            UInt64 sizeOfBuffer=0;

            GetProtocolRegionSizeToDump(_traceProtocol, out memoryStartAddress, out sizeOfBuffer);

            // A zero size throws TraceException before any KAST parameter is written or the job
            // runs; for example, an unwrapped buffer whose tail equals its start, or an unlisted
            // protocol.
            if (sizeOfBuffer == 0)
            {
                _logger.Debug("No Data to Collect from Target");
                throw new TraceException("No Data to Collect from Target");
            }
            // For IOT with no window or wrap, start 0x1000000 and tail 0x1000400 write a start of
            // 0x1000000 and a size of 0x400.
            builder.WriteParameter("Kast", "KastStartAddress", new DfxValue(memoryStartAddress));
            builder.WriteParameter("Kast", "KastSize", new DfxValue(sizeOfBuffer));
            builder.WriteParameter("Kast", "StartKastDump", new DfxValue(true));
            dfxJob.Execute(deviceThread).WaitCompletion();
        }

        /// <summary>
        /// Only IOT selects the cache region; for other protocols the job still executes with
        /// nothing requested. The receipt is returned after a wait of up to 5000 ms, so the caller
        /// can inspect its outcome.
        /// </summary>
        public void triggerVCUCacheDump(out IExecutionReceipt JobReceiptVCUTrigger)
        {
            IJob dfxJob = _jobService.CreateJob("WriteDfx");
            IBuilderDfxHooks builder = _jobService.GetBuilder<IBuilderDfxHooks>(dfxJob.Main);
            IDfxHook dfxHookVCU;
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:
                    dfxHookVCU = _serviceDfxHooks.Find("IOT.Extraction.VCU");
                    dfxHookVCU.Parameters["RegionSelect"].Value = "cache_region";
                    builder.RequestDfxHook("IOT.Extraction.VCU");
                    break;
            }
            JobReceiptVCUTrigger = dfxJob.Execute(_deviceUncore);
            JobReceiptVCUTrigger.WaitCompletion(5000);
        }
        /// <summary>
        /// Runs the global procedure named after the job on the first enabled uncore under pkgNode,
        /// not the cached uncore. It passes the memory mode as its enum name followed by HubID and
        /// llcConfigured, in that order, and waits with no timeout.
        /// </summary>
        public void triggerVCUHSXCacheDump(LNode pkgNode,EMemoryExtractMethod targetMemMode, BitData HubID, BitData llcConfigured, out IExecutionReceipt JobReceiptVCUTrigger)
        {
            string jobName = "TRACE_COLLECTION_IOT_CACHE";
            IJob dfxJob = _jobService.CreateJob(jobName);
            LNode uncoreNode = pkgNode.FindDescendants<LNodeUncore>(EEnabledType.Enabled)[0];
            
            try
            {
                dfxJob.Main = _jobService.GetGlobalProcedure(uncoreNode, jobName);
            }
            catch (Exception e)
            {
                // A missing procedure surfaces as TraceException with the lookup failure kept as
                // the inner exception, so callers handle one exception type.
                throw new TraceException("Procedure not found for Triggering Live Collection data", e);
            }

            object[] HSXTriggerParameters = new object[] { targetMemMode.ToString(), HubID, llcConfigured};
            JobReceiptVCUTrigger = dfxJob.Execute(uncoreNode,HSXTriggerParameters);
           
            JobReceiptVCUTrigger.WaitCompletion();
        }

        /// <summary>
        /// Computes the start and size to dump for a protocol from the last loaded fields. A
        /// nonzero cacheline window wins for every protocol: 16 cachelines give 16 * 64 = 1024
        /// bytes. Otherwise a wrapped buffer dumps its whole region and an unwrapped one dumps from
        /// start to tail. Unlisted protocols get zero for both.
        /// </summary>
        public void GetProtocolRegionSizeToDump(ETraceProtocolType protocolType, out ulong startAddress, out ulong sizeOfBuffer)
        {
            switch (protocolType)
            {
                case ETraceProtocolType.IOT:
                    startAddress = IOTStartAddr;
                    if (_RegionStartCacheline != 0 || _RegionNumCacheline != 0)
                    {
                        sizeOfBuffer = _RegionNumCacheline* REGION_CACHELINE_SIZE_BYTES;
                    }
                    else
                    {
                        // Unwrapped example: start 0x1000000 and tail 0x1000400 give 0x400; a
                        // wrapped buffer uses the full IOTMemorySize instead.
                        sizeOfBuffer = (IOTBufferWrap) ? IOTMemorySize : (IOTTailPointer - IOTStartAddr);
                    }
                    break;
                case ETraceProtocolType.MOTDATA:
                    startAddress = MOTStartAddr;
                    if (_RegionStartCacheline != 0 || _RegionNumCacheline != 0)
                    {
                        sizeOfBuffer = _RegionNumCacheline * REGION_CACHELINE_SIZE_BYTES;
                    }
                    else
                    {
                        sizeOfBuffer = (MOTBufferWrap) ? MOTMemorySize : (MOTTailPointer - MOTStartAddr);
                    }
                    break;
                case ETraceProtocolType.PSMI:
                    startAddress = PSMIStartAddress;
                    if (_RegionStartCacheline != 0 || _RegionNumCacheline != 0)
                    {
                        sizeOfBuffer = _RegionNumCacheline * REGION_CACHELINE_SIZE_BYTES;
                    }
                    else
                    {
                        // PSMI has no tail, so without a window its whole loaded region size is
                        // used.
                        sizeOfBuffer = PSMIMemorySize;
                    }
                    break;
                default:
                    startAddress = 0;
                    sizeOfBuffer = 0;
                    break;
            }
        }
    }
}
