/*
 * Checks the trace configuration manager against a TraceHost platform. A live DCI session reads
 * configuration items for each enabled uncore, core and thread, and the tests assert the item
 * names and the value each access type gives. Those items are then saved and loaded into a fresh
 * TraceConfigurationManager, or rebuilt offline from DFx hooks, and must match the session's
 * Name=Value:ValueType strings. One test edits a copy of the platform file, so it clears the
 * process-wide TraceConfigurationTemplate._bInitialized flag before and after, to load that copy's
 * template instead of the cached one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.Private.Configuration;
using Intel.DAL.Services.Trace.Protocol;
using Xunit;

namespace Trace.Tests
{
    /// <summary>The trace configuration read from the target, saved and loaded.</summary>
    public class ConfigurationTests
    {
        private const ETraceProtocolType DCI = ETraceProtocolType.PROTOCOL_DCI;

        /// <summary>Starts a live session on every package and returns the session's configuration manager.</summary>
        private static ITraceConfigurationManager StartSession(TraceHost host)
        {
            // Passes null as the fourth argument, where the live tests pass a replay file, and
            // waits on every package before fetching the manager for the same protocol.
            host.Manager.StartLiveTraceCollection(host.Packages, DCI, ETraceSource.DCI_IC, null);
            host.WaitDone(DCI, host.Packages);
            return host.Manager.GetConfigManager(DCI);
        }

        /// <summary>The uncore, cores and threads of every package: the nodes that hold configuration items.</summary>
        private static IEnumerable<LNode> ConfigNodes(TraceHost host)
        {
            // Uncores come first for each package, then cores, then threads; the Cast to LNode
            // gives the three lists a common element type so Concat can join them.
            return host.Packages.SelectMany(p => p.FindRelatedLNodeUncores().Cast<LNode>()
                .Concat(p.FindRelatedLNodeCores()).Concat(p.FindRelatedLNodeThreads()));
        }

        private static string[] Items(ITraceConfigurationManager manager, LNode node)
        {
            // Each item becomes Name=Value:ValueType, so comparing these arrays checks each value
            // and its type together, in the order the dictionary yields them.
            return manager.GetTraceConfigurationItems(node).Values.Select(i => i.Name + "=" + i.Value + ":" + i.ValueType).ToArray();
        }

        private static string[] Names(ITraceConfigurationManager manager, LNode node)
        {
            // The tests expect upper-case keys, as in the arrays below, while value lookups such
            // as "traceversion" show that item names match regardless of case.
            return manager.GetTraceConfigurationItems(node).Keys.ToArray();
        }

        // Template "ALL" per scope; the Range item "Channel$_Enable" over 0:1 gives Channel0_Enable and Channel1_Enable.
        private static readonly string[] UncoreNames = { "CHANNEL0_ENABLE", "CHANNEL1_ENABLE", "EXTRACTIONNUMCACHELINE", "EXTRACTIONSTARTCACHELINE", "TRACEMODE", "TRACEVERSION", "UNCORECLOCKRATIO", "UNCORETRACELEVEL" };
        /// <summary>
        /// Each array is sorted, and Assert.Equal compares element by element, so the manager's
        /// keys must come in this same order.
        /// </summary>
        private static readonly string[] CoreNames = { "COREPACKETSIZE", "CORETRACEENABLE", "CORETRACEFILTER" };
        private static readonly string[] ThreadNames = { "THREADDECODEMODE", "THREADFILTERMODE", "THREADTIMESTAMP", "THREADTRACEID" };

        [Fact]
        public void LiveStartReadsTheTargetsConfigurationAndASavedOneLoadsBack()
        {
            using (TraceHost host = new TraceHost())
            {
                ITraceConfigurationManager manager = StartSession(host);
                // A fresh folder name for each run; nothing in this test creates the folder before
                // SaveConfiguration writes to it.
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                try
                {
                    foreach (LNodePkg pkg in host.Packages)
                    {
                        // The second core and the second thread are taken, so the checks reach
                        // beyond each package's first core and first thread.
                        LNode uncore = pkg.FindRelatedLNodeUncores()[0], core = pkg.FindRelatedLNodeCores()[1], thread = pkg.FindRelatedLNodeThreads()[1];
                        Assert.Equal(UncoreNames, Names(manager, uncore));
                        Assert.Equal(CoreNames, Names(manager, core));
                        Assert.Equal(ThreadNames, Names(manager, thread));
                        // A lookup by node and a lookup by the node's name must return the very
                        // same dictionary object, not an equal copy.
                        Assert.Same(manager.GetTraceConfigurationItems(thread), manager.GetTraceConfigurationItems(thread.Name));
                        var expected = new[]
                        {
                            // DfxHooks: the platform's hook values, typed by ValueType (Enum through TranslateValue).
                            (uncore, "TraceMode", "OCLA"), (uncore, "traceversion", "2.1"), (uncore, "Channel0_Enable", "True"),
                            (uncore, "Channel1_Enable", "False"), (core, "CoreTraceEnable", "True"), (thread, "ThreadTraceId", "17"),
                            // TargetHooks: the dials TraceCfg.Level = 3 and CoreTrace.Filter = 0x1F, in decimal.
                            (uncore, "UncoreTraceLevel", "3"), (core, "CoreTraceFilter", "31"),
                            // IJL: the DefaultValue, or "0" without one; static items: their DefaultValue.
                            (thread, "ThreadDecodeMode", "2"), (thread, "ThreadTimestamp", "0"),
                            (uncore, "UncoreClockRatio", "24"), (core, "CorePacketSize", "10"), (thread, "ThreadFilterMode", "Off"),
                        };
                        foreach (var (node, name, value) in expected)
                        {
                            Assert.Equal(value, manager.GetTraceConfigurationItemValue(node, name));
                        }
                    }

                    manager.SaveConfiguration(folder);
                    // A separate DCI manager built from the same registry gets its items here only
                    // through LoadConfiguration, and they must match the session's items one for
                    // one.
                    TraceConfigurationManager loaded = new TraceConfigurationManager(host.Platform.Registry, DCI);
                    loaded.LoadConfiguration(folder);
                    // Covers every enabled uncore, core and thread, not only the three sampled
                    // above.
                    foreach (LNode node in ConfigNodes(host))
                    {
                        Assert.Equal(Items(manager, node), Items(loaded, node));
                    }
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void LoadFromOfflineHookRebuildsTheItemsFromSavedHooks()
        {
            using (TraceHost host = new TraceHost())
            {
                ITraceConfigurationManager manager = StartSession(host);
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                // The folder is created up front in this test; each node's hooks go to folder/node
                // name, so two nodes with the same name would share one path.
                Directory.CreateDirectory(folder);
                try
                {
                    Dictionary<LNode, List<IDfxHook>> hooks = new Dictionary<LNode, List<IDfxHook>>();
                    foreach (LNode node in ConfigNodes(host))
                    {
                        IServiceDfxHooks service = node.GetService<IServiceDfxHooks>();
                        service.SaveDfxHooks(EClass.Collect, Path.Combine(folder, node.Name));
                        // Saving and then restoring the Collect-class hooks means the rebuild
                        // works from hooks read back from disk, not from the live hook objects.
                        hooks[node] = service.RestoreDfxHooks(EClass.Collect, Path.Combine(folder, node.Name));
                    }
                    TraceConfigurationManager rebuilt = new TraceConfigurationManager(host.Platform.Registry, DCI);
                    // The rebuilt manager never reads the target in this test; it gets only the
                    // packages and the hook list of each node.
                    rebuilt.LoadFromOfflineHook(host.Packages, hooks);

                    foreach (LNode node in ConfigNodes(host))
                    {
                        // Items whose hook is not among the DFx hooks get no value and are left out: the TargetHooks
                        // items and the IJL item without a DefaultValue. The others carry the values read in the session.
                        string[] expected = Items(manager, node).Where(i => !i.StartsWith("UncoreTraceLevel=") && !i.StartsWith("CoreTraceFilter=") && !i.StartsWith("ThreadTimestamp=")).ToArray();
                        Assert.Equal(expected, Items(rebuilt, node));
                    }
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void ItemsOfAllProtocolsAndScopesAreReadPastAPackageWithoutATraceUncore()
        {
            // PKG1's uncore has a device type without tables; a thread item reads the hook a core item reads; an IJL uncore item.
            string platformFile = TraceHost.PlatformCopy(platform =>
            {
                // Renaming PKG1_UNC0's device type to TRCUNCX is what leaves PKG1 without a trace
                // uncore.
                platform.Descendants("Uncore").Single(u => (string)u.Attribute("Name") == "PKG1_UNC0").SetAttributeValue("DeviceType", "TRCUNCX");
                // Adds two items to the first TEMPLATE: a thread-scoped Boolean read through
                // DfxHooks at Core.Trace/Enable, and an uncore IJL item with no DefaultValue.
                platform.Descendants("TEMPLATE").First().Add(XElement.Parse("<TEMPLATE_PARAMS Name='ThreadCoreEnable' Scope='LNodeThread' ValueType='Boolean'><ACCESS_TYPE Type='DfxHooks' Path='Core.Trace' Parameter='Enable' /></TEMPLATE_PARAMS>"),
                    XElement.Parse("<TEMPLATE_PARAMS Name='UncoreDecodeMode' Scope='LNodeUncore'><ACCESS_TYPE Type='IJL' Path='Decoder' Parameter='Mode' /></TEMPLATE_PARAMS>"));
                // Gives the TRCTHREAD device type the Core.Trace hook with Enable=true, which
                // ThreadCoreEnable then reads.
                platform.Descendants("DeviceType").Single(d => (string)d.Attribute("Name") == "TRCTHREAD").Element("DfxHooks")
                    .Add(XElement.Parse("<Hook Path='Core.Trace'><Parameter Name='Enable' Type='Boolean' Value='true' /></Hook>"));
            });
            // The template is cached once per process: load this platform's, and the next host's again afterwards.
            TraceConfigurationTemplate._bInitialized = false;
            try
            {
                using (TraceHost host = new TraceHost(platformFile))
                {
                    // OR-ing the two flags asks for the items of both protocols in one read; the
                    // manager is built for the same combined value.
                    const ETraceProtocolType DCI_IOT = DCI | ETraceProtocolType.IOT;
                    TraceConfigurationManager manager = new TraceConfigurationManager(host.Platform.Registry, DCI_IOT);
                    manager.ReadConfigurationFromTarget(host.Packages, DCI_IOT);
                    LNode uncore = host.Packages[0].FindRelatedLNodeUncores()[0];
                    Assert.Contains("IOT_MEMORYSIZE", Names(manager, uncore));
                    // PKG1's uncore gets null rather than an empty dictionary, yet the threads are
                    // still read afterwards, so reading goes on past it.
                    Assert.Null(manager.GetTraceConfigurationItems(host.Packages[1].FindRelatedLNodeUncores()[0]));
                    // The Boolean hook value true must come back as the string "True" on every
                    // thread of both packages.
                    Assert.All(host.Packages.SelectMany(p => p.FindRelatedLNodeThreads()), t => Assert.Equal("True", manager.GetTraceConfigurationItemValue(t, "ThreadCoreEnable")));

                    // Offline, the package without a trace uncore first: PKG0's uncore gives the template.
                    TraceConfigurationManager rebuilt = new TraceConfigurationManager(host.Platform.Registry, DCI);
                    // Reversing the packages puts PKG1 first; these hooks come straight from
                    // GetHooksByClass, with no save and restore.
                    rebuilt.LoadFromOfflineHook(host.Packages.Reverse().ToArray(), ConfigNodes(host).ToDictionary(n => n, n => n.GetService<IServiceDfxHooks>().GetHooksByClass(EClass.Collect)));
                    Assert.Equal("OCLA", rebuilt.GetTraceConfigurationItemValue(uncore, "TraceMode"));
                }
            }
            finally
            {
                // Cleared again so the next host loads its own platform's template rather than
                // this edited one.
                TraceConfigurationTemplate._bInitialized = false;
                Directory.Delete(Path.GetDirectoryName(platformFile), true);
            }
        }

        [Fact]
        public void AnUnknownAccessTypeOrANodeListNotOfPackagesRaises()
        {
            using (TraceHost host = new TraceHost())
            {
                Assert.Throws<NotImplementedException>(() => HookReaderFactory.Create("Jtag", host.Platform.Registry));

                TraceConfigurationManager manager = new TraceConfigurationManager(host.Platform.Registry, DCI);
                LNode core = host.Packages[0].FindRelatedLNodeCores()[0];
                // An empty node list throws ArgumentNullException, not ArgumentException.
                Assert.Throws<ArgumentNullException>(() => manager.ReadConfigurationFromTarget(new LNode[0], DCI));
                // Any node that is not a package makes the call throw ArgumentException, whether
                // it stands alone or follows a package.
                Assert.Throws<ArgumentException>(() => manager.ReadConfigurationFromTarget(new[] { core }, DCI));
                Assert.Throws<ArgumentException>(() => manager.ReadConfigurationFromTarget(new LNode[] { host.Packages[0], core }, DCI));
            }
        }
    }
}
