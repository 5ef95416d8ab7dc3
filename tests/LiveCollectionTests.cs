/*
 * Drives live trace collection through TraceHost's manager: OBS word streams are either replayed
 * or captured from the target, and each package's decoded stream must match the packets meant for
 * it. ObsWords builds a stream, and Split works out each package's share by the header,
 * pass-header and limit rules the bucketizer is expected to follow. AssertDecoded then waits for
 * each package and compares its stream with the decoding of that share alone. The other tests
 * cover stopping, refused starts and stops, status for each device, the lists of collected
 * protocols and devices, and the removal of session folders by ClearAll and Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Stubs;
using Xunit;
using Settings = Intel.DAL.Services.Trace.Private.ServiceConfig.TraceServiceConfigurationFactory;

namespace Trace.Tests
{
    /// <summary>Live collection through the manager's OBS bucketizer thread, stop, status, clear.</summary>
    public class LiveCollectionTests
    {
        private const ETraceProtocolType DCI = ETraceProtocolType.PROTOCOL_DCI;
        private const ETraceSource SOURCE = ETraceSource.DCI_IC;

        /// <summary>OBS words: packets alternating between packages 0 and 1, each a header word (bits 15..8 package id,
        /// 7..0 payload size, the upper bits set) and its payload.</summary>
        private static uint[] ObsWords(int packets, int size)
        {
            List<uint> words = new List<uint>();
            for (int p = 0; p < packets; p++)
            {
                // Shift binds tighter than |, so packet 1 with size 5 gets the header 0xA5000105:
                // package id 1 and five payload words.
                words.Add(0xA5000000u | (uint)(p % 2) << 8 | (uint)size);
                for (int i = 0; i < size; i++)
                {
                    // Payload words differ across packets and positions (packet 1, word 2 is
                    // 0x0507091C), so a word handed to the wrong package shows up.
                    words.Add((uint)(p * 0x01010101 + i * 0x02030405 + 0x11));
                }
            }
            return words.ToArray();
        }

        /// <summary>What the bucketizer hands each package: the payload of each of its packets (with the header word when
        /// passHeader), up to and including the packet that brings the payload words handed on to limitWords.</summary>
        private static Dictionary<int, List<uint>> Split(uint[] obs, bool passHeader, long limitWords)
        {
            Dictionary<int, List<uint>> shares = new Dictionary<int, List<uint>> { { 0, new List<uint>() }, { 1, new List<uint>() } };
            long handedOn = 0;
            // Each step jumps from one header to the next, size + 1 words on. The limit is checked
            // before each packet, so the packet that crosses it is still taken: with 5-word
            // packets and a 12-word limit, packets 0 to 2 are taken (5, 10, 15 words), package 0
            // gets 10 words and package 1 gets 5.
            for (int i = 0; i < obs.Length && handedOn < limitWords; i += (int)(obs[i] & 0xFF) + 1)
            {
                int size = (int)(obs[i] & 0xFF);
                // Bits 15..8 of the header pick the share; only ids 0 and 1 have one, and
                // passHeader starts the slice one word earlier, at the header.
                shares[(int)(obs[i] >> 8) & 0xFF].AddRange(obs.Skip(passHeader ? i : i + 1).Take(passHeader ? size + 1 : size));
                // Only payload words count toward the limit, never header words.
                handedOn += size;
            }
            return shares;
        }

        private static void StartReplay(TraceHost host, LNode[] devices, uint[] obs)
        {
            // The fourth argument is a file of OBS words to replay; the tests that read from the
            // target pass null there instead.
            host.Manager.StartLiveTraceCollection(devices, DCI, SOURCE, host.TempFile(TraceHost.ReplayFile(obs)));
        }

        /// <summary>Each package's collection completes and its stream holds the decoded share.</summary>
        private static void AssertDecoded(TraceHost host, Dictionary<int, List<uint>> shares)
        {
            foreach (LNodePkg pkg in host.Packages)
            {
                Assert.Equal(ETraceStatus.COMPLETED, host.WaitDone(DCI, pkg)[0].CollectionStatus);
                // The expected words are what NoaLiveWords gives for a replay of this package's
                // share alone, looked up by PackageId, which must be 0 or 1.
                Assert.Equal(OfflineCollectionTests.NoaLiveWords(TraceHost.ReplayFile(shares[(int)pkg.PackageId])), TraceHost.ReadAll(host.Manager.GetTraceStream(pkg, DCI)));
            }
        }

        private static void WaitInProgress(TraceHost host, LNode[] devices)
        {
            // SpinUntil gives false after 20 seconds, failing the assert, unless every requested
            // device reports INPROGRESS.
            Assert.True(SpinWait.SpinUntil(() => host.Manager.GetCollectionStatus(devices, DCI).All(s => s.CollectionStatus == ETraceStatus.INPROGRESS), 20000));
        }

        [Theory]
        [InlineData("0", "268435456")]
        [InlineData("1", "268435456")]  // the header word is passed on
        [InlineData("0", "48")]         // FILL_EXIT: the bucketizer stops at 12 words
        public void LiveReplayGivesEachPackagesProcessorItsOwnPackets(string passHeader, string limit)
        {
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    uint[] obs = ObsWords(6, 5);
                    StartReplay(host, host.Packages, obs);
                    // The limit setting is in bytes, so it is divided by 4 for Split: 48 gives 12
                    // words, and 268435456 gives 67108864 words, far beyond the 30 payload words
                    // of six packets.
                    AssertDecoded(host, Split(obs, passHeader == "1", long.Parse(limit) / sizeof(uint)));
                }
            }, "TraceCollection_PassObsHeader", passHeader, "LiveCollectionLimit", limit);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]  // a platform without the pre/post procedures
        public void LiveCollectionFromTheTargetDecodesThePortsCapture(bool procedures)
        {
            // Without procedures the test uses a copy of the platform file with every Procedure
            // element removed; the default file is used otherwise and is never deleted.
            string platformFile = procedures ? Platform.DefaultFile : TraceHost.PlatformCopy(platform => platform.Descendants("Procedure").Remove());
            try
            {
                using (TraceHost host = new TraceHost(platformFile))
                {
                    host.Manager.StartLiveTraceCollection(host.Packages, DCI, SOURCE, null);

                    // The port hands its capture over in 64-word blocks: the packets at words 63 and 126 span two reads.
                    AssertDecoded(host, Split(TraceHost.PlatformWords("obs_capture.txt"), false, long.MaxValue));

                    // The TraceCollection_TargetMemory_Mode setting is read as a number and turned
                    // into its EMemoryExtractMethod name, which is the last argument of each
                    // expected call.
                    string method = ((EMemoryExtractMethod)Convert.ToInt16(Settings.Settings["TraceCollection_TargetMemory_Mode"])).ToString();
                    List<string> expected = new List<string>();
                    // Every PRE call comes before any POST call, and Assert.Equal checks that
                    // order; with no procedures the list is empty, so no call at all may be
                    // recorded.
                    foreach (string procedure in procedures ? new[] { "TRACE_COLLECTION_PRE_CONFIGURATION", "TRACE_COLLECTION_POST_CONFIGURATION" } : new string[0])
                    {
                        // Each expected call is the procedure name, the package's first enabled
                        // uncore, the protocol, the source and the method, joined by spaces.
                        expected.AddRange(host.Packages.Select(p => string.Join(" ", procedure, p.FindDescendants<LNodeUncore>(EEnabledType.Enabled)[0].Name, DCI, SOURCE, method)));
                    }
                    List<ProcedureCall> calls = host.Platform.ProcedureCalls;
                    // The list is read under its own lock while calls may still be added; the
                    // result of the wait is not checked, so a shortfall surfaces in the assert
                    // below.
                    SpinWait.SpinUntil(() => { lock (calls) return calls.Count >= expected.Count; }, 5000);
                    lock (calls)
                    {
                        Assert.Equal(expected, calls.Select(c => string.Join(" ", new object[] { c.Name, c.Device }.Concat(c.Args))));
                    }
                }
            }
            finally
            {
                if (platformFile != Platform.DefaultFile)
                {
                    Directory.Delete(Path.GetDirectoryName(platformFile), true);
                }
            }
        }

        [Fact]
        public void StopTraceCollectionStopsARunningLiveCollection()
        {
            // The circular buffer runs in continuous mode here, in which the test expects a
            // collection to stay INPROGRESS until it is stopped.
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    LNode[] pkg0 = { host.Packages[0] };
                    host.Manager.StartLiveTraceCollection(pkg0, DCI, SOURCE, null);
                    WaitInProgress(host, pkg0);

                    host.Manager.StopTraceCollection(pkg0, DCI);

                    Assert.Equal(ETraceStatus.STOPPED, host.Manager.GetCollectionStatus(pkg0, DCI)[0].CollectionStatus);
                    // A STOPPED event for package 0 must be among the events the host recorded.
                    Assert.Contains(host.Events, e => e.Device == pkg0[0] && e.CollectionStatus == ETraceStatus.STOPPED);
                    // The session is STOPPED: a second stop returns before it checks the devices.
                    host.Manager.StopTraceCollection(new LNode[] { host.Packages[1] }, DCI);

                    // From target memory only package 0 collects, and a stop naming package 1 stops it.
                    // The read is held at its first chunk, so the stop lands before the collection ends.
                    host.Platform.Registry.GetService<Intel.Composite.Interface.IEventBroker>().GetEvent<TraceCollectionStatusEvent>().Subscribe(s =>
                    {
                        if (s.TraceProtocolType == ETraceProtocolType.IOT && s.CollectionStatus == ETraceStatus.INPROGRESS) Thread.Sleep(500);
                    });
                    host.Manager.StartLiveTraceCollection(host.Packages, ETraceProtocolType.IOT, ETraceSource.TARGET_MEMORY, null);
                    host.Manager.StopTraceCollection(new LNode[] { host.Packages[1] }, ETraceProtocolType.IOT);
                    // WaitDone over both packages must then report STOPPED for each of them.
                    Assert.All(host.WaitDone(ETraceProtocolType.IOT, host.Packages), s => Assert.Equal(ETraceStatus.STOPPED, s.CollectionStatus));
                }
            }, "CircularBufferMode", "CIRCULAR_BUFFER_MODE_CONTINUOUS");
        }

        [Fact]
        public void StopAndStartRefuseWhatDoesNotFitTheCollection()
        {
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    LNode[] pkg0 = { host.Packages[0] };
                    Assert.Throws<TraceCollectionNotStartedException>(() => host.Manager.StopTraceCollection(pkg0, DCI));
                    // A start whose replay path comes from TempFile(null) throws TraceException.
                    Assert.Throws<TraceException>(() => host.Manager.StartLiveTraceCollection(pkg0, DCI, SOURCE, host.TempFile(null)));

                    host.Manager.StartLiveTraceCollection(pkg0, DCI, SOURCE, null);
                    WaitInProgress(host, pkg0);
                    Assert.Throws<TraceCollectionInProgressException>(() => host.Manager.StartLiveTraceCollection(pkg0, DCI, SOURCE, null));
                    // A stop naming only a package outside the running collection throws
                    // TraceException.
                    Assert.Throws<TraceException>(() => host.Manager.StopTraceCollection(new LNode[] { host.Packages[1] }, DCI));
                    Assert.Throws<TraceCollectionInProgressException>(() => host.Manager.ClearAll());

                    // Ends the continuous collection before the host is disposed.
                    host.Manager.StopTraceCollection(pkg0, DCI);
                }
            }, "CircularBufferMode", "CIRCULAR_BUFFER_MODE_CONTINUOUS");
        }

        [Fact]
        public void GetCollectionStatusGivesEachRequestedDeviceItsStatus()
        {
            using (TraceHost host = new TraceHost())
            {
                LNode[] devices = { host.Packages[0], host.Packages[1], host.Packages[0].FindDescendants<LNodeCore>(EEnabledType.Enabled)[0] };
                Assert.Equal(new[] { ETraceStatus.NO_COLLECTION_STARTED, ETraceStatus.NO_COLLECTION_STARTED, ETraceStatus.NO_COLLECTION_STARTED },
                    host.Manager.GetCollectionStatus(devices, DCI).Select(s => s.CollectionStatus));

                // Only package 0 collects; ObsWords(2, 5) holds one packet for id 0 and one for id
                // 1.
                StartReplay(host, new LNode[] { host.Packages[0] }, ObsWords(2, 5));
                host.WaitDone(DCI, host.Packages[0]);

                // The core shares its package's OBS link, so it gets that package's processor status.
                Assert.Equal(new[] { ETraceStatus.COMPLETED, ETraceStatus.NO_COLLECTION_STARTED, ETraceStatus.COMPLETED },
                    host.Manager.GetCollectionStatus(devices, DCI).Select(s => s.CollectionStatus));
            }
        }

        [Fact]
        public void CollectedProtocolsAndDevicesListTheCollectionButNoDrySession()
        {
            using (TraceHost host = new TraceHost())
            {
                StartReplay(host, new LNode[] { host.Packages[0] }, ObsWords(2, 5));
                host.WaitDone(DCI, host.Packages[0]);
                // A status query for CTP, which never collected, must not add CTP to the protocol
                // or device lists checked below.
                host.Manager.GetCollectionStatus(host.Packages, ETraceProtocolType.PROTOCOL_CTP);

                Assert.Equal(new[] { DCI }, host.Manager.GetCollectedProtocols());
                Assert.Equal(new[] { DCI }, host.Manager.GetTraceEnabledDevices().Keys);
                // Only package 0 is listed under DCI, matching the devices the replay was started
                // on.
                Assert.Equal(new LNode[] { host.Packages[0] }, host.Manager.GetTraceEnabledDevices()[DCI]);
                Assert.Equal(new[] { DCI }, host.Manager.GetCollectedProtocols(host.Packages[0]));
                Assert.Empty(host.Manager.GetCollectedProtocols(host.Packages[1]));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClearAllAndDisposeRemoveTheSessionsAndTheirFolders(bool dispose)
        {
            // Sessions keep their files in a folder under the temp path.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
            Directory.CreateDirectory(temp);
            try
            {
                // On Unix-like systems Path.GetTempPath reads TMPDIR, so the sessions created
                // inside put their folders under temp.
                Environment.SetEnvironmentVariable("TMPDIR", temp);
                using (TraceHost host = new TraceHost())
                {
                    StartReplay(host, host.Packages, ObsWords(2, 5));
                    host.WaitDone(DCI, host.Packages);
                    // The collection on both packages leaves exactly one session folder.
                    Assert.Single(Directory.GetDirectories(temp));

                    if (dispose)
                    {
                        host.Manager.Dispose();
                    }
                    else
                    {
                        host.Manager.ClearAll();
                        Assert.Empty(host.Manager.GetCollectedProtocols());
                        Assert.Empty(host.Manager.GetTraceEnabledDevices());
                    }
                    // Whether Dispose or ClearAll was called, the session folder must be gone.
                    Assert.Empty(Directory.GetDirectories(temp));
                }
            }
            finally
            {
                // The earlier TMPDIR is restored even if the test fails, before temp is removed
                // with whatever is left in it.
                Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
                Directory.Delete(temp, true);
            }
        }
    }
}
