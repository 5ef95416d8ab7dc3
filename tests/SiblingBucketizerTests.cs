/*
 * Tests the sibling bucketizer, which routes the words of one OBS capture to packages by the id in
 * each packet header, on a platform copy whose package names gain an HSX_ prefix. The constructor
 * writes that copy and loads the capture words, and Dispose deletes the copy's directory. Expected
 * derives each package's processor output from the capture by walking its packet headers, and Take
 * and WaitFor poll streams and conditions with a 20-second limit. The tests drive the bucketizer
 * directly through a session and per-package processors, end it through a collection limit, and
 * run it through the manager's live collection, both waiting for a window and replaying a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.Collection;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Stubs;
using Xunit;

namespace Trace.Tests
{
    /// <summary>The sibling bucketizer on a copy of the stand-in platform whose package names contain HSX.</summary>
    public class SiblingBucketizerTests : IDisposable
    {
        /// <summary>
        /// Path of this test's platform copy; its directory is deleted in Dispose.
        /// </summary>
        private readonly string _platformFile;
        /// <summary>
        /// The capture as packets: a header word followed by as many payload words as its low byte
        /// gives.
        /// </summary>
        private readonly uint[] _capture;

        public SiblingBucketizerTests()
        {
            // xUnit builds a new instance for every test, so each test writes and later deletes
            // its own platform copy.
            _platformFile = TraceHost.PlatformCopy(platform =>
            {
                foreach (XElement pkg in platform.Descendants("Pkg"))
                {
                    // For example, PKG0 becomes HSX_PKG0.
                    pkg.SetAttributeValue("Name", "HSX_" + (string)pkg.Attribute("Name"));
                }
            });
            _capture = TraceHost.PlatformWords("obs_capture.txt");
        }

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(_platformFile), true);
        }

        /// <summary>
        /// What a package's GenericOBSTraceProcessor puts out: the payload words of the capture's packets that carry
        /// its id (header bits 15..8, size in bits 7..0), each word byte-reversed.
        /// </summary>
        private uint[] Expected(LNodePkg pkg)
        {
            List<uint> payload = new List<uint>();
            // The step is the header's size byte plus one, which moves to the next header: a
            // header whose low byte is 6 is followed by 6 payload words, and the next header comes
            // 7 words later.
            for (int i = 0; i < _capture.Length; i += (int)(_capture[i] & 0xFF) + 1)
            {
                // Bits 15..8 of the header carry the package id that selects the packet.
                if (((_capture[i] >> 8) & 0xFF) == pkg.PackageId)
                {
                    // The mask-and-shift expression reverses each payload word's bytes, so
                    // 0x11223344 becomes 0x44332211.
                    payload.AddRange(_capture.Skip(i + 1).Take((int)(_capture[i] & 0xFF))
                        .Select(w => (w >> 24) | ((w >> 8) & 0xFF00) | ((w << 8) & 0xFF0000) | (w << 24)));
                }
            }
            return payload.ToArray();
        }

        /// <summary>
        /// Reads until at least count words have arrived. A null block means nothing is available
        /// yet, so the loop polls again at once. If a block overshoots count, the extra words are
        /// returned and the caller's equality check fails.
        /// </summary>
        private static uint[] Take(IDataStream stream, int count)
        {
            List<uint> words = new List<uint>();
            Stopwatch watch = Stopwatch.StartNew();
            while (words.Count < count)
            {
                uint[] block = stream.Read();
                if (block != null)
                {
                    words.AddRange(block);
                }
                // This bounds the busy poll: after 20 s without enough words the test fails
                // instead of hanging.
                Assert.True(watch.ElapsedMilliseconds < 20000, "words did not arrive");
            }
            return words.ToArray();
        }

        /// <summary>
        /// Polls the condition every 10 ms and fails the test once 20 s pass.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
                Thread.Sleep(10);
            }
        }

        [Theory]
        [InlineData(false, false, ETraceStatus.COMPLETED)]
        [InlineData(false, true, ETraceStatus.STOPPED)]
        [InlineData(true, false, ETraceStatus.COMPLETED)]
        [InlineData(true, true, ETraceStatus.STOPPED)]
        public void MenuStateWindowsRouteEachPackagesWordsToItsProcessor(bool allWaiting, bool stop, ETraceStatus end)
        {
            using (TraceHost host = new TraceHost(_platformFile))
            {
                // What StartLiveTraceCollection sets up for these packages, with a session the test can reach.
                TraceSessionManager session = new TraceSessionManager();
                session.Initialize(host.Platform.Registry, host.Packages, ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED, null, true, false);
                TraceBucketizer bucketizer = new TraceBucketizer(session, host.Packages[0], host.Platform.Registry);
                bucketizer.Start();
                TraceProcessorFactory factory = new TraceProcessorFactory();
                // The factory is checked for IOT on OBS_ACCUMULATED over all packages before any
                // processor is created from it.
                factory.isProtocolAndSourceValid(host.Packages, ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED, host.Platform.Registry);
                List<ITraceProcessor> processors = new List<ITraceProcessor>();
                foreach (LNodePkg pkg in host.Packages)
                {
                    ITraceProcessor processor = factory.Create(pkg, session);
                    // Each processor reads its package's input stream in the session; its decoded
                    // words are read back from the session's output stream.
                    processor.InitializeLiveTrace(null, session.DictInputStream[pkg], false, null);
                    processor.ProcessLiveTrace();
                    processors.Add(processor);
                }
                // Both packages share the port session of package 0's OBS parent; its
                // executionReceipt is the job that each window starts.
                TraceObsBucketizerSession port = session.DictObsDebugPortSession[(PNodeDebugPort)host.Packages[0].Obs.Parent];

                IExecutionReceipt first = null;
                // Two windows: the first window's job must be cancelled once both packages wait on
                // data, and the second window must start a new job.
                for (int window = 0; window < 2; window++)
                {
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        bucketizer.OpenTraceWindow((int)pkg.PackageId);
                    }
                    // In window 0, first is null, so this only requires that a job exists; in
                    // window 1 it requires a job other than the first.
                    Assert.NotSame(first, port.executionReceipt);
                    first = first ?? port.executionReceipt;
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        // Every window replays the whole capture, so each package expects the same
                        // words in both windows.
                        uint[] expected = Expected(pkg);
                        Assert.NotEmpty(expected);
                        Assert.Equal(expected, Take(session.DictOutputStream[pkg], expected.Length));
                    }
                    if (window == 0)
                    {
                        // With only package 0 waiting, the job keeps running; it is cancelled only
                        // after package 1 also waits.
                        bucketizer.WaitingOnData(0);
                        Assert.Equal(EExecutionStatus.RUNNING, first.Status);
                        bucketizer.WaitingOnData(1);
                        Assert.True(first.WaitCompletion(20000));
                        Assert.Equal(EExecutionStatus.CANCELLED, first.Status);
                    }
                }

                // Once every package has waited on data, the job is cancelled and no window is open.
                if (allWaiting)
                {
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        bucketizer.WaitingOnData((int)pkg.PackageId);
                    }
                    // Time for the bucketizer thread to read the end of the cancelled job's stream and park.
                    Assert.True(port.executionReceipt.WaitCompletion(20000));
                    Thread.Sleep(200);
                }
                // Per the InlineData, Stop ends in STOPPED, while Done for both packages ends in
                // COMPLETED.
                if (stop)
                {
                    bucketizer.Stop();
                }
                else
                {
                    bucketizer.Done(0);
                    bucketizer.Done(1);
                }
                WaitFor(() => bucketizer.GetBucketizerStatus() == end);
                foreach (LNodePkg pkg in host.Packages)
                {
                    // Once the bucketizer has ended, no further words reach any package.
                    Assert.Empty(TraceHost.ReadAll(session.DictOutputStream[pkg]));
                }
                // The processors report COMPLETED even when the bucketizer itself was stopped.
                Assert.All(processors, p => Assert.Equal(ETraceStatus.COMPLETED, p.GetProcessorStatus().CollectionStatus));
                Assert.True(port.executionReceipt.WaitCompletion(20000));
                Assert.Equal(EExecutionStatus.CANCELLED, port.executionReceipt.Status);
            }
        }

        [Fact]
        public void TheCollectionLimitEndsTheCollectionAfterThePacketThatReachesIt()
        {
            // 120 bytes are 30 payload words: the capture's first five packets of 6 words each.
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost(_platformFile))
                {
                    TraceSessionManager session = new TraceSessionManager();
                    session.Initialize(host.Platform.Registry, host.Packages, ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED, null, true, false);
                    TraceBucketizer bucketizer = new TraceBucketizer(session, host.Packages[0], host.Platform.Registry);
                    bucketizer.Start();
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        bucketizer.OpenTraceWindow((int)pkg.PackageId);
                    }
                    // No Done or Stop is called: reaching the limit alone must complete the
                    // bucketizer.
                    WaitFor(() => bucketizer.GetBucketizerStatus() == ETraceStatus.COMPLETED);
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        // Packets are taken to be 7 words (a header and 6 payload words), so
                        // packet p starts at word p * 7. The expected words are the 6 payload
                        // words of those first five packets whose header carries this package's
                        // id.
                        uint[] expected = Enumerable.Range(0, 5).Where(p => ((_capture[p * 7] >> 8) & 0xFF) == pkg.PackageId).SelectMany(p => _capture.Skip(p * 7 + 1).Take(6)).ToArray();
                        // The input stream is read because no processors run here, so the words
                        // arrive as stored in the capture, without the byte reversal.
                        Assert.Equal(expected, TraceHost.ReadAll(session.DictInputStream[pkg]));
                    }
                }
            }, "LiveCollectionLimit", "120");
        }

        [Fact]
        public void StopTraceCollectionEndsTheBucketizerWaitingForAWindow()
        {
            // Not disposed when the stop hangs, since the hung stop holds the manager's lock.
            TraceHost host = new TraceHost(_platformFile);
            // From the target the bucketizer waits for the host's menu state to open a window.
            host.Manager.StartLiveTraceCollection(host.Packages, ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED, null);
            // Gives the bucketizer thread time to reach its wait for a window before the stop is
            // requested.
            Thread.Sleep(200);
            // The stop runs on a task so that a hang fails the test after 20 s instead of blocking
            // the run.
            Assert.True(Task.Run(() => host.Manager.StopTraceCollection(host.Packages, ETraceProtocolType.IOT)).Wait(20000), "stop did not return");

            // The bucketizer thread ends with the post-configuration procedure on each package.
            List<ProcedureCall> calls = host.Platform.ProcedureCalls;
            // The list is locked because the platform records calls from the bucketizer thread;
            // one post-configuration call per package is expected.
            WaitFor(() => { lock (calls) return calls.Count(c => c.Name == "TRACE_COLLECTION_POST_CONFIGURATION") == host.Packages.Length; });
            // Reached only when the stop returned, since a hung stop would still hold the
            // manager's lock.
            host.Dispose();
        }

        [Fact]
        public void ReplayedFileOnSiblingPackagesUsesTheManagersBucketizerThread()
        {
            using (TraceHost host = new TraceHost(_platformFile))
            {
                // ReplayFile turns the capture words into the file format that live collection
                // replays.
                string file = host.TempFile(TraceHost.ReplayFile(_capture));

                // Passing a file path as the last argument makes the live collection replay it
                // rather than wait for a window from the target.
                host.Manager.StartLiveTraceCollection(host.Packages, ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED, file);

                Assert.All(host.WaitDone(ETraceProtocolType.IOT, host.Packages), s => Assert.Equal(ETraceStatus.COMPLETED, s.CollectionStatus));
                foreach (LNodePkg pkg in host.Packages)
                {
                    // The manager's stream for each package carries that package's payload words,
                    // byte-reversed, as Expected computes them.
                    Assert.Equal(Expected(pkg), TraceHost.ReadAll(host.Manager.GetTraceStream(pkg, ETraceProtocolType.IOT)));
                }
            }
        }
    }
}
