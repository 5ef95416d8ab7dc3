/*
 * Declares lookups of a node's configuration items, by node or by node name, either all at once as
 * a map sorted by item name or as one item's value text. It also declares loading or saving the
 * configuration through a folder path, or loading it from per-node offline DFx hooks.
 */
using System.Collections.Generic;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.Trace.Configuration
{
    /// <summary>A session's trace configuration, read from the target or from a saved session.</summary>
    public interface ITraceConfigurationManager
    {
        SortedDictionary<string, ITraceConfigurationItem> GetTraceConfigurationItems(LNode node);
        SortedDictionary<string, ITraceConfigurationItem> GetTraceConfigurationItems(string nodeName);
        string GetTraceConfigurationItemValue(LNode node, string configName);
        string GetTraceConfigurationItemValue(string nodeName, string configName);
        void LoadFromOfflineHook(LNode[] aNodePkg, Dictionary<LNode, List<IDfxHook>> oDfxHooks);
        void LoadConfiguration(string configFolderPath);
        void SaveConfiguration(string configFolderPath);
    }
}
