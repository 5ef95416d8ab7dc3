/*
 * Checks offline collection through the host's trace collection manager: a synthetic NOA capture
 * is written to a temporary file and collected, and each package's decoded trace stream is
 * compared with words computed here. NoaFile builds the byte file, NoaWords gives the expected
 * offline decoding, and NoaLiveWords gives the expected decoding of the same bytes arriving live.
 * These helpers are internal so other test classes can reuse the same captures. The remaining
 * tests cover refusing a protocol that a later device's tables lack, a user stop during the run,
 * and a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.Collection;
using Intel.DAL.Services.Trace.Protocol;
using Xunit;

namespace Trace.Tests
{
    public class OfflineCollectionTests
    {
        /// <summary>NOA packets: a 2-byte header, then 8 payload bytes.</summary>
        internal static byte[] NoaFile(int packets, int seed)
        {
            // Each packet takes 10 bytes (2 header, 8 payload), so 5 packets give a 50-byte file.
            byte[] file = new byte[packets * 10];
            for (int i = 0; i < file.Length; i++)
            {
                // Byte i keeps the low 8 bits of seed + 7 * i; with seed 3 the bytes run 3, 10,
                // 17, 24, so no two neighbouring packets repeat and a mis-split packet shows up in
                // the comparison.
                file[i] = (byte)(seed + i * 7);
            }
            return file;
        }

        /// <summary>What NOATraceProcessor computes with the platform's source id bits 0..15: the header, then the payload as two words.</summary>
        internal static uint[] NoaWords(byte[] file)
        {
            List<uint> words = new List<uint>();
            // The bound p + 10 <= Length drops a trailing partial packet; for 50 bytes p takes 0,
            // 10, 20, 30 and 40, giving five packets.
            for (int p = 0; p + 10 <= file.Length; p += 10)
            {
                // Each packet yields three words in the machine's byte order: the 16-bit header
                // widened to a uint, then two 32-bit payload words. Five packets therefore give 15
                // words.
                words.Add(BitConverter.ToUInt16(file, p));
                words.Add(BitConverter.ToUInt32(file, p + 2));
                words.Add(BitConverter.ToUInt32(file, p + 6));
            }
            return words.ToArray();
        }

        /// <summary>What NOATraceProcessor makes of live stream bytes: 10-byte packets whose 2-byte header and 8-byte
        /// payload are each reversed, then decoded as offline.</summary>
        internal static uint[] NoaLiveWords(byte[] stream)
        {
            // The copy keeps the in-place reversals below from reordering the caller's array.
            byte[] bytes = (byte[])stream.Clone();
            for (int p = 0; p + 10 <= bytes.Length; p += 10)
            {
                // The header and payload are reversed separately, so header bytes b0 b1 become b1
                // b0, and the 8 payload bytes are reversed end to end before the offline decoding
                // is applied.
                Array.Reverse(bytes, p, 2);
                Array.Reverse(bytes, p + 2, 8);
            }
            return NoaWords(bytes);
        }

        /// <summary>Every device given decodes the file.</summary>
        [Fact]
        public void OfflineCollectionDecodesTheFileAndCompletes()
        {
            using (TraceHost host = new TraceHost())
            {
                // 5 packets with seed 3: 50 bytes, expected to decode to 15 words for each
                // package.
                byte[] content = NoaFile(5, 3);
                string file = host.TempFile(content);
                // A second manager of the host, asked for a status before it collects, hears this collection's events too.
                new TraceCollectionManager(host.Platform.Registry, null).GetCollectionStatus(host.Packages, ETraceProtocolType.PROTOCOL_DCI);

                // One call starts collection for every package from the same file, so each package
                // is expected to decode the whole file.
                host.Manager.StartOffLineTraceCollection(host.Packages, ETraceProtocolType.PROTOCOL_DCI, ETraceSource.DCI_IC, new Uri(file));

                foreach (LNodePkg pkg in host.Packages)
                {
                    // WaitDone returns the final statuses for the one package asked for, hence
                    // index 0.
                    Assert.Equal(ETraceStatus.COMPLETED, host.WaitDone(ETraceProtocolType.PROTOCOL_DCI, pkg)[0].CollectionStatus);
                    // ReadAll drains the package's stream, which must hold exactly the offline
                    // decoding of the file.
                    Assert.Equal(NoaWords(content), TraceHost.ReadAll(host.Manager.GetTraceStream(pkg, ETraceProtocolType.PROTOCOL_DCI)));
                    Assert.Contains(host.Events, e => e.Device == pkg && e.CollectionStatus == ETraceStatus.COMPLETED);
                }
            }
        }

        [Fact]
        public void AProtocolTheTablesOfALaterDeviceLackIsRefused()
        {
            // Package 1's uncore gets a device type whose tables have no PROTOCOL_CTP under DCI_IC.
            string platformFile = TraceHost.PlatformCopy(platform =>
            {
                // Constructing an XElement from the existing TRCUNC element copies it, so the
                // original type stays intact for package 0.
                XElement type = new XElement(platform.Root.Elements("DeviceType").Single(t => (string)t.Attribute("Name") == "TRCUNC"));
                type.SetAttributeValue("Name", "TRCUNC1");
                // Only the copy loses PROTOCOL_CTP under DCI_IC.
                type.Descendants("DCI_IC").Elements("PROTOCOL_CTP").Remove();
                platform.Root.Add(type);
                XElement pkg1 = platform.Descendants("Pkg").Single(p => (string)p.Attribute("Name") == "PKG1");
                // Package 1 moves to TRCPKG1 and its uncore to the stripped TRCUNC1, while package
                // 0 keeps its types, so only the later device lacks the protocol.
                pkg1.SetAttributeValue("DeviceType", "TRCPKG1");
                pkg1.Descendants("Uncore").Single().SetAttributeValue("DeviceType", "TRCUNC1");
            });
            try
            {
                using (TraceHost host = new TraceHost(platformFile))
                {
                    // The refusal is expected from the start call itself; the 40 zero bytes in the
                    // file are never decoded.
                    Assert.Throws<TraceInvalidProtocolException>(() => host.Manager.StartOffLineTraceCollection(host.Packages, ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC, new Uri(host.TempFile(new byte[40]))));
                }
            }
            finally
            {
                // The platform copy lives in its own directory, which is removed even when the
                // assertion fails.
                Directory.Delete(Path.GetDirectoryName(platformFile), true);
            }
        }

        /// <summary>The user stops the run as it starts (GenericOBS, MBP): the STOPPED status is published.</summary>
        [Theory]
        [InlineData(ETraceProtocolType.IOT, ETraceSource.OBS_ACCUMULATED)]
        [InlineData(ETraceProtocolType.PROTOCOL_CTP, ETraceSource.DCI_IC)]
        public void AnOfflineCollectionStoppedByTheUserPublishesStopped(ETraceProtocolType protocol, ETraceSource source)
        {
            TraceHost.WithSettings(() =>
            {
                using (TraceHost host = new TraceHost())
                {
                    LNode[] pkg0 = { host.Packages[0] };
                    // The handler runs on each status event and asks for a stop on INPROGRESS, so
                    // the stop arrives just as the run starts.
                    host.Platform.Registry.GetService<Intel.Composite.Interface.IEventBroker>().GetEvent<TraceCollectionStatusEvent>().Subscribe(s =>
                    {
                        if (s.CollectionStatus == ETraceStatus.INPROGRESS) host.Manager.StopTraceCollection(pkg0, protocol);
                    });
                    host.Manager.StartOffLineTraceCollection(pkg0, protocol, source, new Uri(host.TempFile(new byte[40])));

                    // Because of the stop, the final status must be STOPPED rather than COMPLETED.
                    Assert.Equal(ETraceStatus.STOPPED, host.WaitDone(protocol, pkg0)[0].CollectionStatus);
                    Assert.Contains(host.Events, e => e.Device == pkg0[0] && e.CollectionStatus == ETraceStatus.STOPPED);
                }
            }, "ForceCollectionToStop", "0");
        }

        [Fact]
        public void OfflineCollectionOfAMissingFileRaisesTraceException()
        {
            using (TraceHost host = new TraceHost())
            {
                // Null content yields a temporary path that the test uses as a file that does not
                // exist.
                string missing = host.TempFile(null);
                // The TraceException is expected synchronously from the start call, before any
                // collection status is published.
                Assert.Throws<TraceException>(() => host.Manager.StartOffLineTraceCollection(new[] { host.Packages[0] }, ETraceProtocolType.PROTOCOL_DCI, ETraceSource.DCI_IC, new Uri(missing)));
            }
        }
    }
}
