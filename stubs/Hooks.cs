// Stand-in for the host framework: DFx hooks of a node and target hooks of a domain
// (Intel.DAL.Services.DfxHooks, Intel.DAL.Services.TargetHooks).
using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.DfxHooks
{
    public enum EClass
    {
        Collect
    }

    /// <summary>The type of a hook parameter; its name is what a configuration item stores as ValueType.</summary>
    public enum EDfxParameterType
    {
        Integer,
        Boolean,
        Enum,
        String
    }

    public class DfxParameter
    {
        public DfxParameter(EDfxParameterType type, object value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>A boxed uint, bool or string.</summary>
        public object Value { get; set; }
        public EDfxParameterType Type { get; private set; }
    }

    public class DfxValue
    {
        public DfxValue(ulong value)
        {
            Value = (uint)value;
        }

        public DfxValue(bool value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public interface IDfxHook
    {
        string Path { get; }
        IDictionary<string, DfxParameter> Parameters { get; }
        List<IDfxHook> GetChildrenNavs();
    }

    public interface IServiceDfxHooks
    {
        List<IDfxHook> GetHooksByClass(EClass hookClass);
        List<IDfxHook> GetSupportedDfxHooks(EClass hookClass);
        IDfxHook Find(string hookPath);
        void SaveDfxHooks(EClass hookClass, string fileName);
        List<IDfxHook> RestoreDfxHooks(EClass hookClass, string fileName);
    }
}

namespace Intel.DAL.Services.TargetHooks
{
    public interface IServiceTargetHooks
    {
        ISandbox GetSandbox(string name);
        /// <summary>The prefix of a hook path: path + ".hooks." + hook.</summary>
        string GetDevicePath(LNode node);
    }

    public interface ISandbox
    {
        void AddHookInstance(string hookPath);
        List<string> GetHookPaths();
        void SetHookValuesWithJobReceipt(IExecutionReceipt receipt);
        BitData GetDialValue(string hookPath, string parameterName);
    }
}
