/*
 * Fills per-node configuration tables by reading target hooks. For each scope added through
 * AddTask, ExecuteJob collects the related nodes through AddLNodes and registers one hook path per
 * node and item in a sandbox. It then runs a single ReadTargetHooksConfig job on the package's
 * domain and reads each value from the sandbox into a new wrapper stored in dict2Populate. The
 * nodes for each scope are kept in _dictScope2LNode between the two passes of ExecuteJob, and
 * CleanUp empties the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Services.TargetHooks;
using log4net;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Builders;
using Intel.DAL.Builders.DfxHooks;
using Intel.Composite.Interface;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Builders.TargetHooks;
using Intel.DAL.Services.TargetDefinitions;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    internal class TraceTargetHookReader : ITraceHookReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TraceTargetHookReader));
        private Dictionary<string, List<ITraceConfigurationItem>> _dictScope2Config = new Dictionary<string,List<ITraceConfigurationItem>>() ;
        private List<string> _targetHookRead;
        private IServiceRegistry _serviceRegistry;
        private IServiceTargetDefinitions _tdefs;
        private IJobService _jobSrvc;

        private const string cLNODEUNCORE = "LNodeUncore";
        private const string cLNODECORE = "LNodeCore";
        private const string cLNODETHREAD = "LNodeThread";
        private const string cBITDATA = "BITDATA";
        private const string TRACE_MODEL = "trace_model";

        /// <summary>
        /// Nodes chosen for each scope by AddLNodes; both passes of ExecuteJob walk the same list.
        /// </summary>
        private Dictionary<string, List<LNode>> _dictScope2LNode = new Dictionary<string, List<LNode>>();

        public TraceTargetHookReader(IServiceRegistry serviceRegistry)
        {
            if (serviceRegistry == null)
                throw (new ArgumentNullException("serviceRegistry"));

            _serviceRegistry = serviceRegistry;
            _jobSrvc = _serviceRegistry.GetService<IJobService>();
            _targetHookRead = new List<string>();
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();

        }

        /// <summary>
        /// configItem.Scope must be non-null because it is used as a dictionary key; items
        /// accumulate until CleanUp.
        /// </summary>
        public void AddTask(TraceConfigurationItem configItem)
        {
            if (configItem == null)
                throw (new ArgumentNullException("configItem"));

            if (!_dictScope2Config.ContainsKey(configItem.Scope))
                _dictScope2Config[configItem.Scope] = new List<ITraceConfigurationItem>();

            _dictScope2Config[configItem.Scope].Add(configItem);
        }

        /// <summary>
        /// nodePkg needs an LNodeDomain ancestor that provides IServiceTargetHooks. Scopes run one
        /// after another, each with its own sandbox and job, so a failing core or thread scope does
        /// not stop the later ones.
        /// </summary>
        public void ExecuteJob(LNode nodePkg, ref Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>> dict2Populate)
        {
            if (nodePkg == null)
                throw (new ArgumentNullException("node"));
            if (dict2Populate == null)
                throw (new ArgumentNullException("dict2Populate"));

            IServiceTargetHooks targetHooksSrvc = nodePkg.FindAncestor<LNodeDomain>().GetService<IServiceTargetHooks>();

            foreach (string scope in _dictScope2Config.Keys)
            {
                // The sandbox name carries the scope, for example "ConfigRead_LNodeCore_Sandbox".
                ISandbox traceSandbox = targetHooksSrvc.GetSandbox("ConfigRead_" + scope + "_Sandbox");
                // Rebuilds this scope's node list on each run; scopes outside the three handled
                // names get an empty list and read nothing.
                AddLNodes(nodePkg,scope);

                foreach (LNode n in _dictScope2LNode[scope])
                {
                    if (!dict2Populate.ContainsKey(n) || dict2Populate[n] == null)
                        throw (new ArgumentException("Dictionary not initialized as expected", "dict2Populate"));

                    string devicePath = targetHooksSrvc.GetDevicePath(n);
                    foreach (TraceConfigurationItem item in _dictScope2Config[scope])
                    {
                        // The hook path is the node's device path, then ".hooks.", then the item's
                        // HookPath.
                        string path = devicePath + ".hooks." + item.HookPath;
                        try
                        {
                            traceSandbox.AddHookInstance(path);
                        }
                        catch
                        {
                            // A hook that cannot be added only raises a warning; the second pass
                            // still stores an entry for it.
                            if (_logger.IsWarnEnabled)
                                _logger.WarnFormat("[{0}] {1} missing", n.Name, item.Name);
                        }
                    } 
                }
                // All hooks registered for this scope are read by one job.
                List<string> hooks2Read = traceSandbox.GetHookPaths();
                IExecutionReceipt executionReceipt = null;
                IJob hooksRead = _jobSrvc.CreateJob("ReadTargetHooksConfig");
                _jobSrvc.GetBuilder<IBuilderTargetHooks>(hooksRead.Main).Read(hooks2Read);
                
                try
                {
                    // Blocks until the job finishes on the package's domain, then loads the
                    // results into the sandbox for GetDialValue below.
                    executionReceipt = hooksRead.Execute(nodePkg.FindAncestor<LNodeDomain>()).WaitCompletion();
                    traceSandbox.SetHookValuesWithJobReceipt(executionReceipt);
                }
                catch (Exception e)
                {
                    if (_logger.IsDebugEnabled)
                        _logger.Debug("Unable to execute ReadHooks job due to exception " + e); 
                    // Only an uncore failure aborts ExecuteJob; core and thread scopes go on to
                    // the second pass with whatever the sandbox holds.
                    if(scope.Equals(cLNODEUNCORE))
                        throw (new Exception("TraceTargetHookReader : Unable to read Hooks due to exception "+ e.Message));
                }

                //Read the hook values into TraceConfigWrapper
                foreach (LNode n in _dictScope2LNode[scope])
                {
                    TraceConfigurationWrapper  oConfig = null;
                    string devicePath = targetHooksSrvc.GetDevicePath(n);
                    foreach (TraceConfigurationItem item in _dictScope2Config[scope])
                    {
                        try
                        {
                           // A fresh wrapper for each node and item, so the Value set below stays
                           // specific to that node.
                           oConfig = item.CreateWrapper();
                            string path = devicePath +".hooks." + oConfig.HookPath;
                            Intel.DAL.Common.BinaryUtilities.BitData val = traceSandbox.GetDialValue(path, oConfig.HookParameter);
                            
                            try
                            {
                                // An empty type is set to Integer on the shared item, so it also
                                // applies to other nodes' wrappers of that item.
                                if (oConfig.ValueType == null || oConfig.ValueType == "")
                                {
                                    oConfig.oConfigItem.ValueType = "Integer";
                                }
                                // The value is stored as a decimal string; the hex form only goes
                                // to the log.
                                oConfig.Value = val.ToDecimal().ToString();
                                if (_logger.IsInfoEnabled)
                                    _logger.InfoFormat("[{0}] {1}:{2}", n.Name, item.Name, val.ToHex());
                            }
                            catch (Exception e)
                            {
                                if (_logger.IsErrorEnabled)
                                    _logger.ErrorFormat("Got Exception {0} while typecasting {1}.{2} for node {3}", e.Message, path, item.HookParameter, n.Name);
                                // On a conversion failure, including a null val, Value keeps the
                                // item's original value, or "0" if it had none.
                                oConfig.Value = oConfig.Value ?? "0";
                            }

                            if (oConfig.Value != null)
                                dict2Populate[n][oConfig.Name.ToUpper()] = oConfig;

                        }

                        catch (TraceException ex)
                        {
                            // A TraceException leaves ExecuteJob, ending the run for all remaining
                            // nodes and scopes.
                            throw ex;
                        }
                        catch
                        {
                            //Incase of exception, initialize Value to 0 so that it is not null.
                            oConfig.Value = "0";
                            if (oConfig.ValueType == null || oConfig.ValueType == "")
                            {
                                oConfig.oConfigItem.ValueType = "Integer";
                            }
                            // Any other failure in the outer block, such as one from GetDialValue,
                            // still stores the item, with Value "0".
                            dict2Populate[n][oConfig.Name.ToUpper()] = oConfig;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On each call, finds the first related uncore whose definitions include the trace_model
        /// table, then rebuilds this scope's node list. The list holds that uncore alone, all
        /// related cores or all related threads. An uncore scope with no such uncore gets an empty
        /// list.
        /// </summary>
        private void AddLNodes(LNode nodePkg,string scope)
        {
            List<LNodeUncore> allUncore = nodePkg.FindRelatedLNodeUncores();
            LNode traceUnCore = null;
            foreach (LNode lnUncore in allUncore)
            {
                if (_tdefs.GetTableNames(lnUncore.DeviceType).Contains(TRACE_MODEL))
                {
                    traceUnCore = lnUncore;
                    break;
                }
            }
            _dictScope2LNode[scope] = new List<LNode>();
            switch (scope)
            {
                case cLNODEUNCORE:
                     if (traceUnCore != null)
                         _dictScope2LNode[scope].Add(traceUnCore);
                break;
                case cLNODECORE:
                        foreach (LNode n in nodePkg.FindRelatedLNodeCores())
                            _dictScope2LNode[scope].Add(n);
                break;
                case cLNODETHREAD:
                        foreach (LNode n in nodePkg.FindRelatedLNodeThreads())
                            _dictScope2LNode[scope].Add(n);
                break;
            }
        }

        /// <summary>
        /// Empties the items and the node lists; the next ExecuteJob needs new AddTask calls first.
        /// </summary>
        public void CleanUp()
        {
            _targetHookRead.Clear();
            _dictScope2Config.Clear();
            _dictScope2LNode.Clear();
         }
    }
}
