using System.Linq;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Protocol;

namespace Intel.DAL.Services.Trace.Utils
{
    /// <summary>The session file of a .tdf archive, written and read by XmlSerializer.</summary>
    public class TraceTdfFileHandler
    {
        /// <summary>The parts of a .tdf archive and of a session folder.</summary>
        public enum ETraceFilePartType
        {
            Configuration,
            Targets,
            TraceConfig,
            Hooks,
            RAW
        }

        /// <summary>One session: its devices by name, its protocol and its source.</summary>
        public class TraceSessionInput
        {
            public string[] Devices { get; set; }
            public ETraceProtocolType TraceProtocolType { get; set; }
            public ETraceSource TraceSource { get; set; }

            public void Initialize(LNode[] devices, ETraceProtocolType protocol, ETraceSource source)
            {
                Devices = devices == null ? new string[0] : devices.Select(d => d.Name).ToArray();
                TraceProtocolType = protocol;
                TraceSource = source;
            }
        }

        /// <summary>The root of the session file.</summary>
        public class TraceSessions
        {
            public TraceSessions()
            {
                DALVersion = typeof(TraceSessions).Assembly.GetName().Version.ToString();
            }

            public TraceSessions(double tdfVersion)
                : this()
            {
                TDFVersion = tdfVersion;
            }

            public TraceSessionInput[] TraceSessionList { get; set; }
            public double TDFVersion { get; set; }
            public string DALVersion { get; set; }
        }
    }
}
