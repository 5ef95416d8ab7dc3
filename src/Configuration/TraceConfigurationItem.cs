/*
 * Holds one trace configuration entry: the public name, value, type and description, plus the
 * internal scope, access type and hook location used by the hook readers.
 */
using System;
using log4net;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Trace.Configuration;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    internal class TraceConfigurationItem : ITraceConfigurationItem
    {
        #region Public Properties
        public string Name { get; internal set; }
        public string Value { get; internal set; }
        public string ValueType { get; internal set; }
        public string Description { get; internal set; }

        internal string Scope { get; set; }

        internal string AccessType { get; set; }

        internal string HookPath { get; set; }

        internal string HookParameter { get; set; }


        #endregion

        internal TraceConfigurationItem Clone()
        {
            // Shallow copy; the string properties are immutable, so setting one on the copy leaves
            // the original unchanged.
            return this.MemberwiseClone() as TraceConfigurationItem;
        }

        internal TraceConfigurationWrapper CreateWrapper()
        {
            // The wrapper keeps a reference to this item, so later changes to the item's ValueType
            // show through the wrapper.
            return new TraceConfigurationWrapper(this);
        }
    }
}
