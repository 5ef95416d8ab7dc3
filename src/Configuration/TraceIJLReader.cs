/*
 * Fills per-node configuration tables from values already held in the configuration items, without
 * reading any hooks. AddTask groups the items by their Scope. ExecuteJob maps each handled scope
 * to nodes related to the package and stores one wrapper per item and node. CleanUp empties the
 * groups; without it, items from earlier AddTask calls remain for the next ExecuteJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Services.TargetHooks;
using log4net;
using Intel.DAL.Common.BinaryUtilities;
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
    internal class TraceIJLReader : ITraceHookReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TraceDfxHookReader));
        /// <summary>
        /// Items keyed by Scope in the order added; only CleanUp removes them.
        /// </summary>
        private Dictionary<string, List<ITraceConfigurationItem>> _dictScope2Config = new Dictionary<string, List<ITraceConfigurationItem>>();
        private IServiceRegistry _serviceRegistry;
        private IServiceTargetDefinitions _tdefs;
        private const string TRACE_MODEL = "trace_model";

        public TraceIJLReader(IServiceRegistry serviceRegistry)
        {
            if (serviceRegistry == null)
                throw (new ArgumentNullException("serviceRegistry"));

            _serviceRegistry = serviceRegistry;
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
        }

        /// <summary>
        /// configItem.Scope must be non-null because it is used as a dictionary key; adding the
        /// same item twice stores it twice.
        /// </summary>
        public void AddTask(TraceConfigurationItem configItem)
        {
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Inside AddTask({0})", configItem == null ? null : configItem.Name);

            if (configItem == null)
                throw (new ArgumentNullException("configItem"));

            if (!_dictScope2Config.ContainsKey(configItem.Scope))
                _dictScope2Config[configItem.Scope] = new List<ITraceConfigurationItem>();

            _dictScope2Config[configItem.Scope].Add(configItem);

            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Exiting AddTask");
         
        }


        /// <summary>
        /// dict2Populate must already hold a non-null table for each node in a handled scope. A
        /// missing table throws ArgumentException partway through, after earlier nodes were filled.
        /// Scopes other than the three handled names match no node, so their items are skipped.
        /// </summary>
        public void ExecuteJob(LNode nodePkg, ref Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>> dict2Populate)
        {
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Inside ExecuteJob({0})", nodePkg == null ? null : nodePkg.Name);

            if (nodePkg == null)
                throw (new ArgumentNullException("node"));
            if (dict2Populate == null)
                throw (new ArgumentNullException("dict2Populate"));

            List<LNodeUncore> allUncore = nodePkg.FindRelatedLNodeUncores();
            LNode traceUnCore = null;
            // Only the first uncore whose definitions include a trace_model table is used. If none
            // has one, traceUnCore stays null and the uncore scope has no node.
            foreach (LNode lnUncore in allUncore)
            {
                if (_tdefs.GetTableNames(lnUncore.DeviceType).Contains(TRACE_MODEL))
                {
                    traceUnCore = lnUncore;
                    break;
                }
            }


            foreach (string scope in _dictScope2Config.Keys)
            {
                if (_logger.IsInfoEnabled)
                    _logger.InfoFormat("ExecuteJob: Executing Job for all LNodes with Scope {0}", scope);

                List<LNode> lNodesWithScope = new List<LNode>();

                switch(scope)
                {
                    // The uncore scope uses only the single node found above.
                    case "LNodeUncore": if (traceUnCore != null) lNodesWithScope.Add(traceUnCore);
							break;
                    case "LNodeCore":
                        foreach (LNode n in nodePkg.FindRelatedLNodeCores())
                            lNodesWithScope.Add(n);
                        break;
                    case "LNodeThread":
                        foreach (LNode n in nodePkg.FindRelatedLNodeThreads())
                            lNodesWithScope.Add(n);
                        break;
                }
                foreach (LNode n in lNodesWithScope)
                {
                    if (_logger.IsInfoEnabled)
                        _logger.InfoFormat("ExecuteJob: Executing Job for LNode with Name {0}", n.Name);


                    if (!dict2Populate.ContainsKey(n) || dict2Populate[n] == null)
                        throw (new ArgumentException("Dictionary not initialized as expected", "dict2Populate"));

                    TraceConfigurationWrapper oConfig = null;
                    foreach (TraceConfigurationItem item in _dictScope2Config[scope])
                    {
                        try
                        {
                            // Each node gets its own wrapper, so the Value default below does not
                            // pass between nodes; ValueType, which is set on the shared item,
                            // does.
                            oConfig = item.CreateWrapper();

                            //The Value attribute for ConfigurationItem is not initialized
                            if(oConfig.Value == null)
                            {
                                // A missing value becomes "0" with type Integer. The type is set
                                // on the item itself, so every later wrapper of that item reports
                                // Integer.
                                oConfig.Value = "0";
                                item.ValueType = "Integer";
                                if (_logger.IsInfoEnabled)
                                    _logger.InfoFormat("ExecuteJob: Filling the Value for ConfigurationItem {0} with Value {1}", oConfig.Name, oConfig.Value);
                            }

                            // Keys are upper-cased, so items whose names differ only in case
                            // overwrite one another and the last one wins. A repeated run replaces
                            // existing entries rather than failing.
                            dict2Populate[n][oConfig.Name.ToUpper()] = oConfig;
                        }
                        catch (Exception e)
                        {
                            // A failing item is logged and skipped, and any earlier entry under
                            // its key stays in place.
                            if (_logger.IsDebugEnabled)
                                _logger.Debug(item.HookPath + "." + item.HookParameter + ":Unable to get Hook value due to exception " + e);
                        }
                    }
                }
            }
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Exiting ExecuteJob");
       }

        /// <summary>
        /// Clears the items so the next run starts empty and needs new AddTask calls.
        /// </summary>
        public void CleanUp()
        {
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Entering CleanUp");
            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("CleanUp: Disposing all stored jobs");

            _dictScope2Config.Clear();

            if (_logger.IsInfoEnabled)
                _logger.InfoFormat("Exiting CleanUp");
         } 
    }
}
