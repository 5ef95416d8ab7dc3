/*
 * Presents a configuration item for one node. Value is the wrapper's own copy, taken from the item
 * at construction, while every other property reads through to the shared item.
 */
using System;
using Intel.DAL.Services.Trace.Configuration;

namespace Intel.DAL.Services.Trace.Private.Configuration
{
    internal class TraceConfigurationWrapper : ITraceConfigurationItem
    {
        /// <summary>
        /// Shared with the other wrappers of the same item; readers set ValueType through it, and
        /// every such wrapper then reports that type.
        /// </summary>
        internal TraceConfigurationItem oConfigItem;

        #region Constructors
        /// <summary>
        /// Later changes to the item's Value do not reach this wrapper, and setting Value here
        /// leaves the item untouched.
        /// </summary>
        internal TraceConfigurationWrapper(TraceConfigurationItem oConfigItem) 
        {
            this.oConfigItem = oConfigItem;
            this.Value = oConfigItem.Value;
        }
        #endregion

        #region Public Properties

        public string Name
        {
            get { return this.oConfigItem.Name; }
        }

        public string Value { get; internal set; }

        public string ValueType
        {
            get { return this.oConfigItem.ValueType; }
        }

        public string Description
        {
            get { return this.oConfigItem.Description; }
        }

        internal string Scope
        {
            get { return this.oConfigItem.Scope; }
        }

        internal string AccessType
        {
            get { return this.oConfigItem.AccessType; }
        }

        internal string HookPath
        {
            get { return this.oConfigItem.HookPath; }
        }

        internal string HookParameter
        {
            get { return this.oConfigItem.HookParameter; }
        }
        #endregion
    }
    
}
