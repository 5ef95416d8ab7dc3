/*
 * Tests saving collected trace data to a .tdf archive, which is opened here as a zip file, and
 * opening it again. ObsFile builds a live replay file from per-package NOA bytes, Collect runs an
 * offline or live DCI collection and returns each package's words by device name, and Saved saves
 * an offline session to a fresh temporary .tdf. The tests check the archive's entries and the
 * round trip of decoded words, and the refusals on save: a session never started, an existing file
 * name, and a collection in progress. They also check merging two protocols into one file, a
 * topology mismatch on open, and corrupted archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Protocol;
using Xunit;

namespace Trace.Tests
{
    /// <summary>Save a session to a .tdf archive and open it again.</summary>
    public class TdfFileTests
    {
        /// <summary>
        /// Short aliases for the two protocols these tests save and open.
        /// </summary>
        private const ETraceProtocolType DCI = ETraceProtocolType.PROTOCOL_DCI;
        private const ETraceProtocolType CTP = ETraceProtocolType.PROTOCOL_CTP;

        /// <summary>A live replay file: per package a header word (package id in bits 15..8, payload size in 7..0)
        /// and the package's NOA bytes as payload words, each word stored big-endian.</summary>
        private static byte[] ObsFile(params byte[][] payloadPerPackage)
        {
            List<byte> file = new List<byte>();
            for (int pkg = 0; pkg < payloadPerPackage.Length; pkg++)
            {
                byte[] payload = payloadPerPackage[pkg];
                // The header holds the package index in bits 15..8 and the payload word count in
                // bits 7..0. Package 1 with 40 bytes of payload gets 0x010A. Payload lengths must
                // be multiples of 4, since the loop below reads whole words.
                List<uint> words = new List<uint> { (uint)((pkg << 8) | (payload.Length / 4)) };
                for (int i = 0; i < payload.Length; i += 4)
                {
                    // Words are read in the machine's byte order; ReplayFile then stores each one
                    // big-endian.
                    words.Add(BitConverter.ToUInt32(payload, i));
                }
                file.AddRange(TraceHost.ReplayFile(words));
            }
            return file.ToArray();
        }

        /// <summary>Runs a collection (offline on package 0, or live replayed on both packages) and returns each package's words.</summary>
        private static Dictionary<string, uint[]> Collect(TraceHost host, bool live)
        {
            // Offline runs on package 0 only; live runs on both packages.
            LNode[] devices = live ? host.Packages : new LNode[] { host.Packages[0] };
            if (live)
            {
                // Package 0 gets 2 NOA packets (20 bytes, 5 payload words) and package 1 gets 4
                // packets (40 bytes, 10 payload words), so the two packages decode to different
                // words.
                host.Manager.StartLiveTraceCollection(devices, DCI, ETraceSource.DCI_IC, host.TempFile(ObsFile(OfflineCollectionTests.NoaFile(2, 1), OfflineCollectionTests.NoaFile(4, 9))));
            }
            else
            {
                // Offline takes the file as a Uri, while live takes a plain path.
                host.Manager.StartOffLineTraceCollection(devices, DCI, ETraceSource.DCI_IC, new Uri(host.TempFile(OfflineCollectionTests.NoaFile(5, 3))));
            }
            // Only the wait matters here; the statuses are checked by the callers that need them.
            host.WaitDone(DCI, devices);
            // Keyed by device name, because a host that reopens the archive has its own device
            // objects and only the names can be matched.
            return devices.ToDictionary(d => d.Name, d => TraceHost.ReadAll(host.Manager.GetTraceStream(d, DCI)));
        }

        /// <summary>An offline DCI session of package 0 saved to a new .tdf.</summary>
        private static string Saved(TraceHost host)
        {
            Collect(host, false);
            // Null content gives a path with the .tdf extension and no file, ready for the save.
            string tdf = host.TempFile(null, ".tdf");
            host.Manager.SaveCollectedData(DCI, tdf);
            return tdf;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavedSessionOpensAgainAndDecodesToTheSameWords(bool live)
        {
            // The archive lives outside the first host's temporary files because it must outlast
            // that host, which is disposed before the reopen.
            string tdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tdf");
            try
            {
                Dictionary<string, uint[]> original;
                using (TraceHost host = new TraceHost())
                {
                    original = Collect(host, live);
                    // Saved while the first host still holds the collection; the reopen below then
                    // uses a fresh host.
                    host.Manager.SaveCollectedData(DCI, tdf);
                }
                using (ZipArchive zip = ZipFile.OpenRead(tdf))
                {
                    string[] names = zip.Entries.Select(e => e.FullName).ToArray();
                    Assert.Contains("Targets", names);
                    Assert.Contains("Configuration", names);
                    Assert.Contains(names, n => n.StartsWith("TraceConfig/") && n.EndsWith(".xml"));
                    // Each collected device has a raw entry named after the device, the protocol
                    // and the source.
                    Assert.All(original.Keys, device => Assert.Contains("RAW/" + device + "_PROTOCOL_DCI_DCI_IC.bin", names));
                }

                using (TraceHost host = new TraceHost())
                {
                    // Opening the archive starts a collection from it, whose statuses and streams
                    // are checked below.
                    host.Manager.OpenTraceFile(tdf, false);

                    LNode[] devices = host.Manager.GetTraceEnabledDevices()[DCI];
                    // The reopened session lists the same devices, matched by name.
                    Assert.Equal(original.Keys, devices.Select(d => d.Name));
                    Assert.All(host.WaitDone(DCI, devices), s => Assert.Equal(ETraceStatus.COMPLETED, s.CollectionStatus));
                    foreach (LNode device in devices)
                    {
                        // NotEmpty keeps the equality below from passing on two empty results.
                        Assert.NotEmpty(original[device.Name]);
                        Assert.Equal(original[device.Name], TraceHost.ReadAll(host.Manager.GetTraceStream(device, DCI)));
                    }
                }
            }
            finally
            {
                File.Delete(tdf);
            }
        }

        [Fact]
        public void SaveRefusesASessionNeverStartedAndWritesBesideAnExistingName()
        {
            using (TraceHost host = new TraceHost())
            {
                // Asking for a status without starting leaves the session not started, so the save
                // must be refused.
                host.Manager.GetCollectionStatus(host.Packages, DCI);
                Assert.Throws<TraceCollectionNotStartedException>(() => host.Manager.SaveCollectedData(DCI, host.TempFile(null, ".tdf")));

                string tdf = Saved(host);
                // A save to a name that already exists throws, yet still writes the archive beside
                // it under the stem followed by an underscore.
                TraceInvalidFileFormatException e = Assert.Throws<TraceInvalidFileFormatException>(() => host.Manager.SaveCollectedData(DCI, tdf));
                // Single requires exactly one such file next to the existing one.
                string beside = Directory.GetFiles(Path.GetDirectoryName(tdf), Path.GetFileNameWithoutExtension(tdf) + "_*.tdf").Single();
                try
                {
                    // The exception message names the file that was written instead.
                    Assert.Contains(beside, e.Message);
                    using (ZipArchive zip = ZipFile.OpenRead(beside))
                    {
                        Assert.NotNull(zip.GetEntry("Configuration"));
                    }
                }
                finally
                {
                    File.Delete(beside);
                }
            }
        }

        [Fact]
        public void SaveWhileACollectionIsInProgressRaisesTraceCollectionInProgressException()
        {
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    // Continuous mode: the port keeps the stream open until the collection is stopped.
                    host.Manager.StartLiveTraceCollection(host.Packages, DCI, ETraceSource.DCI_IC, null);
                    Assert.Throws<TraceCollectionInProgressException>(() => host.Manager.SaveCollectedData(DCI, host.TempFile(null, ".tdf")));
                    // The collection is stopped and awaited before the host is disposed.
                    host.Manager.StopTraceCollection(host.Packages, DCI);
                    host.WaitDone(DCI, host.Packages);
                }
            }, "CircularBufferMode", "CIRCULAR_BUFFER_MODE_CONTINUOUS");
        }

        [Fact]
        public void TwoProtocolsSavedIntoOneFileAreMergedIntoOneSessionList()
        {
            using (TraceHost host = new TraceHost())
            {
                LNode[] pkg0 = { host.Packages[0] };
                host.Manager.StartOffLineTraceCollection(pkg0, DCI, ETraceSource.DCI_IC, new Uri(host.TempFile(OfflineCollectionTests.NoaFile(3, 5))));
                // MBP: 9-byte blocks, decoding starts at the block whose bytes 1 and 2 are DE FA.
                host.Manager.StartOffLineTraceCollection(pkg0, CTP, ETraceSource.DCI_IC, new Uri(host.TempFile(new byte[] { 1, 0xDE, 0xFA, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 })));
                host.WaitDone(DCI, pkg0);
                host.WaitDone(CTP, pkg0);
                string tdf = host.TempFile(null, ".tdf");
                // The protocol types are combined as flags, so one call saves both sessions into
                // one file.
                host.Manager.SaveCollectedData(DCI | CTP, tdf);

                using (TraceHost opened = new TraceHost())
                {
                    opened.Manager.OpenTraceFile(tdf, false);
                    Dictionary<ETraceProtocolType, LNode[]> devices = opened.Manager.GetTraceEnabledDevices();
                    // Exactly the two saved protocols come back as keys of one device list.
                    Assert.Equal(new[] { DCI, CTP }, devices.Keys.OrderBy(p => p));
                    Assert.Equal(ETraceStatus.COMPLETED, opened.WaitDone(DCI, devices[DCI])[0].CollectionStatus);
                    Assert.Equal(ETraceStatus.COMPLETED, opened.WaitDone(CTP, devices[CTP])[0].CollectionStatus);
                }
            }
        }

        [Fact]
        public void OpenOfAnArchiveNamingADeviceTheActiveTopologyLacksRaisesTraceTopologyMismatchException()
        {
            // The active platform renames package 1's uncore.
            string platform = TraceHost.PlatformCopy(p => p.Descendants("Uncore").Single(u => (string)u.Attribute("Name") == "PKG1_UNC0").SetAttributeValue("Name", "PKG1_UNC7"));
            try
            {
                using (TraceHost host = new TraceHost())
                using (TraceHost other = new TraceHost(platform))
                {
                    string tdf = Saved(host);
                    TraceTopologyMismatchException e = Assert.Throws<TraceTopologyMismatchException>(() => other.Manager.OpenTraceFile(tdf, false));
                    // The message names the device the active topology lacks.
                    Assert.Contains("PKG1_UNC0", e.Message);
                }
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(platform), true);
            }
        }

        [Theory]
        [InlineData("not a zip")]
        [InlineData("without Configuration")]
        [InlineData("entry outside the folder")]
        public void OpenOfAnInvalidArchiveRaisesTraceInvalidFileFormatException(string fault)
        {
            using (TraceHost host = new TraceHost())
            {
                string tdf = Saved(host);
                // Three corruptions: the archive overwritten with raw NOA bytes, the Configuration
                // entry deleted, or an entry added whose name climbs out of the extraction folder.
                if (fault == "not a zip")
                {
                    File.WriteAllBytes(tdf, OfflineCollectionTests.NoaFile(3, 1));
                }
                else
                {
                    using (ZipArchive zip = ZipFile.Open(tdf, ZipArchiveMode.Update))
                    {
                        if (fault.StartsWith("without "))
                        {
                            // The text after "without " is the name of the entry to delete, here
                            // Configuration.
                            zip.GetEntry(fault.Substring("without ".Length)).Delete();
                        }
                        else
                        {
                            // The name starts with "../", which places the entry outside the
                            // folder the archive is extracted into.
                            zip.CreateEntry("../outside");
                        }
                    }
                }
                // All three corruptions must be reported the same way when the file is opened.
                Assert.Throws<TraceInvalidFileFormatException>(() => host.Manager.OpenTraceFile(tdf, false));
            }
        }
    }
}
