/*
 * Reads the Key and Value attributes of Setting elements once from
 * ServiceConfig/TraceServiceConfiguration.xml beside the assembly, and hands each caller a
 * configuration over its own copy of that map; the device and registry arguments are not used.
 * Each property parses its text again on every read, so a bad value fails only when that property
 * is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.ServiceConfiguration;

namespace Intel.DAL.Services.Trace.Private.ServiceConfig
{
    /// <summary>
    /// Gives the trace service settings read from the service configuration file beside the library.
    /// The settings are the same for every device, so a null device or registry is fine.
    /// </summary>
    public static class TraceServiceConfigurationFactory
    {
        /// <summary>
        /// The settings file is loaded when the class is first used. A missing file, a duplicate
        /// Key or a Setting with no Key makes the type initializer fail, and every use of the class
        /// then throws TypeInitializationException.
        /// </summary>
        internal const string FILE_NAME = "TraceServiceConfiguration.xml";

        /// <summary>The settings of the configuration file, by key.</summary>
        internal static readonly Dictionary<string, string> Settings = XDocument
            .Load(Path.Combine(Path.GetDirectoryName(typeof(TraceServiceConfigurationFactory).Assembly.Location), "ServiceConfig", FILE_NAME))
            .Root.Elements("Setting").ToDictionary(s => (string)s.Attribute("Key"), s => (string)s.Attribute("Value"));

        public static ITraceServiceConfiguration GetTraceServiceConfiguration(LNode device, IServiceRegistry serviceRegistry)
        {
            return new TraceServiceConfiguration(new Dictionary<string, string>(Settings));
        }

        private class TraceServiceConfiguration : ITraceServiceConfiguration
        {
            private readonly Dictionary<string, string> _settings;

            public TraceServiceConfiguration(Dictionary<string, string> settings)
            {
                _settings = settings;
            }

            public string GetServiceConfig(string key)
            {
                string value;
                return _settings.TryGetValue(key, out value) ? value : null;
            }

            public bool ForceCollectionToStop
            {
                // Any text but "0", including a missing key, reads as true, so "false" gives true.
                get { return GetServiceConfig("ForceCollectionToStop") != "0"; }
            }

            public bool LiveCollectionOnly
            {
                // Same rule as ForceCollectionToStop: only "0" gives false.
                get { return GetServiceConfig("LiveCollectionOnly") != "0"; }
            }

            public long LiveCollectionLimit
            {
                // A missing key gives 0, since Convert.ToInt64 of null is 0; text that is not a
                // number throws FormatException.
                get { return Convert.ToInt64(GetServiceConfig("LiveCollectionLimit")); }
            }

            public EMemoryExtractMethod MemoryExtractionMethod
            {
                // A missing key gives 0, which is ITP; any other Int16, such as 5, still casts to
                // an enum value with no name.
                get { return (EMemoryExtractMethod)Convert.ToInt16(GetServiceConfig("TraceCollection_TargetMemory_Mode")); }
            }

            public TraceCollectionConfig TraceCollectionCfg
            {
                // The value must match a mode name exactly, and a missing key makes Enum.Parse
                // throw ArgumentNullException; every read builds a new TraceCollectionConfig.
                get { return new TraceCollectionConfig((ECircularBufferMode)Enum.Parse(typeof(ECircularBufferMode), GetServiceConfig("CircularBufferMode"))); }
            }
        }
    }
}
