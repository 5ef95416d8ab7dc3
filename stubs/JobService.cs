// Stand-in for the host framework: runs the steps that builders record into a job against the stand-in platform,
// each execution on a worker thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Intel.DAL.Builders;
using Intel.DAL.Builders.DfxHooks;
using Intel.DAL.Builders.TargetHooks;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Stubs
{
    /// <summary>What a step sees while it runs.</summary>
    internal class JobContext
    {
        public Platform Platform;
        public List<Node> Targets;
        public object[] Args;
        public ExecutionReceipt Receipt;
    }

    internal class JobProcedure : IProcedure
    {
        public readonly List<Action<JobContext>> Steps = new List<Action<JobContext>>();
        public readonly List<string> StreamNames = new List<string>();
    }

    internal class JobService : IJobService
    {
        private readonly Platform _platform;

        public JobService(Platform platform)
        {
            _platform = platform;
        }

        public IJob CreateJob(string name)
        {
            return new TargetJob(_platform, name);
        }

        public T GetBuilder<T>(IProcedure procedure)
        {
            JobProcedure steps = (JobProcedure)procedure;
            object builder;
            if (typeof(T) == typeof(IBuilderObs)) builder = new ObsBuilder(steps);
            else if (typeof(T) == typeof(IBuilderPodHooks)) builder = new PodHooksBuilder();
            else if (typeof(T) == typeof(IBuilderMemAddr)) builder = new MemAddrBuilder(steps);
            else if (typeof(T) == typeof(IBuilderDfxHooks)) builder = new DfxHooksBuilder(steps);
            else if (typeof(T) == typeof(IBuilderTargetHooks)) builder = new TargetHooksBuilder(steps);
            else throw new JobServiceBaseException("No builder " + typeof(T).Name);
            return (T)builder;
        }

        public IProcedure GetGlobalProcedure(LNode node, string procedureName)
        {
            XElement deviceType = node == null ? null : _platform.DeviceTypeElement(node.DeviceType);
            if (deviceType == null || !deviceType.Elements("Procedure").Any(p => (string)p.Attribute("Name") == procedureName))
            {
                throw new JobServiceBaseException(string.Format("No procedure {0} for {1}", procedureName, node == null ? null : node.DeviceType));
            }
            JobProcedure procedure = new JobProcedure();
            procedure.Steps.Add(ctx =>
            {
                lock (ctx.Platform.ProcedureCalls)
                {
                    ctx.Platform.ProcedureCalls.Add(new ProcedureCall { Name = procedureName, Device = ctx.Targets[0].Name, Args = ctx.Args });
                }
            });
            return procedure;
        }
    }

    internal class TargetJob : IJob
    {
        private readonly Platform _platform;

        public TargetJob(Platform platform, string name)
        {
            _platform = platform;
            Name = name;
            Main = new JobProcedure();
        }

        public string Name { get; private set; }
        public IProcedure Main { get; set; }
        public string Tag { get; set; }

        public IExecutionReceipt Execute(Node target, params object[] args)
        {
            return new ExecutionReceipt(new JobContext { Platform = _platform, Targets = new List<Node> { target }, Args = args }, (JobProcedure)Main);
        }

        public IExecutionReceipt Execute(IEnumerable<Node> targets)
        {
            return new ExecutionReceipt(new JobContext { Platform = _platform, Targets = targets.ToList(), Args = new object[0] }, (JobProcedure)Main);
        }

        public void Dispose()
        {
        }
    }

    internal class ExecutionReceipt : IExecutionReceipt
    {
        private readonly Dictionary<string, IDataStream> _streams = new Dictionary<string, IDataStream>();
        private readonly ManualResetEventSlim _cancel = new ManualResetEventSlim(false);
        private readonly Task _run;
        private volatile int _status = (int)EExecutionStatus.QUEUED;

        public ExecutionReceipt(JobContext context, JobProcedure procedure)
        {
            context.Receipt = this;
            foreach (string name in procedure.StreamNames)
            {
                _streams[name] = DataStreamFactory.Create(name);
            }
            _run = Task.Factory.StartNew(() => _Run(context, procedure), TaskCreationOptions.LongRunning);
        }

        public EExecutionStatus Status
        {
            get { return (EExecutionStatus)_status; }
        }

        public Exception ExecutionException { get; private set; }
        internal object Data { get; set; }
        internal WaitHandle CancelRequested
        {
            get { return _cancel.WaitHandle; }
        }

        private void _Run(JobContext context, JobProcedure procedure)
        {
            _status = (int)EExecutionStatus.RUNNING;
            try
            {
                foreach (Action<JobContext> step in procedure.Steps)
                {
                    step(context);
                }
                _status = (int)(_cancel.IsSet ? EExecutionStatus.CANCELLED : EExecutionStatus.COMPLETED);
            }
            catch (Exception e)
            {
                ExecutionException = e;
                _status = (int)EExecutionStatus.ERROR;
            }
            finally
            {
                foreach (IDataStream stream in _streams.Values)
                {
                    stream.DoneWriting();
                }
            }
        }

        public void CancelJob()
        {
            _cancel.Set();
        }

        public IExecutionReceipt WaitCompletion()
        {
            _run.Wait();
            return this;
        }

        public bool WaitCompletion(int timeoutMilliseconds)
        {
            return _run.Wait(timeoutMilliseconds);
        }

        public IDataStream GetDataStream(string streamName)
        {
            return _streams[streamName];
        }

        public object GetData()
        {
            return Data;
        }
    }

    internal class PodHooksBuilder : IBuilderPodHooks { }

    /// <summary>Streams the OBS capture of the targets' debug port; in Stream mode the port keeps streaming until the job is cancelled.</summary>
    internal class ObsBuilder : IBuilderObs
    {
        // The port hands over its capture in blocks of this many words.
        private const int BLOCK_WORDS = 64;
        private readonly JobProcedure _procedure;

        public ObsBuilder(JobProcedure procedure)
        {
            _procedure = procedure;
        }

        public PODConfiguration PodConfiguration { get; set; }

        public void Start(string streamName)
        {
            PODConfiguration mode = PodConfiguration;
            _procedure.StreamNames.Add(streamName);
            _procedure.Steps.Add(ctx =>
            {
                IDataStream stream = ctx.Receipt.GetDataStream(streamName);
                LNode target = (LNode)ctx.Targets[0];
                byte[] capture = ctx.Platform.ObsCapture(target.Obs.Parent.Name);
                uint[] words = new uint[capture.Length / sizeof(uint)];
                Buffer.BlockCopy(capture, 0, words, 0, words.Length * sizeof(uint));
                for (int offset = 0; offset < words.Length && !ctx.Receipt.CancelRequested.WaitOne(0); offset += BLOCK_WORDS)
                {
                    stream.Write(words, Math.Min(BLOCK_WORDS, words.Length - offset), offset);
                }
                if (mode == PODConfiguration.Stream)
                {
                    ctx.Receipt.CancelRequested.WaitOne();
                }
            });
        }
    }

    internal class MemAddrBuilder : IBuilderMemAddr
    {
        private readonly JobProcedure _procedure;

        public MemAddrBuilder(JobProcedure procedure)
        {
            _procedure = procedure;
        }

        public void MemRead(TargAddr address, uint length)
        {
            _procedure.Steps.Add(ctx =>
            {
                byte[] bytes = ctx.Platform.ReadMemory(address.Address, length);
                uint[] words = new uint[(length + sizeof(uint) - 1) / sizeof(uint)];
                Buffer.BlockCopy(bytes, 0, words, 0, bytes.Length);
                ctx.Receipt.Data = new StateAccess(new BitData(words));
            });
        }
    }

    internal class DfxHooksBuilder : IBuilderDfxHooks
    {
        private readonly JobProcedure _procedure;

        public DfxHooksBuilder(JobProcedure procedure)
        {
            _procedure = procedure;
        }

        public void ReadDfxHook(string hookPath)
        {
            _procedure.Steps.Add(ctx =>
            {
                Node node = ctx.Targets[0];
                ((DfxHooksService)node.GetService<IServiceDfxHooks>()).Load(ctx.Platform, node.DeviceType, hookPath);
            });
        }

        public void RequestDfxHook(string hookPath)
        {
            ReadDfxHook(hookPath);
        }

        public void WriteParameter(string hookPath, string parameterName, DfxValue value)
        {
            _procedure.Steps.Add(ctx => ctx.Platform.HookValues(ctx.Targets[0].DeviceType, hookPath)[parameterName] = value.Value);
        }
    }

    internal class TargetHooksBuilder : IBuilderTargetHooks
    {
        private readonly JobProcedure _procedure;

        public TargetHooksBuilder(JobProcedure procedure)
        {
            _procedure = procedure;
        }

        public void Read(List<string> hookPaths)
        {
            _procedure.Steps.Add(ctx =>
            {
                TargetHooksService service = (TargetHooksService)ctx.Targets[0].GetService<IServiceTargetHooks>();
                ctx.Receipt.Data = hookPaths.ToDictionary(path => path, path => service.ReadDials(path));
            });
        }
    }
}
