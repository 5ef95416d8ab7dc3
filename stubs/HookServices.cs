// Stand-in for the host framework: the DFx-hook service of a node and the target-hook service of a domain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Stubs
{
    internal class DfxHook : IDfxHook
    {
        private readonly List<IDfxHook> _children = new List<IDfxHook>();

        public DfxHook(string path)
        {
            Path = path;
            Parameters = new Dictionary<string, DfxParameter>();
        }

        public string Path { get; private set; }
        public IDictionary<string, DfxParameter> Parameters { get; private set; }

        public List<IDfxHook> GetChildrenNavs()
        {
            return _children;
        }

        /// <summary>Builds a hook tree from Hook elements; values are taken from the elements only when asked.</summary>
        internal static List<IDfxHook> FromXml(IEnumerable<XElement> hooks, bool withValues)
        {
            List<IDfxHook> list = new List<IDfxHook>();
            foreach (XElement element in hooks)
            {
                DfxHook hook = new DfxHook((string)element.Attribute("Path"));
                foreach (XElement parameter in element.Elements("Parameter"))
                {
                    EDfxParameterType type = (EDfxParameterType)Enum.Parse(typeof(EDfxParameterType), (string)parameter.Attribute("Type"));
                    XAttribute value = parameter.Attribute("Value");
                    hook.Parameters[(string)parameter.Attribute("Name")] = new DfxParameter(type, withValues && value != null ? Platform.ParseValue(type, value.Value) : null);
                }
                hook._children.AddRange(FromXml(element.Elements("Hook"), withValues));
                list.Add(hook);
            }
            return list;
        }

        internal static IEnumerable<XElement> ToXml(IEnumerable<IDfxHook> hooks)
        {
            return hooks.Select(hook => new XElement("Hook", new XAttribute("Path", hook.Path),
                hook.Parameters.Select(p => new XElement("Parameter", new XAttribute("Name", p.Key), new XAttribute("Type", p.Value.Type),
                    p.Value.Value == null ? null : new XAttribute("Value", p.Value.Value))),
                ToXml(hook.GetChildrenNavs())));
        }

        internal static IEnumerable<IDfxHook> Flatten(IEnumerable<IDfxHook> hooks)
        {
            return hooks.SelectMany(h => new[] { h }.Concat(Flatten(h.GetChildrenNavs())));
        }
    }

    /// <summary>The hooks of a node: the tree its device type defines, holding the values last read from the target.</summary>
    internal class DfxHooksService : IServiceDfxHooks
    {
        private readonly List<IDfxHook> _hooks;

        public DfxHooksService(XElement definition)
        {
            _hooks = DfxHook.FromXml(definition == null ? new XElement[0] : definition.Elements("Hook"), false);
        }

        public List<IDfxHook> GetHooksByClass(EClass hookClass)
        {
            return _hooks;
        }

        public List<IDfxHook> GetSupportedDfxHooks(EClass hookClass)
        {
            return _hooks;
        }

        public IDfxHook Find(string hookPath)
        {
            return DfxHook.Flatten(_hooks).FirstOrDefault(h => h.Path == hookPath);
        }

        public void SaveDfxHooks(EClass hookClass, string fileName)
        {
            new XDocument(new XElement("DfxHooks", DfxHook.ToXml(_hooks))).Save(fileName);
        }

        public List<IDfxHook> RestoreDfxHooks(EClass hookClass, string fileName)
        {
            return DfxHook.FromXml(XDocument.Load(fileName).Root.Elements("Hook"), true);
        }

        /// <summary>Copies the target's values of a hook and of the hooks below it into this node's tree.</summary>
        internal void Load(Platform platform, string deviceType, string hookPath)
        {
            IDfxHook hook = Find(hookPath);
            if (hook == null)
            {
                throw new KeyNotFoundException(string.Format("Device type {0} has no DFx hook {1}", deviceType, hookPath));
            }
            foreach (IDfxHook each in DfxHook.Flatten(new[] { hook }))
            {
                foreach (KeyValuePair<string, object> value in platform.HookValues(deviceType, each.Path))
                {
                    each.Parameters[value.Key].Value = value.Value;
                }
            }
        }
    }

    /// <summary>Target hooks of a domain: each device type names its hooks and their dial values.</summary>
    internal class TargetHooksService : IServiceTargetHooks
    {
        private readonly Platform _platform;
        private readonly LNode _domain;

        public TargetHooksService(Platform platform, LNode domain)
        {
            _platform = platform;
            _domain = domain;
        }

        public ISandbox GetSandbox(string name)
        {
            return new Sandbox(this);
        }

        public string GetDevicePath(LNode node)
        {
            List<string> names = new List<string>();
            for (Node each = node; each != null && !(each is LNodeRoot); each = each.Parent)
            {
                names.Insert(0, each.Name);
            }
            return string.Join(".", names);
        }

        /// <summary>The dial values of a full hook path; an unknown device or hook throws.</summary>
        internal Dictionary<string, BitData> ReadDials(string hookPath)
        {
            int split = hookPath.IndexOf(".hooks.", StringComparison.Ordinal);
            if (split < 0)
            {
                throw new ArgumentException("Not a target hook path: " + hookPath);
            }
            string devicePath = hookPath.Substring(0, split);
            string hookName = hookPath.Substring(split + ".hooks.".Length);
            LNode node = _domain.FindDescendants<LNode>(EEnabledType.All).Concat(new[] { _domain }).FirstOrDefault(n => GetDevicePath(n) == devicePath);
            XElement deviceType = node == null ? null : _platform.DeviceTypeElement(node.DeviceType);
            XElement hook = deviceType == null || deviceType.Element("TargetHooks") == null ? null :
                deviceType.Element("TargetHooks").Elements("Hook").FirstOrDefault(h => (string)h.Attribute("Name") == hookName);
            if (hook == null)
            {
                throw new KeyNotFoundException("Unknown target hook " + hookPath);
            }
            return hook.Elements("Dial").ToDictionary(d => (string)d.Attribute("Name"), d =>
            {
                ulong value = Platform.ParseNumber((string)d.Attribute("Value"));
                return new BitData((uint)value, (uint)(value >> 32));
            });
        }
    }

    internal class Sandbox : ISandbox
    {
        private readonly TargetHooksService _service;
        private readonly List<string> _paths = new List<string>();
        private Dictionary<string, Dictionary<string, BitData>> _values = new Dictionary<string, Dictionary<string, BitData>>();

        public Sandbox(TargetHooksService service)
        {
            _service = service;
        }

        public void AddHookInstance(string hookPath)
        {
            _service.ReadDials(hookPath);
            if (!_paths.Contains(hookPath))
            {
                _paths.Add(hookPath);
            }
        }

        public List<string> GetHookPaths()
        {
            return new List<string>(_paths);
        }

        public void SetHookValuesWithJobReceipt(IExecutionReceipt receipt)
        {
            if (receipt.Status != EExecutionStatus.COMPLETED)
            {
                throw new InvalidOperationException("The hook read did not complete", receipt.ExecutionException);
            }
            _values = (Dictionary<string, Dictionary<string, BitData>>)receipt.GetData();
        }

        public BitData GetDialValue(string hookPath, string parameterName)
        {
            return _values[hookPath][parameterName];
        }
    }
}
