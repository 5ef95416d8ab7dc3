/*
 * Keeps trace configuration items for thread, core and trace-capable uncore nodes, and fills them
 * from one of three sources. The sources are a live read from the target through hook readers, a
 * set of offline DFx hook trees, or a folder of per-node XML files. The current map can also be
 * written back to such a folder. Each load starts from a template list fetched for a package's
 * trace-capable uncore and the current protocol, and groups that list by scope. In the live and
 * offline paths, static items are attached to nodes of their scope instead of being read. Items
 * are stored under upper-cased names so the value getters match names without regard to case, and
 * the node map doubles as the lock for loading, lookup, saving and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Job;
using System.Threading;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.Trace.Utils;
using System.IO;
using System.Xml;
using Intel.DAL.Services.Trace.Protocol;
using System.Diagnostics;
using Intel.DAL.Services.DfxHooks;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    /// <summary>
    /// One instance holds the loaded map, the hook readers and the package-to-uncore cache; after
    /// Dispose the map and reader dictionary are null.
    /// </summary>
    internal class TraceConfigurationManager: ITraceConfigurationManager, IDisposable 
    {
        

        /// <summary>
        /// Maps each thread, core or trace-capable uncore node to its items, keyed by item name in
        /// upper case. The same object is the lock taken by the load, lookup, save and dispose
        /// paths, so the load paths clear it in place and never replace it.
        /// </summary>
        private Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>> _dictNode2Config;
        /// <summary>
        /// Hook readers keyed by the template's AccessType string exactly as written; the field
        /// outlives each call, so a reader made in one live read is found again in later ones.
        /// </summary>
        private Dictionary<string, ITraceHookReader> _dictMech2Reader = new Dictionary<string, ITraceHookReader>();
        private IServiceRegistry _serviceRegistry;
        private IServiceTargetTopology _topoSrvc;
        private IServiceTargetDefinitions _tdefs;
        /// <summary>
        /// Cache from package node to its trace-capable uncore, filled only by _getUncore.
        /// </summary>
        private Dictionary<LNode, LNode> _dictPackageToUncore;
        /// <summary>
        /// Protocol passed to every template lookup; set in the constructor and replaced by each
        /// ReadConfigurationFromTarget call, so later offline or file loads use the protocol of the
        /// last live read.
        /// </summary>
        private ETraceProtocolType _protocol;

        #region Namespace Constants
        /// <summary>
        /// Scope names that template items carry in Scope; the scope-to-items maps are looked up
        /// with them to pick the list for a node of the matching type.
        /// </summary>
        private const string cLNODEUNCORE = "LNodeUncore";
        private const string cLNODECORE = "LNodeCore";
        private const string cLNODETHREAD = "LNodeThread";
        /// <summary>
        /// Compared against the upper-cased AccessType, so "static" in any case marks an item that
        /// is not read from the target.
        /// </summary>
        private const string cSTATIC = "STATIC";

        /// <summary>
        /// Element names of the per-node XML file written by SaveConfiguration; LoadConfiguration
        /// matches the same names as string literals.
        /// </summary>
        private const string cNAME = "Name";
        private const string cVALUE = "Value";
        private const string cVALUETYPE = "ValueType";
        private const string cROOT_TAG = "ConfigItems";
        private const string cENTRY_TAG = "ConfigItem";
        /// <summary>
        /// Name of the definition table whose presence on an uncore's device type marks that uncore
        /// as the trace-capable one.
        /// </summary>
        private const string PROCESSER_FACTORY = "traceprocessorfactory";

        #endregion

        
        
        /// <summary>
        /// Set once by Dispose and checked both before and inside the lock.
        /// </summary>
        bool _bDisposed = false;
        private static readonly log4net.ILog _logger =
                               log4net.LogManager.GetLogger(typeof(Configuration.TraceConfigurationManager));
        /// <summary>
        /// A null registry is rejected; both services are fetched once here and kept, and the
        /// template store is initialized from the same registry before any load asks it for
        /// templates.
        /// </summary>
        internal TraceConfigurationManager(IServiceRegistry serviceRegistry, ETraceProtocolType protocol)
        {
            if (serviceRegistry == null)
            {
                throw new ArgumentNullException("serviceRegistry");
            }
            //Initialize 'TraceConfigurationTemplate'
            TraceConfigurationTemplate.Initialize(serviceRegistry);

            _serviceRegistry = serviceRegistry;
            _topoSrvc = _serviceRegistry.GetService<IServiceTargetTopology>();
            
            _dictNode2Config = new Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>>();
            _protocol = protocol;
            _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
            _dictPackageToUncore = new Dictionary<LNode, LNode>();
        }

        //Find the uncore node whose device type has the trace processor factory table.
        private LNode _getUncore(LNode pkgNode)
        {
            LNode foundUncore = null;
            // The package-to-uncore cache only records hits. A package with no matching uncore is
            // searched again on every call and yields null.
            if (!_dictPackageToUncore.TryGetValue(pkgNode, out foundUncore))
            {
                var uncores = pkgNode.FindDescendants<LNodeUncore>(EEnabledType.Enabled);
                foreach (LNodeUncore ln in uncores)
                {
                    // Only enabled uncores under the package are searched, in the order
                    // FindDescendants returns them, and the first whose device type lists the
                    // factory table is taken.
                    if (_tdefs.GetTableNames(ln.DeviceType).Contains(PROCESSER_FACTORY))
                    {
                        foundUncore = ln;
                        // Add cannot collide here because the TryGetValue above just missed for
                        // this package.
                        _dictPackageToUncore.Add(pkgNode, ln);
                        break;
                    }
                }
            }
            return foundUncore;
        }

        internal void ReadConfigurationFromTarget(LNode[] nodeList, ETraceProtocolType protocol)
        {
            
            // The protocol is stored and the read runs under the map lock, so lookups that take
            // the lock wait until the whole read, static items included, is done.
            lock (_dictNode2Config)
            {
                _protocol = protocol;
                _readConfigurationFromTarget(nodeList);
            }
        }

        /// <summary>
        /// Copies static template items onto every node already in the map, choosing the list by
        /// node type. It runs last in each path that uses it, so a static item replaces any
        /// same-named value stored earlier. The same item object goes to every node of the scope
        /// instead of a per-node wrapper.
        /// </summary>
        private void _addStaticConfigs(Dictionary<string, List<TraceConfigurationItem>> dictScope2StaticConfigs)
        {
            List<TraceConfigurationItem> traceConfigurationItems = null;

            foreach (LNode node in _dictNode2Config.Keys)
            {

                // For thread, core and uncore nodes a failed TryGetValue sets the list to null, so
                // one node's list never carries over to a node whose scope has no static items.
                if (node is LNodeThread)
                {
                    dictScope2StaticConfigs.TryGetValue(cLNODETHREAD, out traceConfigurationItems);
                }
                else if (node is LNodeCore)
                {
                    dictScope2StaticConfigs.TryGetValue(cLNODECORE, out traceConfigurationItems);
                }
                else if (node is LNodeUncore)
                {
                    dictScope2StaticConfigs.TryGetValue(cLNODEUNCORE, out traceConfigurationItems);
                }

                if (traceConfigurationItems != null)
                {
                    foreach (TraceConfigurationItem traceConfigurationItem in traceConfigurationItems)
                    {
                        // Only the inner dictionary changes, not the outer map's keys, so writing
                        // here while enumerating Keys is allowed. An item named "Mode" lands under
                        // "MODE" and replaces whatever a reader stored there.
                        _dictNode2Config[node][traceConfigurationItem.Name.ToUpper()] = traceConfigurationItem;
                    }
                }
            }
            
        }

        /// <summary>
        /// Validates the package list, builds the readers' task lists from the first package's
        /// template, then registers each package's nodes and runs every reader on it; static items
        /// follow after all packages, and readers clean up at the end. Unlike the offline and file
        /// paths, the map is not cleared first, so loaded nodes outside these packages keep their
        /// old items.
        /// </summary>
        private void _readConfigurationFromTarget(LNode[] nodeList)
        {
            if (nodeList == null || nodeList.Length == 0)
            {
                // An empty array is reported with ArgumentNullException, the same as a null one.
                throw new ArgumentNullException("nodeList");
            }

            //Since LNode list is expected to have nodes
            //of the same type, check the type of just
            //the first node. 
            int i = 0;
            if (nodeList[i] == null)
            {
                throw new ArgumentException("Item at index=" + i + " is null", "nodeList");
            }
            // Only the first node is checked before the template is chosen; the loop below checks
            // every node again, this one included, because i is still 0.
            if (!(nodeList[i] is LNodePkg))
            {
                throw new ArgumentException("Expected LNodePkg but got a node of different type with Name:" + nodeList[i].Name, "node");
            }

            LNode firstNodePkg = nodeList[i];
            // One template serves all packages, taken from the first package's trace-capable
            // uncore; if that package has none, the template is requested with a null node.
            Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem[] traceConfigItems =
                    TraceConfigurationTemplate.GetTemplate(_getUncore(firstNodePkg), _protocol);

            ITraceHookReader traceHookReader = null;
            Dictionary<string, List<TraceConfigurationItem>> dictScope2StaticConfigs =
                                                            new Dictionary<string, List<TraceConfigurationItem>>();
            List<TraceConfigurationItem> traceConfigurationItems = null;

            //Create the Configuration reader objects to retrieve the configuration
            //  information that has been read from the target platform : 1. from 
            //  traceability configuration 2. template xml
            //  Static configurations are not added to Task lists of reader and they
            //  are stored for later use.
            foreach (TraceConfigurationItem traceConfigurationItem in traceConfigItems)
            {
                // Non-static items become tasks on the reader for their access type; static ones
                // are grouped by Scope for _addStaticConfigs.
                if (traceConfigurationItem.AccessType.ToUpper() != cSTATIC)
                {
                    // Readers are found by the exact AccessType string while the static test
                    // ignores case, so two spellings of one access type get two readers.
                    if (!_dictMech2Reader.TryGetValue(traceConfigurationItem.AccessType, out traceHookReader))
                    {

                        //Create a reader for the access type
                        traceHookReader = HookReaderFactory.Create(traceConfigurationItem.AccessType, _serviceRegistry);
                        _dictMech2Reader[traceConfigurationItem.AccessType] = traceHookReader;
                    }
                    // The task goes to the reader kept in the field, which an earlier call may
                    // have created.
                    traceHookReader.AddTask(traceConfigurationItem);
                }
                else
                {
                    if (!dictScope2StaticConfigs.TryGetValue(traceConfigurationItem.Scope, out traceConfigurationItems))
                    {
                        traceConfigurationItems = new List<TraceConfigurationItem>();
                        dictScope2StaticConfigs[traceConfigurationItem.Scope] = traceConfigurationItems;
                    }
                    traceConfigurationItems.Add(traceConfigurationItem);
                }
            }


            //Add all the nodes in the Nodelist to the dictionary
            //If they are of type Thread, Core, or uncore
            for ( ; i < nodeList.Length ; ++i)
            {
                if (nodeList[i] == null)
                {
                    throw new ArgumentException("Item at index=" + i + " is null", "nodeList");
                }

                if (!(nodeList[i] is LNodePkg))
                {
                    throw new ArgumentException("Item at index=" + i + " is not LNodePkg but got a node of different type with  Name=" + nodeList[i].Name, "nodeList");
                }
                
                //Find the PCU device that has trace serivce enabled i.e. it has the plugin
                //processor factory. Though traceprocessing is stored as part of 
                //complete SOC protocol, Processor specific traceability is availabe
                //with block called "traceprocessorfactory". 
                //There should only be 1:1 mapping between PCU and package.
                {
                    // Every enabled descendant of the package is visited; each thread, core and
                    // selected uncore gets a new empty dictionary, which drops items a previous
                    // read stored for that node.
                    foreach (LNode selectedNode in nodeList[i].FindDescendants<LNode>(EEnabledType.Enabled))
                    {
                        // Uncores other than the trace-capable one are skipped. If the package has
                        // none, all its uncores are skipped.
                        if (selectedNode is LNodeUncore && !selectedNode.Equals(_getUncore(nodeList[i])))
                        {
                            continue;
                        }
                        if (selectedNode is LNodeThread || selectedNode is LNodeCore || selectedNode is LNodeUncore)
                        {
                            //Add LNode to dictionary
                            _dictNode2Config[selectedNode] = new SortedDictionary<string, ITraceConfigurationItem>();
                        }
                    }
                }
                //Read all trace configurations from the target
                foreach (ITraceHookReader reader in _dictMech2Reader.Values)
                {
                    // Each reader runs once per package, after that package's nodes have entries,
                    // and gets the map by reference to fill in.
                    reader.ExecuteJob(nodeList[i],ref _dictNode2Config);
                }
            }

            //To add static configurations based on scope
            _addStaticConfigs(dictScope2StaticConfigs);

            //Close all filestreams opened by readers
            foreach (ITraceHookReader reader in _dictMech2Reader.Values)
            {
                reader.CleanUp();
            }
        }

        /// <summary>
        /// Returns the map's own inner dictionary for the node, not a copy, or null when the node
        /// was not loaded; the lock covers the lookup only, not the caller's later use of the
        /// result.
        /// </summary>
        public SortedDictionary<string, ITraceConfigurationItem> GetTraceConfigurationItems(LNode node)
        {
            lock (_dictNode2Config)
            {
                if (node == null)
                {
                    throw new ArgumentNullException("node");
                }
                SortedDictionary<string, ITraceConfigurationItem> traceConfigurationItems = null;
                // TryGetValue always runs and sets the result; the log call happens only on a miss
                // with info logging on.
                if (!(_dictNode2Config.TryGetValue(node, out traceConfigurationItems))
                     && _logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("GetTraceConfigurationItems(LNode): ConfigurationItems for node {0} not available", node.Name);
                }

                return traceConfigurationItems;
            }
        }

        /// <summary>
        /// Resolves the name by walking every enabled node under the logical root, not just loaded
        /// ones, and uses the first thread, uncore or core whose Name matches exactly, case
        /// included. An unknown name gives null, and so does a known node that was never loaded.
        /// </summary>
        public SortedDictionary<string, ITraceConfigurationItem> GetTraceConfigurationItems(string nodeName)
        {
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Inside GetTraceConfigurationItems_str({0})", nodeName);
            }

            if (nodeName == null)
            {
                throw new ArgumentNullException("nodeName");
            }

            SortedDictionary<string, ITraceConfigurationItem> traceConfigurationItems = null;
            foreach (LNode node in _topoSrvc.LogicalRoot.FindDescendants<LNode>(EEnabledType.Enabled))
            {
                if (node is LNodeThread || node is LNodeUncore || node is LNodeCore)
                {
                    if (node.Name == nodeName)
                    {
                        if (_logger.IsInfoEnabled)
                        {
                            _logger.InfoFormat("GetTraceConfigurationItems(string): Found a LNode with name {0}", node.Name);
                        }

                        if (_logger.IsInfoEnabled)
                        {
                            _logger.InfoFormat("Exiting GetTraceConfigurationItems_string");
                        }

                        traceConfigurationItems =
                                GetTraceConfigurationItems(node);

                        break;
                    }
                }
            }

            // Null here covers both a name with no matching node and a matching node without
            // loaded items.
            if (traceConfigurationItems == null && _logger.IsDebugEnabled)
            {
                _logger.Debug("Unable to find an LNode with matching Name : " + nodeName);
            }
            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Exiting GetTraceConfigurationItems_string");
            }

            return traceConfigurationItems;
        }

        /// <summary>
        /// The name is upper-cased to match stored keys, so "abc" and "ABC" find the same item.
        /// Null comes back when the node has no items, when the item is missing, or when the stored
        /// item's Value is null.
        /// </summary>
        public string GetTraceConfigurationItemValue(LNode node, string configName)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (configName == null)
            {
                throw new ArgumentNullException("configName");
            }

            string configValue = null;
            ITraceConfigurationItem configItem;
            SortedDictionary<string, ITraceConfigurationItem> traceConfigurationItems =
                                                     GetTraceConfigurationItems(node);
            
            if (traceConfigurationItems != null)
            {
                if (traceConfigurationItems.TryGetValue(configName.ToUpper(), out configItem))
                {
                    configValue = configItem.Value;
                }
                else if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Unable to find a configuration item with matching Name : " + configName);
                }
            }
            return configValue;
        }

        /// <summary>
        /// Same lookup as the node overload, with the node found by exact name through the topology
        /// walk.
        /// </summary>
        public string GetTraceConfigurationItemValue(string nodeName, string configName)
        {
            if (nodeName == null)
            {
                throw new ArgumentNullException("nodeName");
            }

            if (configName == null)
            {
                throw new ArgumentNullException("configName");
            }

            string configValue = null;
            ITraceConfigurationItem configItem;
            SortedDictionary<string, ITraceConfigurationItem> traceConfigurationItems =
                                                     GetTraceConfigurationItems(nodeName);

            if (traceConfigurationItems != null)
            {
                if (traceConfigurationItems.TryGetValue(configName.ToUpper(), out configItem))
                {
                    configValue = configItem.Value;
                }
                else if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Unable to find a configuration item with matching Name : " + configName);
                }
            }
            return configValue;
        }

        /// <summary>
        /// Rebuilds the map from DFx hook trees captured per node, without reading the target. Only
        /// enabled thread, core and uncore nodes related to the given packages that have an entry
        /// in oDfxHooks take part.
        /// </summary>
        public void LoadFromOfflineHook(LNode[] aNodePkg, Dictionary<LNode, List<IDfxHook>> oDfxHooks)
        {
            lock (_dictNode2Config)
            {
                _dictNode2Config.Clear();

                // The package is carried in each pair only for the query and then dropped; the
                // Where keeps nodes that have a hook tree, so the oDfxHooks[node] index below
                // always finds its key.
                var threadlist = (from node in aNodePkg
                                  from threadNode in node.FindRelatedLNodeThreads(EEnabledType.Enabled)
                                  select new { node, threadNode })
                                    .Where(s => oDfxHooks.ContainsKey(s.threadNode))
                                    .Select(s => s.threadNode)
                                    .ToList<LNode>();

                var corelist = (from node in aNodePkg
                                from coreNode in node.FindRelatedLNodeCores(EEnabledType.Enabled)
                                select new { node, coreNode })
                                    .Where(s => oDfxHooks.ContainsKey(s.coreNode))
                                    .Select(s => s.coreNode)
                                    .ToList<LNode>();

                var uncorelist = (from node in aNodePkg
                                  from uncoreNode in node.FindRelatedLNodeUncores(EEnabledType.Enabled)
                                  select new { node, uncoreNode })
                                  .Where(s => oDfxHooks.ContainsKey(s.uncoreNode))
                                  .Select(s => s.uncoreNode)
                                  .ToList<LNode>();

                // Keys match template Scope strings, so each node list can be paired with the
                // items of its scope.
                Dictionary<string, List<LNode>> scopeList = new Dictionary<string, List<LNode>>();
                scopeList[cLNODETHREAD] = threadlist;
                scopeList[cLNODECORE] = corelist;
                scopeList[cLNODEUNCORE] = uncorelist;

                LNode uncoreContainingTM = null;

                foreach (LNode ln in uncorelist)
                {
                    // The first uncore in the dump that is its package's trace-capable one picks the
                    // template. If none is in the dump, the template is requested with a null node.
                    if (ln.Equals(_getUncore(ln.FindAncestor<LNodePkg>())))
                    { 
                        uncoreContainingTM =ln;
                        break;
                    }
                }
                if (uncoreContainingTM != null)
                {
                    LNodePkg pkg = uncoreContainingTM.FindAncestor<LNodePkg>();
                }
                
                Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem[] aTemplates =
                            TraceConfigurationTemplate.GetTemplate(uncoreContainingTM, _protocol);

                Dictionary<string, List<ITraceConfigurationItem>> dictScope2Configs =
                                                                new Dictionary<string, List<ITraceConfigurationItem>>();
                List<ITraceConfigurationItem> traceConfigurationItems = null;

                Dictionary<string, List<TraceConfigurationItem>> dictScope2StaticConfigs =
                                                               new Dictionary<string, List<TraceConfigurationItem>>();
                List<TraceConfigurationItem> traceConfigurationStaticItems = null;

                TraceConfigurationItem traceConfigurationItem;

                // Non-static items are grouped by scope to be read from the hooks; static ones are
                // grouped separately for _addStaticConfigs.
                foreach (ITraceConfigurationItem traceConfigItem in aTemplates)
                {
                    traceConfigurationItem = traceConfigItem as TraceConfigurationItem;
                    if (traceConfigurationItem != null &&
                        traceConfigurationItem.AccessType.ToUpper() != cSTATIC)
                    {
                        // This dictionary holds the non-static items keyed by
                        // scope. Static ones go to the next dictionary.
                        if (!dictScope2Configs.TryGetValue(traceConfigurationItem.Scope, out traceConfigurationItems))
                        {
                            traceConfigurationItems = new List<ITraceConfigurationItem>();
                            dictScope2Configs.Add(traceConfigurationItem.Scope, traceConfigurationItems);
                        }
                        traceConfigurationItems.Add(traceConfigItem);
                    }
                    else
                    {
                        if (traceConfigurationItem != null)
                        {
                            if (!dictScope2StaticConfigs.TryGetValue(traceConfigurationItem.Scope, out traceConfigurationStaticItems))
                            {
                                traceConfigurationStaticItems = new List<TraceConfigurationItem>();
                                dictScope2StaticConfigs[traceConfigurationItem.Scope] = traceConfigurationStaticItems;
                            }
                        }

                        if (traceConfigurationStaticItems != null)
                        {
                            traceConfigurationStaticItems.Add(traceConfigurationItem);
                        }
                    }
                }

                ITraceConfigurationItem configItem = null;
                // A scope with no non-static items is skipped, so its nodes get no map entry, and
                // since _addStaticConfigs walks only map keys, no static items either.
                foreach (KeyValuePair<string, List<LNode>> scopenodes in scopeList)
                {
                    if (dictScope2Configs.TryGetValue(scopenodes.Key, out traceConfigurationItems))
                    {
                        foreach (LNode node in scopenodes.Value)
                        {
                            _dictNode2Config[node] = new SortedDictionary<string, ITraceConfigurationItem>();
                            // Each node's hook tree is flattened once into a sorted dictionary
                            // that is then searched for every item of its scope.
                            SortedDictionary<string, IDfxHook> flatTree = new SortedDictionary<string, IDfxHook>();
                            TraceDfxHookReader.FlattenTreeToList(oDfxHooks[node], ref flatTree);

                            foreach (ITraceConfigurationItem traceConfigItem in traceConfigurationItems)
                            {
                                TraceConfigurationItem srcConfigItem = traceConfigItem as TraceConfigurationItem;
                                if (srcConfigItem != null)
                                {
                                    // A fresh wrapper per node and item keeps the values of
                                    // different nodes apart while the template item stays shared.
                                    configItem = srcConfigItem.CreateWrapper();
                                    TraceDfxHookReader.LoadHookValueForNode(node, configItem, flatTree);
                                    
                                    //Config item may not exists for all processor so ignore it
                                    if (configItem.Value != null)
                                    {
                                        if (_logger.IsInfoEnabled)
                                        {
                                            _logger.InfoFormat("LoadFromOfflineHook: Filling the Value for ConfigurationItem {0} with Value {1}",configItem.Name,configItem.Value);
                                        }
                                        // Stored under the upper-cased name; a later item of the
                                        // same name on the same node replaces it.
                                        _dictNode2Config[node][configItem.Name.ToUpper()] = configItem;
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Runs after hook values are stored, so a static item replaces a hook value of the
                // same name.
                _addStaticConfigs(dictScope2StaticConfigs);
            }
        }

        /// <summary>
        /// Rebuilds the map from per-node XML files in the folder. The template comes from the
        /// first enabled package's trace-capable uncore, so the topology needs at least one enabled
        /// package. Every thread, core and selected uncore gets an entry, left empty when its file
        /// is missing.
        /// </summary>
        public void LoadConfiguration(string configFolderPath)
        {

            lock (_dictNode2Config)
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("Inside LoadConfiguration({0})", configFolderPath);
                }

                _dictNode2Config.Clear();

                LNode uncore = _getUncore(_topoSrvc.LogicalRoot.FindDescendants<LNodePkg>(EEnabledType.Enabled)[0]);


                Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem[] aTemplates =
                            TraceConfigurationTemplate.GetTemplate(uncore, _protocol);

                Dictionary<string, List<Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem>> dictScope2Configs =
                                                                new Dictionary<string, List<Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem>>();
                List<Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem> traceConfigurationItems = null;

                // Unlike the other paths, static items are not split off here: every template item
                // is grouped by scope and takes its value from the file. The cast expects each
                // template item to be a TraceConfigurationItem.
                foreach (Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem aTemplate in aTemplates)
                {
                    string key = (aTemplate as TraceConfigurationItem).Scope;
                    if (!dictScope2Configs.TryGetValue(key, out traceConfigurationItems))
                    {
                        traceConfigurationItems = new List<Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem>();
                        dictScope2Configs.Add(key, traceConfigurationItems);
                    }
                    traceConfigurationItems.Add(aTemplate);
                }




                // Holds one file's items as upper-cased name to (value, value type), cleared
                // before each file is parsed.
                SortedDictionary<string, KeyValuePair<string, string>> dictReadCfgValues = new SortedDictionary<string, KeyValuePair<string, string>>();
                KeyValuePair<string, string> valuePair;
                // These variables are reset for each ConfigItem element. An element missing
                // Value or ValueType leaves it null, and one missing Name is skipped.
                string name = null, value = null, valueType = null;
                foreach (LNode node in _topoSrvc.LogicalRoot.FindDescendants<LNode>(EEnabledType.Enabled))
                {
                    if (node is LNodeUncore)
                    {
                        LNode pkgNode = node.FindAncestor<LNodePkg>();
                        // The same per-package uncore filtering as the live read is applied. A
                        // package without a trace-capable uncore has all its uncores skipped.
                        if (!node.Equals(_getUncore(pkgNode)))
                            continue;
                    }
                    if (node is LNodeThread || node is LNodeUncore || node is LNodeCore)
                    {
                        //Add LNode to dictionary
                        _dictNode2Config[node] = new SortedDictionary<string, ITraceConfigurationItem>();
                        // The file name is the node's Name plus ".xml", so a node named "X0" reads
                        // "X0.xml" from the folder.
                        string configFilePath = Path.Combine(configFolderPath, node.Name + ".xml");
                        if (File.Exists(configFilePath))
                        {
                            dictReadCfgValues.Clear();
                            //Load config from folder path
                            XmlDocument doc = new XmlDocument();
                            // With no resolver set, loading does not fetch external resources such
                            // as DTDs.
                            doc.XmlResolver = null;
                            doc.Load(configFilePath);
                            // ConfigItem elements are found at any depth; within each, the last
                            // Name, Value or ValueType child wins, and other children are ignored.
                            XmlNodeList configList = doc.GetElementsByTagName("ConfigItem");
                            foreach (XmlNode configNode in configList)
                            {
                                name = null; value = null; valueType = null;
                                foreach (XmlNode childNode in configNode.ChildNodes)
                                {
                                    switch (childNode.Name)
                                    {
                                        case "Name":
                                            name = childNode.InnerText;
                                            break;
                                        case "Value":
                                            value = childNode.InnerText;
                                            break;
                                        case "ValueType":
                                            valueType = childNode.InnerText;
                                            break;
                                    }
                                }
                                // Names that differ only in case count as duplicates, and the last
                                // one in the file wins.
                                if (name != null)
                                    dictReadCfgValues[name.ToUpper()] = new KeyValuePair<string, string>(value, valueType);
                            }
                            //Assign config values to tree
                            if (node is LNodeThread)
                            {
                                // If the template has no list for the node's scope, the node keeps
                                // its empty dictionary.
                                if (!dictScope2Configs.TryGetValue(cLNODETHREAD, out traceConfigurationItems))
                                {
                                    // Skipping here also skips the clear below; the values are
                                    // cleared before the next node's file is read.
                                    continue;
                                }
                            }
                            else if (node is LNodeCore)
                            {
                                if (!dictScope2Configs.TryGetValue(cLNODECORE, out traceConfigurationItems))
                                {
                                    continue;
                                }
                            }
                            else if (node is LNodeUncore)
                            {
                                if (!dictScope2Configs.TryGetValue(cLNODEUNCORE, out traceConfigurationItems))
                                {
                                    continue;
                                }
                            }
                            TraceConfigurationWrapper traceConfigurationItem = null;
                            foreach (Intel.DAL.Services.Trace.Configuration.ITraceConfigurationItem aItem in traceConfigurationItems)
                            {
                             
                                // A new wrapper is made for each node and item, so file values
                                // never land on the shared template item's Value.
                                traceConfigurationItem = (aItem as TraceConfigurationItem).CreateWrapper();
                                if (dictReadCfgValues.TryGetValue(aItem.Name.ToUpper(), out valuePair))
                                {
                                    // The file's value replaces the wrapper's; the value type is
                                    // copied onto the template item itself, not the wrapper, and
                                    // only when the wrapper reports none.
                                    traceConfigurationItem.Value = valuePair.Key;
                                    if (traceConfigurationItem.ValueType == null)
                                    {
                                        (aItem as TraceConfigurationItem).ValueType = valuePair.Value;
                                    }
                                }
                                // An item still without a value, such as one absent from the file
                                // whose wrapper starts with a null Value, is not stored.
                                if (traceConfigurationItem.Value != null)
                                {
                                    _dictNode2Config[node][traceConfigurationItem.Name.ToUpper()] = traceConfigurationItem;
                                }

                            }

                            dictReadCfgValues.Clear();
                        }
                        else
                        {
                            // The node keeps the empty dictionary added above, so
                            // GetTraceConfigurationItems returns an empty collection for it, not
                            // null.
                            if (_logger.IsDebugEnabled)
                            {
                                _logger.Debug("Configuration not found for node " + node.Name);
                            }
                        }
                    }
                }
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("Exiting LoadConfiguration");
                }
            }
        }

        /// <summary>
        /// Writes one XML file per node present in the map, overwriting existing files. The file
        /// format matches what LoadConfiguration reads. The map is locked while it is walked.
        /// </summary>
        public void SaveConfiguration(string configFolderPath)
        {
            if (!Directory.Exists(configFolderPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(configFolderPath);
            }

            LNode uncore = null;
            // The lock's body is the whole foreach, so the map stays locked while every file is
            // written; the nested GetTraceConfigurationItems takes the same lock again, which the
            // owning thread is allowed to do.
            lock (_dictNode2Config)
            foreach (LNode node in _dictNode2Config.Keys)
            {
                // An uncore is skipped only when its package has a different trace-capable uncore;
                // if the package has none, the uncore is still written, unlike in the load paths.
                if (node is LNodeUncore)
                {
                    LNode pkgNode = node.FindAncestor<LNodePkg>();
                    uncore = _getUncore(pkgNode);
                    if (uncore != null && !uncore.Equals(node))
                        continue;
                }
                if (node is LNodeThread || node is LNodeUncore || node is LNodeCore)
                {
                    // An existing file for the node is overwritten.
                    using (XmlWriter writer = XmlWriter.Create(Path.Combine(configFolderPath, node.Name + ".xml")))
                    {
                        writer.WriteStartDocument();//Write document start tag
                        writer.WriteStartElement(cROOT_TAG);//Write root tag

                        // Items are written in the sorted order of their upper-cased keys, while
                        // each element carries the item's Name as stored, in its own case.
                        foreach (ITraceConfigurationItem configItem in GetTraceConfigurationItems(node).Values)
                        {
                            writer.WriteStartElement(cENTRY_TAG);
                            writer.WriteElementString(cNAME, configItem.Name);
                            writer.WriteElementString(cVALUE, configItem.Value);
                            writer.WriteElementString(cVALUETYPE, configItem.ValueType);
                            writer.WriteEndElement();
                            // A newline after each entry keeps one item per line in the file.
                            writer.WriteString("\n");
                        }

                        writer.WriteEndElement();
                        writer.WriteEndDocument();//Write docment end tag
                        writer.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A repeat call returns at the first check, before it would lock the map field the first
        /// call set to null. The second check inside the lock covers two calls racing past the
        /// first one.
        /// </summary>
        public void Dispose()
        {
            if (_bDisposed)
            {
                return;
            }
            lock (_dictNode2Config)
            {
                if (!_bDisposed)
                {
                    _dictNode2Config.Clear();
                    _dictNode2Config = null;

                    _dictMech2Reader.Clear();
                    _dictMech2Reader = null;

                    _serviceRegistry = null;
                    _topoSrvc = null;
                    _bDisposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }
    }
}
