using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Protocol;
using Xunit;

namespace Trace.Tests
{
    /// <summary>Live collection from target memory (TraceCollection_TargetMemory_Mode 1, read through Jtag).</summary>
    public class TargetMemoryTests
    {
        private const string MODE = "TraceCollection_TargetMemory_Mode";
        // Region bounds are in units of 1 << 23 bytes; every platform copy puts the IOT, MOT and PSMI regions
        // at unit 1, with the test's memory image at the region start.
        private const uint REGION = 1;
        private const ulong REGION_START = (ulong)REGION << 23;
        private const ulong REGION_END = (ulong)(REGION + 1) << 23;
        private static readonly uint[] Image = Enumerable.Range(0, 64).Select(i => 0x5A000000u + (uint)i).ToArray();

        /// <summary>The pointer LO field of a tail the given bytes past the region start (the tail is HI << 38 | LO << 6).</summary>
        private static string Tail(int bytes)
        {
            return "0x" + ((REGION_START + (ulong)bytes) >> 6).ToString("X");
        }

        /// <summary>The image words in the given bytes from the region start.</summary>
        private static uint[] Words(int bytes)
        {
            return Image.Take(bytes / sizeof(uint)).ToArray();
        }

        /// <summary>Collects live on package 0 with memory mode 1 from a copy of the platform whose DFx hook parameters
        /// take the given name/value pairs, and whose threads are disabled unless <paramref name="threads"/>.</summary>
        private static ITraceCollectionStatus Collect(ETraceProtocolType protocol, ETraceSource source, bool threads, out uint[] words, params string[] parameters)
        {
            string memoryFile = null;
            string platformFile = TraceHost.PlatformCopy(platform =>
            {
                string region = REGION.ToString(), next = (REGION + 1).ToString();
                string[] values = new[] { "MemRegionStartAddr", region, "MemRegionEndAddr", next, "Start", region, "End", next,
                    "StartAddr", region, "EndAddr", next, "OCLAPointerHI", "0", "Hi", "0", "BufferWrap", "false", "Wrap", "false",
                    "StartCacheLine", "0", "NumCacheLine", "0" }.Concat(parameters).ToArray();
                for (int i = 0; i < values.Length; i += 2)
                {
                    platform.Descendants("Parameter").Single(p => (string)p.Attribute("Name") == values[i]).SetAttributeValue("Value", values[i + 1]);
                }
                if (!threads)
                {
                    foreach (XElement thread in platform.Descendants("Thread"))
                    {
                        thread.SetAttributeValue("Enabled", "false");
                    }
                }
                XElement memory = platform.Root.Element("Memory");
                memory.SetAttributeValue("Address", "0x" + REGION_START.ToString("X"));
                memoryFile = (string)memory.Attribute("File");
            });
            try
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(platformFile), memoryFile), string.Join(" ", Image.Select(w => w.ToString("X8"))));

                ITraceCollectionStatus status = null;
                uint[] read = null;
                TraceHost.WithSettings(() =>
                {
                    using (TraceHost host = new TraceHost(platformFile))
                    {
                        host.Manager.StartLiveTraceCollection(new[] { host.Packages[0] }, protocol, source, null);
                        status = host.WaitDone(protocol, host.Packages[0])[0];
                        read = TraceHost.ReadAll(host.Manager.GetTraceStream(host.Packages[0], protocol));
                    }
                }, MODE, "1");
                words = read;
                return status;
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(platformFile), true);
            }
        }

        [Theory]
        [InlineData(ETraceSource.TARGET_MEMORY)]
        [InlineData(ETraceSource.OBS_ACCUMULATED)]
        public void LiveTargetMemoryStreamsTheRegionUpToTheTailAndCompletes(ETraceSource source)
        {
            uint[] words;
            ITraceCollectionStatus status = Collect(ETraceProtocolType.IOT, source, true, out words, "OCLAPointerLO", Tail(128));

            Assert.Equal(ETraceStatus.COMPLETED, status.CollectionStatus);
            Assert.Equal(Words(128), words);
        }

        /// <summary>The MOT region up to its tail, the PSMI region, and the extraction window, which sizes the dump
        /// (NumCacheLine * 64 bytes from the start) and clears the wrap.</summary>
        [Fact]
        public void EachProtocolReadsItsRegionAndTheExtractionWindowOverridesIt()
        {
            uint[] words;
            Assert.Equal(ETraceStatus.COMPLETED, Collect(ETraceProtocolType.MOTDATA, ETraceSource.TARGET_MEMORY, true, out words, "Low", Tail(192)).CollectionStatus);
            Assert.Equal(Words(192), words);

            Assert.Equal(ETraceStatus.COMPLETED, Collect(ETraceProtocolType.PSMI, ETraceSource.TARGET_MEMORY, true, out words, "NumCacheLine", "1").CollectionStatus);
            Assert.Equal(Words(64), words);

            Assert.Equal(ETraceStatus.COMPLETED, Collect(ETraceProtocolType.IOT, ETraceSource.TARGET_MEMORY, true, out words, "BufferWrap", "true", "OCLAPointerLO", Tail(128), "NumCacheLine", "3").CollectionStatus);
            Assert.Equal(Words(3 * 64), words);
        }

        [Fact]
        public void WrappedRegionComesBackFromTheTailToTheEndThenFromTheStart()
        {
            uint[] words;
            ITraceCollectionStatus status = Collect(ETraceProtocolType.IOT, ETraceSource.TARGET_MEMORY, true, out words, "BufferWrap", "true", "OCLAPointerLO", Tail(128));

            // A wrapped region is read whole: the image, then memory that reads as zero.
            uint[] region = new uint[(REGION_END - REGION_START) / sizeof(uint)];
            Image.CopyTo(region, 0);
            int tail = 128 / sizeof(uint);
            Assert.Equal(ETraceStatus.COMPLETED, status.CollectionStatus);
            Assert.Equal(region.Skip(tail).Concat(region.Take(tail)).ToArray(), words);
        }

        [Fact]
        public void WithNoThreadToRunTheReadOnTheStatusIsError()
        {
            uint[] words;
            ITraceCollectionStatus status = Collect(ETraceProtocolType.IOT, ETraceSource.TARGET_MEMORY, false, out words, "OCLAPointerLO", Tail(128));

            Assert.Equal(ETraceStatus.ERROR, status.CollectionStatus);
            Assert.Equal("No active thread to perform the memory read", status.ErrorInformation);
            Assert.Empty(words);
        }
    }
}
