using System;
using System.Globalization;

namespace Intel.DAL.Services.Trace.Hooks
{
    /// <summary>Turns a boxed hook-parameter value into the text a configuration item holds.</summary>
    public static class DfxValueExtensions
    {
        public static string TranslateValue(this object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
