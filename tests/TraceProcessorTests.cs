using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Protocol;
using Xunit;

namespace Trace.Tests
{
    /// <summary>The factory table reaches each processor, and each decodes its own format.</summary>
    public class TraceProcessorTests
    {
        private static uint Le32(byte[] b, int i) { return BitConverter.ToUInt32(b, i); }

        /// <summary>Offline collection of the content on the first package; it must end COMPLETED.</summary>
        private static uint[] Offline(ETraceProtocolType protocol, ETraceSource source, byte[] content)
        {
            using (TraceHost host = new TraceHost())
            {
                host.Manager.StartOffLineTraceCollection(new[] { host.Packages[0] }, protocol, source, new Uri(host.TempFile(content)));
                Assert.Equal(ETraceStatus.COMPLETED, host.WaitDone(protocol, host.Packages[0])[0].CollectionStatus);
                return TraceHost.ReadAll(host.Manager.GetTraceStream(host.Packages[0], protocol));
            }
        }

        /// <summary>MBP: junk, then 9-byte blocks (header, 8 payload bytes); the first payload starts with the DE FA marker.</summary>
        private static byte[] MbpFile(int junk, int blocks)
        {
            byte[] file = new byte[junk + blocks * 9];
            for (int i = 0; i < file.Length; i++)
            {
                file[i] = (byte)(0x11 + i * 5);
            }
            file[junk + 1] = 0xDE;
            file[junk + 2] = 0xFA;
            return file;
        }

        /// <summary>From the block before the marker on: the header's low 5 bits, then the payload as two words.</summary>
        private static uint[] MbpWords(byte[] file, int start)
        {
            List<uint> words = new List<uint>();
            for (int p = start; p + 9 <= file.Length; p += 9)
            {
                words.AddRange(new[] { file[p] & 0x1Fu, Le32(file, p + 1), Le32(file, p + 5) });
            }
            return words.ToArray();
        }

        /// <summary>VLV: records of four groups (header, payload, header + 0x10, payload) with headers 0x10, 0x30, 0x50, 0x70.</summary>
        private static byte[] VlvFile(int records)
        {
            List<byte> file = new List<byte>();
            for (int r = 0; r < records; r++)
            {
                for (int g = 0; g < 4; g++)
                {
                    file.AddRange(new[] { (byte)(0x10 + 0x20 * g), (byte)(r * 8 + g * 2 + 1), (byte)(0x20 + 0x20 * g), (byte)(r * 8 + g * 2 + 2) });
                }
            }
            return file.ToArray();
        }

        /// <summary>A group is kept when its headers continue the sequence (0x10 restarts it); four kept groups give a zero word and their 8 payload bytes as two words.</summary>
        private static uint[] VlvWords(byte[] file)
        {
            List<uint> words = new List<uint>();
            List<byte> record = new List<byte>();
            for (int i = 0; i + 4 <= file.Length; i += 4)
            {
                if (file[i] == 0x10) record.Clear();
                int expected = 0x10 + 0x20 * (record.Count / 2);
                if (file[i] == expected && file[i + 2] == expected + 0x10)
                {
                    record.AddRange(new[] { file[i + 1], file[i + 3] });
                }
                else
                {
                    record.Clear();
                }
                if (record.Count == 8)
                {
                    words.AddRange(new[] { 0u, Le32(record.ToArray(), 0), Le32(record.ToArray(), 4) });
                    record.Clear();
                }
            }
            return words.ToArray();
        }

        /// <summary>Rounds each read of the given size up to whole little-endian words, the last one zero-padded.</summary>
        private static uint[] DwordWords(byte[] file, int readSize)
        {
            List<uint> words = new List<uint>();
            for (int r = 0; r < file.Length; r += readSize)
            {
                byte[] read = new byte[(Math.Min(readSize, file.Length - r) + 3) / 4 * 4];
                Array.Copy(file, r, read, 0, Math.Min(readSize, file.Length - r));
                for (int i = 0; i < read.Length; i += 4) words.Add(Le32(read, i));
            }
            return words.ToArray();
        }

        /// <summary>14400 blocks are more than one read: blocks span the reads.</summary>
        [Theory]
        [InlineData(4)]
        [InlineData(14400)]
        public void MbpDecodesNineByteBlocksFromTheMarker(int blocks)
        {
            byte[] file = MbpFile(5, blocks);
            Assert.Equal(MbpWords(file, 5), Offline(ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC, file));
        }

        /// <summary>Bad bytes inserted after the given record: one group, four groups (fewer records than the worst case),
        /// or two bytes before the first header, which the processor realigns on; the file is padded to whole words.</summary>
        [Theory]
        [InlineData(1, 4, "268435456")]
        [InlineData(1, 16, "268435456")]
        [InlineData(0, 2, "0")]  // and no limit
        public void VlvDecodesRecordsAndDropsAGroupWithABadHeader(int record, int bad, string limit)
        {
            byte[] records = VlvFile(3);
            byte[] file = records.Take(record * 16).Concat(Enumerable.Repeat((byte)0x55, bad)).Concat(records.Skip(record * 16)).Concat(new byte[-bad & 3]).ToArray();
            uint[] expected = VlvWords(records);
            Assert.Equal(9, expected.Length);
            TraceHost.WithSettings(() =>
                Assert.Equal(expected, Offline(ETraceProtocolType.PROTOCOL_DCI, ETraceSource.OBS_ACCUMULATED, file)), "LiveCollectionLimit", limit);
        }

        /// <summary>GenericOBS reads the file in 4096-byte blocks, TgtMemoryJTAG in blocks of WriteCombiningBufferLen bytes.</summary>
        [Theory]
        [InlineData(ETraceSource.OBS_ACCUMULATED, 4096)]
        [InlineData(ETraceSource.TARGET_MEMORY, 6)]
        public void GenericObsAndTgtMemoryJtagPassEachReadOnAsWords(ETraceSource source, int readSize)
        {
            byte[] file = Enumerable.Range(1, 22).Select(i => (byte)(i * 11)).ToArray();
            TraceHost.WithSettings(() =>
                Assert.Equal(DwordWords(file, readSize), Offline(ETraceProtocolType.IOT, source, file)), "WriteCombiningBufferLen", "6");
        }

        [Theory]
        [InlineData(ETraceProtocolType.PROTOCOL_DCI, ETraceSource.IO_SPC, "0", typeof(TraceInvalidSourceException))]
        [InlineData(ETraceProtocolType.IOT, ETraceSource.DCI_IC, "0", typeof(TraceInvalidProtocolException))]
        [InlineData(ETraceProtocolType.PROTOCOL_DCI, ETraceSource.OBS_ACCUMULATED, "1", typeof(TraceInvalidSourceException))]
        public void ASourceProtocolOrExtractMethodTheTableLacksIsRefused(ETraceProtocolType protocol, ETraceSource source, string mode, Type exception)
        {
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    string file = host.TempFile(new byte[40]);
                    Assert.Throws(exception, () => host.Manager.StartOffLineTraceCollection(new[] { host.Packages[0] }, protocol, source, new Uri(file)));
                }
            }, "TraceCollection_TargetMemory_Mode", mode);
        }

        /// <summary>The validators only follow the gray code chain: headers out of sequence are still decoded.</summary>
        [Theory]
        [InlineData(ETraceProtocolType.PROTOCOL_DCI)]
        [InlineData(ETraceProtocolType.PROTOCOL_CTP)]
        public void WithHeaderValidationOnEveryPacketStillDecodes(ETraceProtocolType protocol)
        {
            byte[] file = protocol == ETraceProtocolType.PROTOCOL_DCI ? OfflineCollectionTests.NoaFile(6, 9) : MbpFile(0, 6);
            uint[] expected = protocol == ETraceProtocolType.PROTOCOL_DCI ? OfflineCollectionTests.NoaWords(file) : MbpWords(file, 0);
            TraceHost.WithSettings(() =>
                Assert.Equal(expected, Offline(protocol, ETraceSource.DCI_IC, file)), "HeaderValidation_Mode", "1");
        }

        public static IEnumerable<object[]> SplitCases()
        {
            byte[] noa = OfflineCollectionTests.NoaFile(2, 4);
            yield return new object[] { ETraceProtocolType.PROTOCOL_DCI, ETraceSource.DCI_IC, noa, OfflineCollectionTests.NoaLiveWords(noa) };
            byte[] mbp = MbpFile(0, 3).Concat(new byte[1]).ToArray();
            yield return new object[] { ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC, mbp, MbpWords(mbp, 0) };
            byte[] mbpAt5 = MbpFile(5, 3);
            yield return new object[] { ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC, mbpAt5, MbpWords(mbpAt5, 5) };
            // Decoded from the capture file after collection, the marker past the first read.
            yield return new object[] { ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC, new byte[12].Concat(mbpAt5).ToArray(), MbpWords(mbpAt5, 5), "CIRCULAR_BUFFER_MODE_CONTINUOUS" };
            byte[] vlv = VlvFile(2);
            yield return new object[] { ETraceProtocolType.PROTOCOL_DCI, ETraceSource.OBS_ACCUMULATED, vlv, VlvWords(vlv) };
            // Bad groups after the records; and bad groups, then the records two bytes off the group edge.
            yield return new object[] { ETraceProtocolType.PROTOCOL_DCI, ETraceSource.OBS_ACCUMULATED, vlv.Concat(new byte[16]).ToArray(), VlvWords(vlv) };
            yield return new object[] { ETraceProtocolType.PROTOCOL_DCI, ETraceSource.OBS_ACCUMULATED, new byte[14].Concat(vlv).Concat(new byte[2]).ToArray(), VlvWords(vlv) };
        }

        /// <summary>The payload reaches package 0 in two OBS packets (3 words, then the rest), so its second packet is split across two reads.</summary>
        [Theory]
        [MemberData(nameof(SplitCases))]
        public void APacketSplitAcrossTwoLiveReadsIsJoined(ETraceProtocolType protocol, ETraceSource source, byte[] payload, uint[] expected, string mode = "CIRCULAR_BUFFER_MODE_FILL_EXIT")
        {
            List<byte> obs = new List<byte>();
            foreach (byte[] part in new[] { payload.Take(12).ToArray(), payload.Skip(12).ToArray() })
            {
                obs.AddRange(new byte[] { 0, 0, 0, (byte)(part.Length / 4) });
                obs.AddRange(part);
            }
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    host.Manager.StartLiveTraceCollection(new[] { host.Packages[0] }, protocol, source, host.TempFile(obs.ToArray()));
                    Assert.Equal(ETraceStatus.COMPLETED, host.WaitDone(protocol, host.Packages[0])[0].CollectionStatus);
                    Assert.Equal(expected, TraceHost.ReadAll(host.Manager.GetTraceStream(host.Packages[0], protocol)));
                }
            }, "CircularBufferMode", mode);
        }
    }
}
