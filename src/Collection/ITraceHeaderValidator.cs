using System;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Interface to allow clients to define their own header validity criteria
    /// </summary>
    public interface ITraceHeaderValidator
    {
        /// <summary>
        /// To get the source from header
        /// </summary>
        /// <param name="headerBytes">Complete header as an array of bytes</param>
        /// <param name="packetIndex">Current packetindex where header start </param>
        void Initialize(byte [ ] headerBytes, int packetIndex);

        /// <summary>
        /// Validate the trace packet header as a valid candidate for collection
        /// </summary>
        /// <remarks>
        /// If header is invalid, an Exception should be thrown
        /// </remarks>
        void ValidateHeader();
        /// <summary>
        /// This property is allow to get value
        /// </summary>
        byte SourceFromHeader { get; }
    }
}
