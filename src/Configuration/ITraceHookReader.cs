using System.Collections.Generic;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Configuration;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    /// <summary>
    /// Interface that wraps IHook commands
    /// </summary>
    internal interface ITraceHookReader
    {
        /// <summary>
        /// Adds a task to the queue
        /// </summary>
        void AddTask(TraceConfigurationItem configItem);

        /// <summary>
        /// Populates the dictionary.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="dict2Populate">The dict2 populate.</param>
        void ExecuteJob(LNode node, ref Dictionary<LNode, SortedDictionary<string, ITraceConfigurationItem>> dict2Populate);

        /// <summary>
        /// Cleans this instance.
        /// </summary>
        void CleanUp();
    }
}
