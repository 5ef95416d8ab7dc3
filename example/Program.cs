/*
 * Parses the command line, then either reopens a saved .tdf session and prints the trace of every
 * device of each protocol it holds, or starts an offline or live collection on the enabled package
 * nodes of the target topology. In the second case it waits for each device's collection to leave
 * the INPROGRESS and NOT_STARTED states, prints its words, and optionally saves the session.
 * Status events are printed by a handler that is subscribed before the manager is created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Intel.Composite.Interface;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Private.Collection;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Stubs;
using log4net;

namespace Example
{
    /// <summary>
    /// A host's use of the trace service: collect a raw trace file (offline, or replayed as a live
    /// collection), print the status events and the decoded words, and save or open a .tdf session.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = null, save = null, open = null;
            bool live = false;
            ETraceProtocolType protocol = ETraceProtocolType.PROTOCOL_DCI;
            ETraceSource source = ETraceSource.DCI_IC;
            // Options that take a value consume the next argument through ++i, so a trailing
            // option with no value throws IndexOutOfRangeException. Any other argument is taken as
            // the raw file, and the last one given wins. Enum.Parse throws ArgumentException on a
            // name it does not know.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--protocol": protocol = (ETraceProtocolType)Enum.Parse(typeof(ETraceProtocolType), args[++i]); break;
                    case "--source": source = (ETraceSource)Enum.Parse(typeof(ETraceSource), args[++i]); break;
                    case "--live": live = true; break;
                    case "--save": save = args[++i]; break;
                    case "--open": open = args[++i]; break;
                    default: file = args[i]; break;
                }
            }
            // Only --live may run without any file, and exit code 2 marks a usage error.
            if (file == null && open == null && !live)
            {
                Console.Error.WriteLine("usage: Example FILE [--protocol P] [--source S] [--live] [--save FILE.tdf] | --live (from the target) | --open FILE.tdf");
                return 2;
            }

            // The host's part: the platform, the "TraceUser" log repository the service logs to, the manager.
            Platform platform = Platform.Load();
            LogManager.CreateRepository("TraceUser");
            platform.Registry.GetService<IEventBroker>().GetEvent<TraceCollectionStatusEvent>().Subscribe(status =>
                Console.WriteLine("status {0} {1}: {2} ({3} bytes) {4}", status.Device.Name, status.TraceProtocolType, status.CollectionStatus, status.CollectedBytes, status.ErrorInformation));
            // The using block disposes the manager on both returns, including the early one after
            // opening a session.
            using (TraceCollectionManager manager = new TraceCollectionManager(platform.Registry, null))
            {
                if (open != null)
                {
                    manager.OpenTraceFile(open, false);
                    foreach (KeyValuePair<ETraceProtocolType, LNode[]> session in manager.GetTraceEnabledDevices())
                    {
                        _Print(manager, session.Key, session.Value);
                    }
                    return 0;
                }

                LNode[] devices = platform.Registry.GetService<IServiceTargetTopology>().LogicalRoot.FindDescendants<LNodePkg>(EEnabledType.Enabled).ToArray();
                if (live)
                {
                    // No file: the collection runs live from the target.
                    manager.StartLiveTraceCollection(devices, protocol, source, file == null ? null : System.IO.Path.GetFullPath(file));
                }
                else
                {
                    // Offline collection is given only the first enabled package node, so a
                    // topology with none throws IndexOutOfRangeException here, and only that node
                    // is printed below.
                    devices = new[] { devices[0] };
                    manager.StartOffLineTraceCollection(devices, protocol, source, new Uri(System.IO.Path.GetFullPath(file)));
                }
                _Print(manager, protocol, devices);
                if (save != null)
                {
                    // Saving happens only after _Print has waited out every device's collection.
                    manager.SaveCollectedData(protocol, save);
                    Console.WriteLine("saved {0}", save);
                }
            }
            return 0;
        }

        /// <summary>
        /// For each device in turn, polls its status every 10 ms with no time limit until it is
        /// neither INPROGRESS nor NOT_STARTED, so COMPLETED, STOPPED, ERROR and
        /// NO_COLLECTION_STARTED all end the wait. It then drains the device's stream and prints
        /// every word on one line after the device name; a null stream leaves just the name.
        /// </summary>
        private static void _Print(TraceCollectionManager manager, ETraceProtocolType protocol, LNode[] devices)
        {
            foreach (LNode device in devices)
            {
                while (Array.Exists(manager.GetCollectionStatus(new[] { device }, protocol), s => s.CollectionStatus == ETraceStatus.INPROGRESS || s.CollectionStatus == ETraceStatus.NOT_STARTED))
                {
                    Thread.Sleep(10);
                }
                IDataStream stream = manager.GetTraceStream(device, protocol);
                Console.Write("{0} {1}:", device.Name, protocol);
                while (stream != null && !stream.IsEndOfStream)
                {
                    // Read may give null while no block is ready, which prints nothing and loops
                    // again; a word such as 0x1F prints as 0000001F.
                    uint[] words = stream.Read();
                    foreach (uint word in words ?? new uint[0])
                    {
                        Console.Write(" {0:X8}", word);
                    }
                }
                Console.WriteLine();
            }
        }
    }
}
