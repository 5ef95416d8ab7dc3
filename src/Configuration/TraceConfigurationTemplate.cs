/*
 * Loads trace configuration templates from target-definition tables and hands out the ones that
 * apply to a protocol. Initialize picks the first related uncore whose device type has the
 * processor factory table. It parses that node's configuration map and caches the result in a
 * static dictionary keyed by a domain name built from device type and stepping. GetTemplate checks
 * that Initialize has set the registry, parses and caches any domain not yet loaded, then joins
 * the item arrays of every map entry named ALL or listing one of the requested protocols. Each
 * parameter node becomes a TraceConfigurationItem, and a Range tag turns one node into one
 * numbered copy per index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Trace.Protocol;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    static class TraceConfigurationTemplate
    {
        /// <summary>
        /// Set by Initialize before the load is tried, so GetTemplate's null check passes even when
        /// that load failed and was only logged.
        /// </summary>
        static IServiceRegistry _serviceRegistry=null;
        /// <summary>
        /// Maps a domain name to a second map from entry name to items, where an entry name is ALL
        /// or a comma-separated protocol list. All reads and writes happen under a lock on this
        /// dictionary.
        /// </summary>
        static Dictionary<string, Dictionary<string, ITraceConfigurationItem[]>> _dictDomain2Config = new Dictionary<string, Dictionary<string, ITraceConfigurationItem[]>>();
        static IServiceTargetDefinitions _tdefs=null;
        /// <summary>
        /// Set only after a successful load. A failed load leaves it false, so a later Initialize
        /// call runs the whole search and load again.
        /// </summary>
        internal static bool _bInitialized = false;

        const string PROCESSER_FACTORY = "traceprocessorfactory";
        const string cTRACE_CONFIGURATION_MAP = "TraceConfigurationMap";
        const string cNAME = "Name";
        const string cDESCRIPTION = "Description";
        const string cSCOPE = "Scope";
        const string cDEFAULT_VALUE = "DefaultValue";
        const string cVALUE_TYPE = "ValueType";
        const string cTYPE = "Type";
        const string cPATH = "Path";
        const string cPARAMETER = "Parameter";
        const string cRANGE = "Range";
        const string cSTATIC = "Static";
        const string cALL = "ALL";
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(TraceConfigurationTemplate));


        /// <summary>
        /// Does nothing once a load has succeeded, and the null check on the registry only runs
        /// while uninitialized.
        /// </summary>
        internal static void Initialize(IServiceRegistry serviceRegistry)
        {
            if (!_bInitialized)
            {
                if (serviceRegistry == null)
                {
                    throw new ArgumentNullException("serviceRegistry");
                }
                _serviceRegistry = serviceRegistry;
                _tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
                IServiceTargetTopology topSrvc = _serviceRegistry.GetService<IServiceTargetTopology>();
                // If no uncore has the table, this stays null, the domain becomes "<Unknown>" and
                // the null node is passed on to the table lookup.
                LNode nodeProcessorFactory = null;
                foreach (LNodeUncore lnuc in topSrvc.LogicalRoot.FindRelatedLNodeUncores())
                {
                    if (_tdefs.GetTableNames(lnuc.DeviceType).Contains(PROCESSER_FACTORY))
                    {
                        nodeProcessorFactory = lnuc;
                        break;
                    }
                }
                string domain = _generatDomainName(nodeProcessorFactory);
                lock (_dictDomain2Config)
                {
                    // A load failure is logged and swallowed: the method returns normally with
                    // nothing cached and the flag still false.
                    try
                    {
                        _dictDomain2Config[domain] = _navToConfigItems(nodeProcessorFactory);
                    }
                    catch (Exception exp)
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.ErrorFormat("Exception thrown while laoding Config TDef with message {0}",exp);
                        }
                        return;
                    }
                    _bInitialized = true;
                }
            }
        }

        /// <summary>
        /// Builds the cache key from the first three characters of the device type plus the
        /// stepping: device type "ABCD" with stepping "B0" gives "ABC_B0". A device type shorter
        /// than three characters makes Substring throw, and nodes that produce the same key share
        /// one cached template.
        /// </summary>
        private static string _generatDomainName(LNode nodeUC)
        {
            if (nodeUC == null)
                return "<Unknown>";
            return nodeUC.DeviceType.Substring(0, 3) +"_"+ nodeUC.Stepping;
        }

        /// <summary>
        /// Parses one range item lazily: "3:5" yields 3, 4, 5 and "7" yields 7. Text after a second
        /// colon is ignored, a start above the end yields nothing, and a non-numeric part throws
        /// FormatException only when enumeration reaches it.
        /// </summary>
        private static IEnumerator<int> _enumerateRange(string strRange)
        {
            string[] range = strRange.Split(':');
            if (range.Length > 1)
            {
                int start = int.Parse(range[0].Trim());
                int end = int.Parse(range[1].Trim());
                for (int i = start; i <= end; i++)
                {
                    yield return i;
                }
            }
            else
            {
                yield return int.Parse(strRange.Trim());
            }
        }
        /// <summary>
        /// Joins the comma-separated items in order, so "0:2,5" yields 0, 1, 2, 5; repeated numbers
        /// are yielded again.
        /// </summary>
        private static IEnumerator<int> _enumerateRanges(string strRanges)
        {
            string[] ranges = strRanges.Split(',');
            foreach (string rng in ranges)
            {
                IEnumerator<int> rangeEnumerator = _enumerateRange(rng);
                while (rangeEnumerator.MoveNext())
                {
                    yield return rangeEnumerator.Current;
                }
            }
        }

        /// <summary>
        /// Walks the table in levels: the root, the map entries under the first root node, the
        /// parameter nodes under each entry, then an access-type node under each parameter. It
        /// returns a map from entry name to items. Throws TraceException if the table or its entry
        /// list is empty.
        /// </summary>
        private static Dictionary<string, ITraceConfigurationItem[]> _navToConfigItems(LNode nodeUC)
        {
            Dictionary<string, ITraceConfigurationItem[]> dictName2Config = null;
            List<ITraceConfigurationItem> lstConfigItems = null;

            IStateNavIterator itrRoot = _tdefs.GetTables(nodeUC, cTRACE_CONFIGURATION_MAP);
            if (itrRoot != null && itrRoot.Count > 0 && itrRoot.MoveNext())
            {
                // Only the first root node is used; any further root nodes are not read.
                IStateNavIterator itrConfigMap = itrRoot.Current.GetNextGenNodes();//// Get NextGen
                if (itrConfigMap != null && itrConfigMap.Count > 0)
                {
                    dictName2Config = new Dictionary<string, ITraceConfigurationItem[]>(itrConfigMap.Count);
                    while (itrConfigMap.MoveNext())
                    {
                        IStateNavIterator itrTemplateParams = itrConfigMap.Current.GetNextGenNodes();//// Get <TEMPLATE_PARAMS> of all <TEMPLATE> child nodes
                        lstConfigItems = new List<ITraceConfigurationItem>();
                        TraceConfigurationItem configItem;
                        string strVal, strValue;

                        foreach (IStateNav state in itrTemplateParams)
                        {
                            configItem = new TraceConfigurationItem();
                            state.TryGetTagValue(cNAME, out strVal);
                            configItem.Name = strVal;

                            state.TryGetTagValue(cDESCRIPTION, out strVal);
                            configItem.Description = strVal;

                            state.TryGetTagValue(cSCOPE, out strVal);
                            configItem.Scope = strVal;

                            state.TryGetTagValue(cDEFAULT_VALUE, out strVal);
                            configItem.Value = strVal;

                            state.TryGetTagValue(cVALUE_TYPE, out strVal);
                            configItem.ValueType = strVal;

                            // Only the first access-type child is read; its Type, Path and
                            // Parameter fill the item's access and hook fields.
                            IStateNavIterator itrAccessType = state.GetNextGenNodes();//// Get <ACCESS_TYPE>
                            if (itrAccessType != null && itrAccessType.Count > 0 && itrAccessType.MoveNext())
                            {
                                itrAccessType.Current.TryGetTagValue(cTYPE, out strVal);
                                configItem.AccessType = strVal;

                                itrAccessType.Current.TryGetTagValue(cPATH, out strVal);
                                configItem.HookPath = strVal;

                                itrAccessType.Current.TryGetTagValue(cPARAMETER, out strVal);
                                configItem.HookParameter = strVal;
                            }
                            else
                            {
                                // A node without any access type is static
                                configItem.AccessType = cSTATIC;
                            }

                            // Range processing is to update "Parameter" to $ to RANGE nums
                            // Step: 1
                            string strRange;
                            if (state.TryGetTagValue(cRANGE, out strRange))
                            {
                                // Example: Name "CH$", HookPath "a.$" and Range "0:1" give items
                                // "CH0" with "a.0" and "CH1" with "a.1". Only the copies are
                                // added, never the template item itself, and every "$" in each
                                // string is replaced.
                                IEnumerator<int> rangeEnumerator = _enumerateRanges(strRange);
                                TraceConfigurationItem configItemWChildIndex = null;
                                // Step: 2 
                                while (rangeEnumerator.MoveNext())
                                {
                                    // Step: 3 
                                    // ConfigItems - Update HookName, HookParameter etc with value from Range control
                                    configItemWChildIndex = configItem.Clone();
                                    // A null clone is skipped, so that index gets no item.
                                    if (configItemWChildIndex != null)
                                    {
                                        configItemWChildIndex.Name = configItemWChildIndex.Name.Replace("$", rangeEnumerator.Current.ToString());
                                        if (configItemWChildIndex.HookPath != null)
                                            configItemWChildIndex.HookPath = configItemWChildIndex.HookPath.Replace("$", rangeEnumerator.Current.ToString());
                                        if (configItemWChildIndex.HookParameter != null)
                                            configItemWChildIndex.HookParameter = configItemWChildIndex.HookParameter.Replace("$", rangeEnumerator.Current.ToString());
                                        lstConfigItems.Add(configItemWChildIndex);
                                    }
                                }// end; while(rangeEnumerator.MoveNext())
                            }// end; if()
                            else
                            {
                                lstConfigItems.Add(configItem);
                            }// end; else to if()
                        }// end; foreach()
                        // The entry's Name becomes the key; a later entry with the same name
                        // replaces the earlier one.
                        itrConfigMap.Current.TryGetTagValue(cNAME, out strValue);
                        dictName2Config[strValue] = lstConfigItems.ToArray();
                    }// end; while()
                    return dictName2Config;
                }// end; if()
                else
                {
                    // Both empty cases log and throw, so Initialize swallows them while
                    // GetTemplate wraps them in another TraceException.
                    string strNodeName = nodeUC == null ? "nodeUC is NULL" : nodeUC.DeviceType;
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("No configuration Items available for {0}", strNodeName);
                    }
                    throw new TraceException("No configuration Items available for " + strNodeName);
                }
            }// end; if()
            else
            {
                string strNodeName = nodeUC == null ? "nodeUC is NULL" : nodeUC.DeviceType;
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("No configuration xml available for {0}", strNodeName);
                }
                throw new TraceException("No configuration xml available for " + strNodeName);
            }
        }

        /// <summary>
        /// Returns the items of every cached entry matching the protocol, loading the node's domain
        /// first if it is missing. The node must be an LNodeUncore, and Initialize must have run at
        /// least once, even if its load failed.
        /// </summary>
        internal static ITraceConfigurationItem[] GetTemplate(LNode nodeUC, ETraceProtocolType protocol)
        {
            if (_serviceRegistry == null)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("TraceConfigurationTemplate is not initialized properly");
                }
                throw new TraceException("TraceConfigurationTemplate is not initialized properly");
            }
            if (nodeUC == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!(nodeUC is LNodeUncore))
            {
                throw new ArgumentException("Expected LNodeUncore but got a different node with Name:" + nodeUC.Name, "node");
            }
            // The lock covers both loading and filtering, so concurrent callers never load the
            // same domain twice or read a half-filled cache.
            lock (_dictDomain2Config)//// lazy loading
            {
                Dictionary<string, ITraceConfigurationItem[]> dictName2Config;
                string strNodeUC = _generatDomainName(nodeUC);
                // Unlike Initialize, a load failure here is thrown wrapped in TraceException;
                // nothing is cached, so the next call tries again.
                if (!_dictDomain2Config.TryGetValue(strNodeUC,out dictName2Config))
                {
                    if (_logger.IsInfoEnabled)
                    {
                        _logger.InfoFormat("GetTemplate: ConfigItems for {0} not loaded hence loading", nodeUC == null ? null : nodeUC.Name);
                    }
                    try
                    {
                        dictName2Config = _navToConfigItems(nodeUC);
                    }
                    catch (Exception exp)
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.ErrorFormat("Unable to load Configs for {0} Error:{1}", strNodeUC, exp);
                        }
                        throw new TraceException("Unable to load configs for "+strNodeUC, exp);
                    }
                    _dictDomain2Config[strNodeUC] = dictName2Config;
                }

                // A flags enum value prints as "A, B", so each name is trimmed of the space after
                // the comma before it is matched against the key's names.
                string[] protocols = protocol.ToString().ToUpper().Split(',').Select(p => p.Trim()).ToArray();
                List<ITraceConfigurationItem> lstConfigs=new List<ITraceConfigurationItem>();
                foreach (KeyValuePair<string, ITraceConfigurationItem[]> pair in dictName2Config)
                {
                    // PROTOCOL_UNKNOWN takes every entry; otherwise an entry named ALL, in any
                    // letter case, matches every protocol.
                    if (pair.Key.ToUpper() == cALL || protocol == ETraceProtocolType.PROTOCOL_UNKNOWN)
                    {
                        lstConfigs.AddRange(pair.Value);
                    }
                    else
                    {
                        // Entry names are split on commas but not trimmed, so entry "A,B" matches
                        // protocol B while "A, B" does not. Example: flags printing as "A, C"
                        // become A and C, and entry "C,D" matches on C.
                        List<string> protocolList = pair.Key.ToUpper().Split(',').ToList();
                        foreach (String value in protocols)
                        {
                            if (protocolList != null && protocolList.Contains(value))
                            {
                                lstConfigs.AddRange(pair.Value);
                                // The break adds an entry only once even when several requested
                                // protocols match it; result order follows dictionary enumeration.
                                break;
                            }

                        }
                    }
                }
                return lstConfigs.ToArray();
            }// end; lock()
        }// end; GetTemplate
    }// end; class TraceConfigurationTemplate
}// end; namespace
