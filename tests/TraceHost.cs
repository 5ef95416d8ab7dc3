using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.Collection;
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
