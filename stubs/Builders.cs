// Stand-in for the host framework: the builders that record the steps of a job (Intel.DAL.Builders.*).
using System.Collections.Generic;
using Intel.DAL.Services.DfxHooks;

namespace Intel.DAL.Builders
{
    /// <summary>The POD-hook step of the OBS start job.</summary>
    public interface IBuilderPodHooks { }

    /// <summary>How the port streams: Stream runs until the job is cancelled, StreamStop stops once the buffer is drained.</summary>
    public enum PODConfiguration
    {
        Stream,
        StreamStop
    }

    public interface IBuilderObs
    {
        PODConfiguration PodConfiguration { get; set; }
        void Start(string streamName);
    }

    public abstract class TargAddr
    {
        public ulong Address { get; protected set; }
    }

    public class TargAddrPhysical : TargAddr
    {
        public TargAddrPhysical(ulong address)
        {
            Address = address;
        }
    }

    public interface IBuilderMemAddr
    {
        /// <summary>Reads length bytes of target memory.</summary>
        void MemRead(TargAddr address, uint length);
    }
}

namespace Intel.DAL.Builders.DfxHooks
{
    public interface IBuilderDfxHooks
    {
        void ReadDfxHook(string hookPath);
        void RequestDfxHook(string hookPath);
        void WriteParameter(string hookPath, string parameterName, DfxValue value);
    }
}

namespace Intel.DAL.Builders.TargetHooks
{
    public interface IBuilderTargetHooks
    {
        void Read(List<string> hookPaths);
    }
}
