using System;
using System.Collections.Generic;
using Intel.Composite.Interface;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Configuration;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.Private.TraceFileHandler;
using Intel.DAL.Services.TargetHooks;
using Intel.DAL.Services.TargetTopology;
namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Defines methods that control data collection for Trace
    /// </summary>
    public interface ITraceCollectionManager : IDisposable
    {
        /// <summary>
        /// Start collection of trace from the trace protocol specific stream
        /// </summary>
        /// <param name="deviceNodeList">Collect trace for given device</param>
        /// <param name="traceProtocol">Trace protocol</param>
        /// <param name="traceSource">Collect trace from source</param>
        /// <param name="traceFileName">Name of the file to save trace data into. If null, data will not be saved</param>
        void StartLiveTraceCollection(LNode [ ] deviceNodeList, ETraceProtocolType traceProtocol, ETraceSource traceSource, string traceFileName);

        /// <summary>
        /// Start collection of trace from an offline trace file with the trace protocol specific headers
        /// </summary>
        /// <param name="deviceNodeList">Collect trace for given device</param>
        /// <param name="traceProtocol">Trace protocol</param>
        /// <param name="traceSource">Collect trace from source</param>
        /// <param name="fileName">Uri to the source trace file</param>
        void StartOffLineTraceCollection(LNode [ ] deviceNodeList, ETraceProtocolType traceProtocol, ETraceSource traceSource, Uri fileName);

        /// <summary>
        /// Stop collection of data for the given device using the given trace protocol
        /// </summary>
        /// <param name="deviceNodeList">Stop collect trace for given device</param>
        /// <param name="traceProtocolType">Trace protocol stream to stop</param>
        void StopTraceCollection(LNode [ ] deviceNodeList, ETraceProtocolType traceProtocolType);

        /// <summary>
        /// Obtain the data stream that is written to by the protocol
        /// </summary>
        /// <param name="device">Device of interest</param>
        /// <param name="traceProtocol">Trace protocol</param>
        /// <returns></returns>
        IDataStream GetTraceStream(LNode device, ETraceProtocolType traceProtocol);

        /// <summary>
        /// Obtain the configuration manager for the given trace protocol         
        /// </summary>
        /// <param name="traceProtocol">Trace protocol of interest</param>
        /// <returns></returns>
        ITraceConfigurationManager GetConfigManager(ETraceProtocolType traceProtocol);

        /// <summary>
        /// Get an array of the current collection status for each device in the given array
        /// </summary>
        /// <param name="deviceNodeList">Array of devices to query for collection status</param>
        /// <param name="traceProtocol">Trace protocol for which status is required</param>
        /// <returns>Array containing collection status for the given devices</returns>
        ITraceCollectionStatus [ ] GetCollectionStatus(LNode [ ] deviceNodeList, ETraceProtocolType traceProtocol);



        /// <summary>
        /// Obtain the list of all the protocols that are supported for collection
        /// </summary>
        /// <returns></returns>
        ETraceProtocolType [ ] GetCollectedProtocols();

        /// <summary>
        /// Obtain a list of protocols that have been collected from the given device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        ETraceProtocolType [ ] GetCollectedProtocols(LNode device);

        /// <summary>
        /// Open, but don't parse the trace file
        /// </summary>
        /// <param name="traceFileName">Source data file name</param>
        /// <param name="loadTopology">loadTopology flag</param>
        void OpenTraceFile(string traceFileName, bool loadTopology);

        /// <summary>
        /// Get a dictionary containing device nodes for which trace collection was enabled.
        /// </summary>
        /// <returns>Dictionary of device nodes per trace protocol</returns>
        Dictionary<ETraceProtocolType, LNode [ ]> GetTraceEnabledDevices();

        /// <summary>
        /// 1. Create XML tag for the each trace device in Trace configuration file.
        /// 2. Flush each of the trace device data streams into a file with the specified file name
        /// </summary>
        void SaveCollectedData(ETraceProtocolType traceProtocol, string traceFileName);

        /// <summary>
        /// Clear all trace protocol streams
        /// </summary>
        void ClearAll();
    }
}
