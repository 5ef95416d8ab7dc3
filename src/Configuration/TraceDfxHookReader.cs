/*
 * Reads the current values of trace configuration items from DFX hooks on target nodes. AddTask
 * groups items by scope, giving each scope one job with a hook builder and queuing each distinct
 * hook path once per scope. ExecuteJob then picks the nodes for each scope under a package node
 * and runs that scope's job on each. It flattens each node's collect-class hook tree into a
 * path-keyed map, fills a wrapper per item through LoadHookValueForNode and stores those that got
 * a value. CleanUp disposes the jobs and clears all per-scope state. Callers must pre-create the
 * inner dictionary for every node a scope targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Builders.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Builders.TargetHooks;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.Trace.Utils;
using Intel.DAL.Services.Trace.Hooks;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    class TraceDfxHookReader:ITraceHookReader
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(TraceDfxHookReader));
        /// <summary>
        /// Maps a scope name to the job that reads its hooks; the job is created on the first
        /// AddTask for that scope and disposed by CleanUp.
        /// </summary>
        Dictionary<string, IJob> _dictScope2Job;
        /// <summary>
        /// Tracks the hook paths queued per scope (scope and path), so a path is queued once in each
        /// scope's job.
        /// </summary>
        List<string> _dfxHookRead;
        /// <summary>
        /// Maps a scope name to the builder taken from its job's Main; hook reads are queued on it.
        /// </summary>
        Dictionary<string, IBuilderDfxHooks> _dictScope2Builder;
        IServiceRegistry _serviceRegistry;
        IServiceTargetDefinitions _tdefs;
        IJobService _jobSrvc;
        /// <summary>
        /// Scope names are matched exactly, case included, in ExecuteJob; items with any other
        /// scope are kept but never read.
        /// </summary>
        const string cLNODEUNCORE = "LNodeUncore";
        const string cLNODECORE = "LNodeCore";
        const string cLNODETHREAD = "LNodeThread";
        /// <summary>
        /// Value type names are compared against the item's ValueType after upper-casing.
        /// </summary>
        const string cENUM = "ENUM";
        const string cINTEGER = "INTEGER";
        const string cBOOLEAN = "BOOLEAN";
        const string cLONG = "LONG";
        const string cPERCENTAGE = "PERCENTAGE";
        const string cSTRING = "STRING";
        const string cBITDATA = "BITDATA";
        const string TRACE_MODEL = "trace_model";

        /// <summary>
        /// Maps a scope name to its items in AddTask order; ExecuteJob runs one pass per key.
        /// </summary>
        Dictionary<string, List<ITraceConfigurationItem>> _dictScope2Config = new Dictionary<string, List<ITraceConfigurationItem>>();

        /// <summary>
        /// TS  - DfxAccessAdapter to access Hooks
        /// TDefs - To query TDefs
        /// Job - To execute jobs
        /// </summary>
        /// <param name="serviceRegistry"></param>
        public TraceDfxHookReader(IServiceRegistry serviceRegistry)
        {
            if (serviceRegistry == null)
            {
                throw new ArgumentNullException("serviceRegistry");
            }
            _serviceRegistry = serviceRegistry;
            _jobSrvc = _serviceRegistry.GetService<IJobService>();
            _dictScope2Job = new Dictionary<string, IJob>();
            _dictScope2Builder = new Dictionary<string, IBuilderDfxHooks>();
            _dfxHookRead = new List<string>();
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
        }

        /// <summary>
        /// Scope must be non-null, since it keys the dictionaries.
        /// </summary>
        public void AddTask(TraceConfigurationItem configItem)
        {
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Inside AddTask({0})", configItem == null ? null : configItem.Name);
            }

            if (configItem == null)
            {
                throw new ArgumentNullException("configItem");
            }

            IJob job =null;
            IBuilderDfxHooks builder=null;
            if (!_dictScope2Job.TryGetValue(configItem.Scope, out job))
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("AddTask: Found new Scope:{0} Creating Job and DfxBuilder for it", configItem.Scope);
                }
                
                // The job is named by appending the scope to a fixed prefix, and its builder is
                // bound to job.Main.
                job = _jobSrvc.CreateJob("ReadDfxHooksConfig" + configItem.Scope);
                _dictScope2Job[configItem.Scope] = job;
                builder = _jobSrvc.GetBuilder<IBuilderDfxHooks>(job.Main);
                _dictScope2Builder[configItem.Scope] = builder;
            }
            else
            {
                builder = _dictScope2Builder[configItem.Scope];
            }

            // The key looks like "LNodeCore:x.y". A repeated path in the same scope queues no
            // second read, while the same path in another scope does, because each scope has its
            // own job.
            if (!_dfxHookRead.Contains(configItem.Scope + ":" + configItem.HookPath))
            {
                builder.ReadDfxHook(configItem.HookPath);
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("AddTask: Adding ReadDfxHook task for Hook {0} Scope{1}", configItem.HookPath, configItem.Scope);
                }
                _dfxHookRead.Add(configItem.Scope + ":" + configItem.HookPath);
            }
            else
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("AddTask: Hook {0} with Scope {1} is already read skipping it", configItem.HookPath, configItem.Scope);
                }
            }

            // The item is recorded even when its hook was already queued, so several items, such
            // as different parameters of one hook, share a single read.
            if (!_dictScope2Config.ContainsKey(configItem.Scope))
            {
                _dictScope2Config[configItem.Scope] = new List<ITraceConfigurationItem>();
            }

            // Scope to List of ConfigItems
            _dictScope2Config[configItem.Scope].Add(configItem);

            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Exiting AddTask");
            }
        }

        //// Flatten the DfxHook tree to a single dimensional list for easy viewing
        public static void FlattenTreeToList(List<IDfxHook> lstHook, ref SortedDictionary<string, IDfxHook> output)
        {
            // A recursive depth-first walk that stores each hook and all its descendants under
            // their Path. A later hook with a path already seen replaces the earlier one, and a
            // null or empty list leaves the output unchanged.
            if (lstHook == null || lstHook.Count==0)
            {
                return;
            }

            foreach (IDfxHook hook in lstHook)
            {
                output[hook.Path] = hook;
                FlattenTreeToList(hook.GetChildrenNavs(),ref output);
            }
        }


        /// <summary>
        /// 1. Execute hardware DFX hook read }-- @Task1
        /// 2. Load path to root of collecting hooks into dictionary  }-- @Task2
        /// 3. For earch path to be read, lookup hook in created dictionary }-- @Task2
        /// 4. Lookup Parameter from above lookup up hook object and read value }-- @Task2
        /// </summary>
        /// <param name="nodePkg"></param>
        /// <param name="dict2Populate"> Populate ConfigItem.Value</param>
        public void ExecuteJob(LNode nodePkg, ref Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>> dict2Populate)
        {
            // For each scope, finds the target nodes, runs the job on each, then fills each item
            // from that node's hooks. A TraceException from an item aborts the whole call; other
            // item errors only skip that item.
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Inside ExecuteJob({0})", nodePkg == null ? null : nodePkg.Name);
            }

            
            if (nodePkg == null)
            {
                throw new ArgumentNullException("node");
            }
            if (dict2Populate == null)
            {
                throw new ArgumentNullException("dict2Populate");
            }

            List<LNodeUncore> nodeUCs = nodePkg.FindRelatedLNodeUncores();
            LNode traceUnCore = null;
            // Only the first matching uncore is used.
            foreach (LNodeUncore lnuc in nodeUCs)
            {
                // This lookup uses the trace_model table, not the traceprocessorfactory table used
                // by the template loader. If no uncore has it, the uncore scope has no node to read.
                if (_tdefs.GetTableNames(lnuc.DeviceType).Contains(TRACE_MODEL))
                {
                    traceUnCore = lnuc;
                    break;
                }
            }

            foreach (string strScopeName in _dictScope2Config.Keys)
            {
                // This Job is expected to read a list of configuration items passed by the lower layer to populate the Value field
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("ExecuteJob: Executing Job for all LNodes with Scope {0}", strScopeName);
                }
                List<LNode> lstLNodes = new List<LNode>();
                // An unknown scope yields an empty node list, so its items are silently skipped.
                switch (strScopeName)
                {
                    case cLNODEUNCORE:
                        if (traceUnCore != null)
                            lstLNodes.Add(traceUnCore);// This scenario is considered for a case like CONFIG_BUS 
                        break;
                    case cLNODECORE:
                        foreach (LNodeCore lnCore in nodePkg.FindRelatedLNodeCores())
                        {
                            lstLNodes.Add(lnCore);
                        }
                        break;
                    case cLNODETHREAD:
                        //// lookup all active LNodeThreads
                        foreach (LNodeThread lnThrd in nodePkg.FindRelatedLNodeThreads())
                        {
                            lstLNodes.Add(lnThrd);
                        }
                        break;
                    default:
                        break;
                }
                

                // The same Job cnan be executed for all LNodes
                foreach (LNode triggerNode in lstLNodes)
                {
                    if (_logger.IsInfoEnabled)
                    {
                        _logger.InfoFormat("ExecuteJob: Executing Job for LNode with Name {0}", triggerNode.Name);
                    }

                    // Precondition: the caller must have added a non-null inner dictionary for
                    // each target node. Otherwise ArgumentException stops the run part-way, with
                    // nodes already processed left filled.
                    if (!dict2Populate.ContainsKey(triggerNode) || dict2Populate[triggerNode] == null)
                    {
                        throw new ArgumentException("Dictionary not initialized as expected", "dict2Populate");
                    }

                    // Time consuming, constantly being triggered from config layer
                    {
                        // Errors from running the job are logged at debug level and swallowed; the
                        // lookup below still runs on whatever hooks the node's service returns.
                        try
                        {
                            IServiceDfxHooks dfxHooks = triggerNode.GetService<IServiceDfxHooks>();
                            dfxHooks.GetHooksByClass(EClass.Collect);
                            // WaitCompletion blocks until the job finishes on this node, so the
                            // hooks are read before the lookup below.
                            _dictScope2Job[strScopeName].Execute(triggerNode).WaitCompletion();
                        }
                        catch (Exception exp)
                        {
                            if (_logger.IsDebugEnabled)
                            {
                                _logger.Debug("Unable to execute ReadHooks job due to exception " + exp);
                            }
                        }
                    }

                    
                    //// Create a flat unified list of ALL Hooks
                    IServiceDfxHooks serviceHooks = triggerNode.GetService<IServiceDfxHooks>();
                    TraceConfigurationWrapper newConfigItem=null;
                    //// alphabetically sorted output string names
                    SortedDictionary<string, IDfxHook> dictPath2NodeHooks = new SortedDictionary<string, IDfxHook>();//@ Node Task2
                    // The map is rebuilt for every node, so each node's items are filled from that
                    // node's own hooks.
                    FlattenTreeToList(serviceHooks.GetHooksByClass(EClass.Collect),ref dictPath2NodeHooks);
                    foreach (TraceConfigurationItem srcConfigItem in _dictScope2Config[strScopeName])
                    {
                        try
                        {
                            // A fresh wrapper per node and item carries the value; the wrapper,
                            // not the source item, is what gets stored.
                            newConfigItem = srcConfigItem.CreateWrapper();
                            LoadHookValueForNode(triggerNode, newConfigItem,dictPath2NodeHooks);
                            // Items without a value are not stored. Keys are upper-cased, so names
                            // differing only in case overwrite each other within one node's
                            // dictionary.
                            if (newConfigItem.Value != null)
                            {
                                if (_logger.IsInfoEnabled)
                                {
                                    _logger.InfoFormat("ExecuteJob: Filling the Value for ConfigurationItem {0} with Value {1}", newConfigItem.Name, newConfigItem.Value);
                                }
                                dict2Populate[triggerNode][newConfigItem.Name.ToUpper()] = newConfigItem;
                            }
                        }
                        catch (TraceException te)
                        {
                            // A TraceException ends ExecuteJob. Any other exception, such as one
                            // raised by a null HookPath key, is logged at debug level and the item
                            // is skipped.
                            throw te;
                        }
                        catch (Exception exp)
                        {
                            // Ignore exception and store the configitem as if
                            if (_logger.IsDebugEnabled)
                            {
                                _logger.Debug(srcConfigItem.HookPath + "." + srcConfigItem.HookParameter + ":Unable to get Hook value due to exception " + exp);
                            }
                        }
                    }
                }
            }

            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Exiting ExecuteJob");
            }
        }

        /// <summary>
        /// Looks up the hook by HookPath in the flattened map, then the parameter by HookParameter,
        /// and writes the parameter value into Value as a string chosen by ValueType. If config is
        /// not a TraceConfigurationWrapper, the hook or parameter is missing, or a cast fails, it
        /// only logs and sets no Value.
        /// </summary>
        public static void LoadHookValueForNode(LNode affectedNode, ITraceConfigurationItem config, SortedDictionary<string, IDfxHook> dictPath2NodeHooks)
        {
            IDfxHook dfxHook=null;
            TraceConfigurationWrapper configItem = config as TraceConfigurationWrapper;
            string strHookName = configItem != null ? configItem.HookPath : null;
            if (configItem != null && dictPath2NodeHooks.TryGetValue(configItem.HookPath,out dfxHook))
            {
                DfxParameter param=null;
                if (dfxHook.Parameters.TryGetValue(configItem.HookParameter, out param))
                {
                    try
                    {
                        // An empty ValueType is filled with the parameter's type name, set on
                        // oConfigItem; the switch then reads configItem.ValueType.
                        if (configItem.ValueType == null || configItem.ValueType== "")
                        {
                            configItem.oConfigItem.ValueType = param.Type.ToString();
                        }
                    
                        // Each cast unboxes, so the boxed type must match exactly: INTEGER needs a
                        // uint, LONG needs a uint that is widened to long so 4294967295 stays
                        // positive, BOOLEAN needs a bool, and the string kinds need a string or
                        // null. A mismatch throws InvalidCastException, which is caught and logged
                        // below. ENUM maps a null value to "".
                        switch (configItem.ValueType.ToUpper())
                        {
                            case cENUM:
                                configItem.Value = param.Value == null ? "" : param.Value.TranslateValue();
                                break;
                            case cINTEGER:
                                configItem.Value = ((uint)param.Value).ToString();
                                break;
                            case cBOOLEAN:
                                configItem.Value = ((bool)param.Value).ToString();
                                break;
                            case cLONG:
                                configItem.Value = ((long)(uint)param.Value).ToString();
                                break;
                            case cPERCENTAGE:
                            case cSTRING:
                            case cBITDATA:
                                configItem.Value = (string)param.Value;
                                break;
                            // Unsupported types only log, leaving Value unset.
                            default:
                                if (_logger.IsErrorEnabled)
                                {
                                    _logger.Error("Value type not yet supported " + param.Type + "for hook " + configItem.HookPath + "." + configItem.HookParameter);
                                }
                                break;
                        }// end; switch()

                        if (_logger.IsInfoEnabled)
                        {
                            _logger.InfoFormat("LoadHookValueForNode: Filling the Value for ConfigurationItem {0} with Value {1} DfxValue:{2}", configItem.Name, configItem.Value, param.Value);
                        }

                    }
                    catch (Exception exp)
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.ErrorFormat("LoadHookValueForNode: Got Exception {0} while typecasting {1}.{2} for node {3}", exp, strHookName, configItem.HookParameter, affectedNode.Name);
                        }
                    }
                }
                else
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("LoadHookValueForNode: Unable to find parameter {0} for hook {1} for node {2}",configItem.HookParameter,strHookName,affectedNode.Name);
                        return;
                    }
                }
            }
            else
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("LoadHookValueForNode: Unable to find hook {0} for node {1}", strHookName, affectedNode.Name);
                }
            }
        }

        /// <summary>
        /// Disposes every stored job and empties all four collections, so later AddTask calls
        /// create new jobs and queue every hook path again.
        /// </summary>
        public void CleanUp()
        {
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Entering CleanUp");
            }
            // IJobService.Job disposed
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("CleanUp: Disposing all stored jobs");
            }
            foreach (IJob job in _dictScope2Job.Values)
            {
                job.Dispose();
            }
            _dictScope2Builder.Clear();
            _dictScope2Job.Clear();
            _dfxHookRead.Clear();
            _dictScope2Config.Clear();
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Exiting CleanUp");
            }
        }
    }
}
