// Stand-in for the host framework and the target: loads the platform description (Platform/platform.xml and the
// files it names) and builds the service registry with the topology, target definitions, job service, hook
// services and event broker that the trace service reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Stubs
{
    /// <summary>One call of a target procedure, as the platform saw it.</summary>
    public class ProcedureCall
    {
        public string Name { get; internal set; }
        public string Device { get; internal set; }
        public object[] Args { get; internal set; }
    }

    public class Platform
    {
        /// <summary>The platform description shipped beside the stand-in.</summary>
        public static readonly string DefaultFile = Path.Combine(AppContext.BaseDirectory, "Platform", "platform.xml");

        private readonly string _folder;
        private readonly Dictionary<string, XElement> _deviceTypes = new Dictionary<string, XElement>();
        private readonly Dictionary<string, byte[]> _obsCaptures = new Dictionary<string, byte[]>();
        private readonly List<KeyValuePair<ulong, byte[]>> _memory = new List<KeyValuePair<ulong, byte[]>>();
        // Hook parameter values the target holds: device type, then hook path, then parameter.
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> _hookValues =
            new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();

        public ServiceRegistry Registry { get; private set; }
        public List<ProcedureCall> ProcedureCalls { get; private set; }
        internal TopologyService Topology { get; private set; }

        public static Platform Load(string platformFile)
        {
            return new Platform(platformFile);
        }

        public static Platform Load()
        {
            return Load(DefaultFile);
        }

        private Platform(string platformFile)
        {
            _folder = Path.GetDirectoryName(Path.GetFullPath(platformFile));
            XElement root = XDocument.Load(platformFile).Root;
            ProcedureCalls = new List<ProcedureCall>();
            foreach (XElement deviceType in root.Elements("DeviceType"))
            {
                _deviceTypes[(string)deviceType.Attribute("Name")] = deviceType;
                _hookValues[(string)deviceType.Attribute("Name")] = ReadHookValues(deviceType.Element("DfxHooks"));
            }
            foreach (XElement capture in root.Elements("ObsCapture"))
            {
                _obsCaptures[(string)capture.Attribute("DebugPort")] = ReadWords(Path.Combine(_folder, (string)capture.Attribute("File")));
            }
            foreach (XElement memory in root.Elements("Memory"))
            {
                _memory.Add(new KeyValuePair<ulong, byte[]>(ParseNumber((string)memory.Attribute("Address")),
                    ReadWords(Path.Combine(_folder, (string)memory.Attribute("File")))));
            }

            Registry = new ServiceRegistry();
            Registry.Register<IEventBroker>(new EventBroker());
            Topology = new TopologyService(this, root.Element("Topology"));
            Registry.Register<IServiceTargetTopology>(Topology);
            Registry.Register<IServiceTargetDefinitions>(new TargetDefinitionsService(this));
            Registry.Register<IJobService>(new JobService(this));
        }

        /// <summary>The bytes of a file of hex 32-bit words separated by white space, each word little-endian.</summary>
        internal static byte[] ReadWords(string file)
        {
            uint[] words = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => uint.Parse(w, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            byte[] bytes = new byte[words.Length * sizeof(uint)];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        internal static ulong ParseNumber(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return ulong.Parse(text, CultureInfo.InvariantCulture);
        }

        internal XElement DeviceTypeElement(string deviceType)
        {
            XElement element;
            return deviceType != null && _deviceTypes.TryGetValue(deviceType, out element) ? element : null;
        }

        internal byte[] ObsCapture(string debugPort)
        {
            byte[] capture;
            return _obsCaptures.TryGetValue(debugPort, out capture) ? capture : new byte[0];
        }

        /// <summary>Target memory: the image bytes where an image lies, zero elsewhere.</summary>
        internal byte[] ReadMemory(ulong address, uint length)
        {
            byte[] data = new byte[length];
            foreach (KeyValuePair<ulong, byte[]> image in _memory)
            {
                for (ulong i = 0; i < length; i++)
                {
                    ulong offset = address + i - image.Key;
                    if (address + i >= image.Key && offset < (ulong)image.Value.Length)
                    {
                        data[i] = image.Value[offset];
                    }
                }
            }
            return data;
        }

        internal Dictionary<string, object> HookValues(string deviceType, string hookPath)
        {
            Dictionary<string, Dictionary<string, object>> hooks;
            Dictionary<string, object> values;
            if (deviceType == null || !_hookValues.TryGetValue(deviceType, out hooks) || !hooks.TryGetValue(hookPath, out values))
            {
                throw new KeyNotFoundException(string.Format("Device type {0} has no DFx hook {1}", deviceType, hookPath));
            }
            return values;
        }

        private static Dictionary<string, Dictionary<string, object>> ReadHookValues(XElement dfxHooks)
        {
            var values = new Dictionary<string, Dictionary<string, object>>();
            if (dfxHooks != null)
            {
                foreach (XElement hook in dfxHooks.Descendants("Hook"))
                {
                    values[(string)hook.Attribute("Path")] = hook.Elements("Parameter").ToDictionary(
                        p => (string)p.Attribute("Name"),
                        p => ParseValue((EDfxParameterType)Enum.Parse(typeof(EDfxParameterType), (string)p.Attribute("Type")), (string)p.Attribute("Value")));
                }
            }
            return values;
        }

        internal static object ParseValue(EDfxParameterType type, string text)
        {
            switch (type)
            {
                case EDfxParameterType.Integer:
                    return (uint)ParseNumber(text);
                case EDfxParameterType.Boolean:
                    return bool.Parse(text);
                default:
                    return text;
            }
        }

        /// <summary>Gives a node the services a node of its kind has on the host.</summary>
        internal void AttachServices(LNode node)
        {
            XElement deviceType = DeviceTypeElement(node.DeviceType);
            node.AddService<IServiceDfxHooks>(new DfxHooksService(deviceType == null ? null : deviceType.Element("DfxHooks")));
            if (node is LNodeDomain)
            {
                node.AddService<IServiceTargetHooks>(new TargetHooksService(this, node));
            }
        }
    }

    /// <summary>The active topology, built from the Topology element or from a saved Targets file.</summary>
    internal class TopologyService : IServiceTargetTopology
    {
        private readonly Platform _platform;
        private XElement _description;

        public TopologyService(Platform platform, XElement description)
        {
            _platform = platform;
            _Build(description);
        }

        public LNodeRoot LogicalRoot { get; private set; }
        public PNode PhysicalRoot { get; private set; }

        public void SaveTargetDevices(string fileName)
        {
            new XDocument(new XElement("Targets", _description.Elements())).Save(fileName);
        }

        public void LoadTargetDevices(string fileName)
        {
            _Build(XDocument.Load(fileName).Root);
            _platform.Registry.GetService<IEventBroker>().GetEvent<ReconfigCompleteEvent>().Publish(new ReconfigInformation());
        }

        private void _Build(XElement description)
        {
            _description = description;
            LogicalRoot = new LNodeRoot { Name = "ROOT", IsEnabled = true };
            PhysicalRoot = new PNode { Name = "PHYSICAL_ROOT", IsEnabled = true };
            Dictionary<string, PNodeDebugPort> ports = new Dictionary<string, PNodeDebugPort>();
            foreach (XElement port in description.Elements("DebugPort"))
            {
                PNodeDebugPort debugPort = new PNodeDebugPort { Name = (string)port.Attribute("Name"), HardwareType = (string)port.Attribute("HardwareType"), IsEnabled = true };
                PhysicalRoot.AddChild(debugPort);
                ports.Add(debugPort.Name, debugPort);
            }
            foreach (XElement element in description.Elements().Where(e => e.Name != "DebugPort"))
            {
                _AddLogical(LogicalRoot, element, ports);
            }
        }

        private void _AddLogical(LNode parent, XElement element, Dictionary<string, PNodeDebugPort> ports)
        {
            LNode node;
            switch (element.Name.LocalName)
            {
                case "Domain": node = new LNodeDomain(); break;
                case "Pkg": node = new LNodePkg { PackageId = (uint)Platform.ParseNumber((string)element.Attribute("PackageId")) }; break;
                case "Die": node = new LNodeDie(); break;
                case "Uncore": node = new LNodeUncore(); break;
                case "Core": node = new LNodeCore(); break;
                case "Thread": node = new LNodeThread(); break;
                default: throw new InvalidDataException("Unknown topology element " + element.Name);
            }
            node.Name = (string)element.Attribute("Name");
            node.DeviceType = (string)element.Attribute("DeviceType");
            node.Stepping = (string)element.Attribute("Stepping");
            node.IsEnabled = (string)element.Attribute("Enabled") != "false";
            node.Obs = parent.Obs;
            node.Jtag = parent.Jtag;
            node.I2c = parent.I2c;
            if (node is LNodePkg)
            {
                // Each package has its own links on its debug port.
                PNodeDebugPort port = ports[(string)element.Attribute("DebugPort")];
                node.Obs = _AddLink(port, node.Name + ".Obs");
                node.Jtag = _AddLink(port, node.Name + ".Jtag");
                node.I2c = _AddLink(port, node.Name + ".I2c");
            }
            parent.AddChild(node);
            _platform.AttachServices(node);
            foreach (XElement child in element.Elements())
            {
                _AddLogical(node, child, ports);
            }
        }

        private static PNode _AddLink(PNodeDebugPort port, string name)
        {
            PNode link = new PNode { Name = name, IsEnabled = true };
            port.AddChild(link);
            return link;
        }
    }

    /// <summary>Tables per device type: each Table element's first child is the table's root.</summary>
    internal class TargetDefinitionsService : IServiceTargetDefinitions
    {
        private readonly Platform _platform;

        public TargetDefinitionsService(Platform platform)
        {
            _platform = platform;
        }

        public List<string> GetTableNames(string deviceType)
        {
            XElement element = _platform.DeviceTypeElement(deviceType);
            return element == null ? new List<string>() : element.Elements("Table").Select(t => (string)t.Attribute("Name")).ToList();
        }

        public IStateNavIterator GetTables(LNode node, string tableName)
        {
            XElement element = node == null ? null : _platform.DeviceTypeElement(node.DeviceType);
            XElement table = element == null ? null : element.Elements("Table").FirstOrDefault(t => (string)t.Attribute("Name") == tableName);
            return table == null ? null : new XmlStateNavIterator(table.Elements());
        }
    }
}
