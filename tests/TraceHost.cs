using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.Collection;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Stubs;
using log4net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trace.Tests
{
    /// <summary>What a host does before it uses the trace service: the platform, the "TraceUser" log repository, the manager.</summary>
    public sealed class TraceHost : IDisposable
    {
        public readonly Platform Platform;
        public readonly TraceCollectionManager Manager;
        public readonly LNodePkg[] Packages;
        public readonly List<ITraceCollectionStatus> Events = new List<ITraceCollectionStatus>();
        private readonly List<string> _files = new List<string>();

        static TraceHost()
        {
            LogManager.CreateRepository("TraceUser");
        }

        public TraceHost(string platformFile = null)
        {
            Platform = platformFile == null ? Platform.Load() : Platform.Load(platformFile);
            Manager = new TraceCollectionManager(Platform.Registry, null);
            IServiceTargetTopology topology = Platform.Registry.GetService<IServiceTargetTopology>();
            Packages = topology.LogicalRoot.FindDescendants<LNodePkg>(EEnabledType.Enabled).ToArray();
            Platform.Registry.GetService<Intel.Composite.Interface.IEventBroker>().GetEvent<TraceCollectionStatusEvent>()
                .Subscribe(s => { lock (Events) Events.Add(s); });
        }

        public string TempFile(byte[] content, string extension = ".bin")
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            if (content != null)
            {
                File.WriteAllBytes(file, content);
            }
            _files.Add(file);
            return file;
        }

        /// <summary>Waits until every device's status has left NOT_STARTED and INPROGRESS.</summary>
        public ITraceCollectionStatus[] WaitDone(ETraceProtocolType protocol, params LNode[] devices)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                ITraceCollectionStatus[] status = Manager.GetCollectionStatus(devices, protocol);
                if (Array.TrueForAll(status, s => s.CollectionStatus != ETraceStatus.INPROGRESS && s.CollectionStatus != ETraceStatus.NOT_STARTED))
                {
                    return status;
                }
                Assert.True(watch.ElapsedMilliseconds < 20000, "collection did not end: " + status[0].CollectionStatus);
                Thread.Sleep(10);
            }
        }

        /// <summary>The words of one of the stand-in platform's hex word files (its OBS capture or memory image).</summary>
        public static uint[] PlatformWords(string file)
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(Platform.DefaultFile), file))
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(w => Convert.ToUInt32(w, 16)).ToArray();
        }

        /// <summary>Runs action with the given service settings (key, value, ...), restoring the old values afterwards.</summary>
        public static void WithSettings(Action action, params string[] keyValues)
        {
            Dictionary<string, string> old = new Dictionary<string, string>();
            try
            {
                for (int i = 0; i < keyValues.Length; i += 2)
                {
                    old.TryAdd(keyValues[i], TraceServiceConfigurationFactory.Settings[keyValues[i]]);
                    TraceServiceConfigurationFactory.Settings[keyValues[i]] = keyValues[i + 1];
                }
                action();
            }
            finally
            {
                foreach (KeyValuePair<string, string> setting in old)
                {
                    TraceServiceConfigurationFactory.Settings[setting.Key] = setting.Value;
                }
            }
        }

        /// <summary>Copies every file of the stand-in platform's folder (platform.xml and the hex word files it names) into a
        /// new temp folder, saves there the platform.xml that edit made of the stand-in's, and returns that file's path.
        /// The caller deletes the folder, Path.GetDirectoryName of the path, when done.</summary>
        public static string PlatformCopy(Action<XDocument> edit)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Platform.DefaultFile)))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                XDocument platform = XDocument.Load(Platform.DefaultFile);
                edit(platform);
                string platformFile = Path.Combine(folder, Path.GetFileName(Platform.DefaultFile));
                platform.Save(platformFile);
                return platformFile;
            }
            catch
            {
                Directory.Delete(folder, true);
                throw;
            }
        }

        /// <summary>A live replay file of OBS words: the manager's file reader takes each word stored big-endian.</summary>
        public static byte[] ReplayFile(IEnumerable<uint> words)
        {
            return words.SelectMany(w => BitConverter.GetBytes(w).Reverse()).ToArray();
        }

        public static uint[] ReadAll(IDataStream stream)
        {
            List<uint> words = new List<uint>();
            Stopwatch watch = Stopwatch.StartNew();
            while (!stream.IsEndOfStream)
            {
                uint[] block = stream.Read();
                if (block != null)
                {
                    words.AddRange(block);
                }
                Assert.True(watch.ElapsedMilliseconds < 20000, "stream did not end");
            }
            return words.ToArray();
        }

        public void Dispose()
        {
            Manager.Dispose();
            foreach (string file in _files)
            {
                File.Delete(file);
            }
        }
    }
}
