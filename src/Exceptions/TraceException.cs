using System;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Protocol;

namespace Intel.DAL.Services.Trace.Exceptions
{
    /// <summary>The base of all trace errors.</summary>
    public class TraceException : Exception
    {
        public TraceException(string message) : base(message) { }
        public TraceException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The tables lack the source or the extract mode.</summary>
    public class TraceInvalidSourceException : TraceException
    {
        public TraceInvalidSourceException(string message) : base(message) { }
        public TraceInvalidSourceException(ETraceSource source, string message) : base(message) { }
    }

    /// <summary>The tables lack the protocol.</summary>
    public class TraceInvalidProtocolException : TraceException
    {
        public TraceInvalidProtocolException(string message) : base(message) { }
    }

    /// <summary>No processor for the device.</summary>
    public class TraceInvalidDeviceException : TraceException
    {
        public TraceInvalidDeviceException(string message) : base(message) { }
    }

    /// <summary>A collection is already running.</summary>
    public class TraceCollectionInProgressException : TraceException
    {
        public TraceCollectionInProgressException(string message) : base(message) { }
        public TraceCollectionInProgressException(ETraceProtocolType protocol, string message) : base(message) { }
    }

    /// <summary>Nothing was collected for the request.</summary>
    public class TraceCollectionNotStartedException : TraceException
    {
        public TraceCollectionNotStartedException(string message) : base(message) { }
    }

    /// <summary>No such session.</summary>
    public class TraceInvalidSessionException : TraceException
    {
        public TraceInvalidSessionException(string message) : base(message) { }
    }

    /// <summary>A bad .tdf file.</summary>
    public class TraceInvalidFileFormatException : TraceException
    {
        public TraceInvalidFileFormatException(string message) : base(message) { }
        public TraceInvalidFileFormatException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The trace data file is missing or unreadable.</summary>
    public class TraceDataSourceFileException : TraceException
    {
        public TraceDataSourceFileException(string message) : base(message) { }
        public TraceDataSourceFileException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The topology of a .tdf file differs from the target's.</summary>
    public class TraceTopologyMismatchException : TraceException
    {
        public TraceTopologyMismatchException(LNode root, string message) : base(message) { }
    }
}
