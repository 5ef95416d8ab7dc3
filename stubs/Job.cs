// Stand-in for the host framework: the job service that runs work on the target (Intel.DAL.Services.Job).
using System;
using System.Collections.Generic;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.Job
{
    public enum EExecutionStatus
    {
        QUEUED,
        RUNNING,
        COMPLETED,
        ERROR,
        CANCELLED
    }

    /// <summary>An opaque handle to a job's main procedure.</summary>
    public interface IProcedure { }

    public interface IJob : IDisposable
    {
        IProcedure Main { get; set; }
        string Tag { get; set; }
        IExecutionReceipt Execute(Node target, params object[] args);
        IExecutionReceipt Execute(IEnumerable<Node> targets);
    }

    public interface IJobService
    {
        IJob CreateJob(string name);
        T GetBuilder<T>(IProcedure procedure);
        IProcedure GetGlobalProcedure(LNode node, string procedureName);
    }

    public interface IExecutionReceipt
    {
        EExecutionStatus Status { get; }
        Exception ExecutionException { get; }
        void CancelJob();
        IExecutionReceipt WaitCompletion();
        bool WaitCompletion(int timeoutMilliseconds);
        IDataStream GetDataStream(string streamName);
        object GetData();
    }

    public class JobServiceBaseException : Exception
    {
        public JobServiceBaseException(string message)
            : base(message)
        {
        }
    }
}
