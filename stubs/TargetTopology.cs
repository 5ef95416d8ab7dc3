// Stand-in for the host framework: the target topology, logical and physical (Intel.DAL.Services.TargetTopology).
using System;
using System.Collections.Generic;
using Intel.Composite.Interface;

namespace Intel.DAL.Services.TargetTopology
{
    public enum EEnabledType
    {
        Enabled,
        All
    }

    public abstract class Node
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        internal readonly List<Node> Children = new List<Node>();

        public string Name { get; internal set; }
        public string DeviceType { get; internal set; }
        public string Stepping { get; internal set; }
        public bool IsEnabled { get; internal set; }
        public Node Parent { get; internal set; }

        internal void AddChild(Node child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        internal void AddService<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            if (!_services.TryGetValue(typeof(T), out service))
            {
                throw new InvalidOperationException(string.Format("{0} has no service {1}", Name, typeof(T).Name));
            }
            return (T)service;
        }

        public T FindAncestor<T>() where T : Node
        {
            for (Node node = Parent; node != null; node = node.Parent)
            {
                if (node is T)
                {
                    return (T)node;
                }
            }
            return null;
        }

        /// <summary>Descendants in topology order; a disabled node hides its subtree unless All is asked.</summary>
        public List<T> FindDescendants<T>(EEnabledType enabledType) where T : Node
        {
            List<T> found = new List<T>();
            _Collect(this, enabledType, found);
            return found;
        }

        public List<Node> FindAllDescendants(EEnabledType enabledType)
        {
            return FindDescendants<Node>(enabledType);
        }

        private static void _Collect<T>(Node node, EEnabledType enabledType, List<T> found) where T : Node
        {
            foreach (Node child in node.Children)
            {
                if (enabledType == EEnabledType.Enabled && !child.IsEnabled)
                {
                    continue;
                }
                if (child is T)
                {
                    found.Add((T)child);
                }
                _Collect(child, enabledType, found);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public abstract class LNode : Node
    {
        /// <summary>The physical links of the node's package; their parent is the package's debug port.</summary>
        public PNode Obs { get; internal set; }
        public PNode Jtag { get; internal set; }
        public PNode I2c { get; internal set; }

        public List<LNodeUncore> FindRelatedLNodeUncores()
        {
            return FindRelatedLNodeUncores(EEnabledType.Enabled);
        }

        public List<LNodeUncore> FindRelatedLNodeUncores(EEnabledType enabledType)
        {
            return _RelatedScope().FindDescendants<LNodeUncore>(enabledType);
        }

        public List<LNodeCore> FindRelatedLNodeCores()
        {
            return FindRelatedLNodeCores(EEnabledType.Enabled);
        }

        public List<LNodeCore> FindRelatedLNodeCores(EEnabledType enabledType)
        {
            return _RelatedScope().FindDescendants<LNodeCore>(enabledType);
        }

        public List<LNodeThread> FindRelatedLNodeThreads()
        {
            return FindRelatedLNodeThreads(EEnabledType.Enabled);
        }

        public List<LNodeThread> FindRelatedLNodeThreads(EEnabledType enabledType)
        {
            return _RelatedScope().FindDescendants<LNodeThread>(enabledType);
        }

        // Related nodes are those of the node's package, or of the whole tree above packages.
        private Node _RelatedScope()
        {
            if (this is LNodePkg)
            {
                return this;
            }
            LNodePkg pkg = FindAncestor<LNodePkg>();
            return pkg != null ? (Node)pkg : this;
        }
    }

    public class LNodeRoot : LNode { }
    public class LNodeDomain : LNode { }
    public class LNodeDie : LNode { }
    public class LNodeUncore : LNode { }
    public class LNodeCore : LNode { }
    public class LNodeThread : LNode { }

    public class LNodePkg : LNode
    {
        public uint PackageId { get; internal set; }
    }

    public class PNode : Node { }

    public class PNodeDebugPort : PNode
    {
        public string HardwareType { get; internal set; }
    }

    public interface IServiceTargetTopology
    {
        LNodeRoot LogicalRoot { get; }
        PNode PhysicalRoot { get; }
        void SaveTargetDevices(string fileName);
        void LoadTargetDevices(string fileName);
    }

    public class TargetResetEvent : CompositeEvent<string> { }
    public class TargetPowerLossEvent : CompositeEvent<string> { }
    public class ReconfigInformation { }
    public class ReconfigCompleteEvent : CompositeEvent<ReconfigInformation> { }
}
