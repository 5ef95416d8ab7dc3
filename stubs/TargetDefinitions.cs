// Stand-in for the host framework: the target-definition tables of each device type (Intel.DAL.Services.TargetDefinitions).
using System.Collections.Generic;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.TargetDefinitions
{
    public interface IServiceTargetDefinitions
    {
        List<string> GetTableNames(string deviceType);
        /// <summary>An iterator over the table's root, or null if the node's device type has no such table.</summary>
        IStateNavIterator GetTables(LNode node, string tableName);
    }
}
