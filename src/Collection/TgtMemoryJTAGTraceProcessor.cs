/*
 * Dumps a protocol's trace region from target memory by issuing JTAG physical memory reads of at
 * most 1024 bytes each, one blocking job per chunk, on a thread node. ProcessLiveTrace first loads
 * and validates the memory parameters, then starts the base collection, which runs
 * _ProcessLiveTraceThread. For IOT or MOTDATA regions whose buffer wrapped, the chunks go to a
 * temporary file, and _ProcessCircularBuffer runs only after the whole region has been read.
 * Otherwise each chunk is streamed straight to the capture file and the output stream. The
 * temporary file is closed and deleted in the finally block.
 */
namespace Intel.DAL.Services.Trace.Private.Collection
{
    using Intel.DAL.Builders;
    using Intel.DAL.Services.Job;
    using Intel.DAL.Services.TargetTopology;
    using Intel.DAL.Services.Trace.Common;
    using Intel.DAL.Services.Trace.Protocol;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>Class TgtMemoryJTAGTraceProcessor reads the trace memory region of the target
    /// through JTAG memory read jobs and writes the data to the TraceSession Manager
    /// output stream.
    /// </summary>
    internal class TgtMemoryJTAGTraceProcessor : TgtMemoryTraceProcessor
    {
        /// <summary>
        /// Most bytes asked for in one memory read job. Example: a 2500-byte region is read as
        /// 1024, 1024 and 452.
        /// </summary>
        private const int MAX_SIZE_TO_READ = 1024;
        /// <summary>
        /// Set by the worker thread from the protocol's wrap flag. When true, chunks are sent to
        /// the temporary file instead of the output stream.
        /// </summary>
        private bool _IsBufferWrap = false;

        /// <summary>Initializes a new instance of the <see cref="TgtMemoryJTAGTraceProcessor"/> class.</summary>
        /// <param name="deviceNode">The device node.</param>
        /// <param name="sessionManager">The session manager.</param>
        public TgtMemoryJTAGTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager) :
            base(deviceNode, sessionManager, LogManager.GetLogger("TraceUser", "Trace." + deviceNode.Name + ".Collection"))
        {
        }

        /// <summary>
        /// Loads and validates the target memory parameters before starting collection. If loading
        /// returns false, the status still moves through INPROGRESS to COMPLETED so that observers
        /// see a finished session.
        /// </summary>
        public override void ProcessLiveTrace()
        {
            try
            {
                if (_tgtMemDetails.LoadTargetMemoryParameters())
                {
                    // Parameters are validated only after they load; validation or base start
                    // failures fall into the catch below.
                    _tgtMemDetails.ValidateTargetMemoryParameters();
                    base.ProcessLiveTrace();
                }
                else 
                {
                    // When there is nothing to load, the capture stream is closed here because the
                    // worker thread will not run to close it.
                    if (_saveCapturedData)
                    {
                        _captureFileStream.Close();
                    }
                    _UpdateCollectionStatusNoError(ETraceStatus.INPROGRESS);
                    _UpdateCollectionStatusNoError(ETraceStatus.COMPLETED);
                    _CleanUp();
                }
            }
            catch (Exception e)
            {
                _UpdateCollectionStatusError("Exception: Unable to start JTAG extraction : " + e.Message);
                _logger.Error("Exception: Unable to start JTAG extraction ", e);
                _CleanUp();
            }
        }

        /// <summary>Thread worker method that collects Memory trace stream from target extracts payload and writes
        /// to session manager output data stream.</summary>
        protected override void _ProcessLiveTraceThread()
        {
            string tempFile = null;
            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("Started Processing LiveTrace for {0} using Channel {1} for protocol {2}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString()));
                }
                bool isFirstChunk = true;
                ulong currTgtmemoryAddr;
                ulong tgtMemoryRegionLength;
                ulong tgtMemoryReqLength;

                FileStream captureFileStream = _captureFileStream;
                // This returns both the start address and the region length. RemainingBytes starts
                // at the full length, and the wrap check after the loop needs it to reach 0.
                _tgtMemDetails.GetProtocolRegionSizeToDump(_traceProtocol, out currTgtmemoryAddr, out tgtMemoryRegionLength);
                _processorStatus.RemainingBytes = (long)tgtMemoryRegionLength;

                // Only IOT and MOTDATA check a wrap flag; every other protocol streams its chunks
                // directly.
                switch(this._traceProtocol)
                {
                    case ETraceProtocolType.IOT:
                        if(_tgtMemDetails.IOTBufferWrap)
                            _IsBufferWrap = true;
                        break;

                    case ETraceProtocolType.MOTDATA:
                        if(_tgtMemDetails.MOTBufferWrap)
                            _IsBufferWrap = true;
                        break;
                }    
                IJobService jobService = _serviceRegistry.GetService<IJobService>();

                LNode channel = null;
                // A thread node is used as it is. Otherwise the first enabled related thread runs
                // the reads.
                if (_deviceNode is LNodeThread)
                    channel = _deviceNode;
                else
                {
                    List<LNodeThread> channels = _deviceNode.FindRelatedLNodeThreads(EEnabledType.Enabled);
                    if (channels.Count > 0)
                    {
                        channel = channels[0];
                    }
                    else
                    {
                        string errMsg = "No active thread to perform the memory read";
                        _UpdateCollectionStatusError(errMsg);
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error(errMsg);
                        }
                        // Returning here leaves the status as an error, and the finally block
                        // still cleans up.
                        return;
                    }
                }

                // The name comes from a new GUID in "P" format, so each run gets its own file in
                // the temp folder. The file is made even when no wrap is set.
                tempFile = Path.GetTempPath() + Guid.NewGuid().ToString("P");
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                _fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite);

                while (tgtMemoryRegionLength > 0 && !_stopProcessing)
                {
                    if (isFirstChunk)
                    {
                        isFirstChunk = false;
                        _UpdateCollectionStatusNoError(ETraceStatus.INPROGRESS);
                    }

                    // A region shorter than one chunk is read in one request and ends the loop.
                    if (tgtMemoryRegionLength < MAX_SIZE_TO_READ)
                    {
                        tgtMemoryReqLength = tgtMemoryRegionLength;
                        tgtMemoryRegionLength = 0;
                    }
                    else
                    {
                        tgtMemoryReqLength = MAX_SIZE_TO_READ;
                        tgtMemoryRegionLength -= MAX_SIZE_TO_READ;
                    }

                    IJob memReadJob = jobService.CreateJob("Trace_Memory_Dump");
                    IBuilderMemAddr memReadBuilder = jobService.GetBuilder<IBuilderMemAddr>(memReadJob.Main);
                    TargAddr tgtmemaddr = new TargAddrPhysical(currTgtmemoryAddr);
                    memReadBuilder.MemRead(tgtmemaddr, (uint)(tgtMemoryReqLength));
                    // WaitCompletion blocks, so chunks are read one after another in address
                    // order.
                    IExecutionReceipt exr = memReadJob.Execute(channel);
                    exr.WaitCompletion();
                    // The counters move by the requested length, not by the size of the data
                    // returned.
                    _processorStatus.CollectedBytes += (long)tgtMemoryReqLength;
                    _processorStatus.RemainingBytes -= (long)tgtMemoryReqLength;

                    Intel.DAL.Common.BinaryUtilities.BitData memoryData = (Intel.DAL.Common.BinaryUtilities.BitData)((Intel.DAL.Common.IState.IStateAccess)exr.GetData()).Read();
                    // Data holds 4-byte words, so the byte copy is four times its length.
                    byte[] writetoFile = new byte[memoryData.Data.Length * 4];
                    if (_IsBufferWrap)
                    {
                        Buffer.BlockCopy(memoryData.Data, 0, writetoFile, 0, memoryData.Data.Length * 4);
                        _fileStream.Write(writetoFile, 0, writetoFile.Length);
                    }
                    else
                    {
                        if (_saveCapturedData)
                        {
                            Buffer.BlockCopy(memoryData.Data, 0, writetoFile, 0, memoryData.Data.Length * 4);
                            captureFileStream.Write(writetoFile, 0, writetoFile.Length);
                        }
                        if (!_bOfflineMode)
                        {
                            // In offline mode the chunk is only written to the capture file.
                            _WriteOutputDataStream(memoryData.Data, memoryData.Data.Length);
                        }
                    }
                    // The address moves by the requested length, so the next chunk starts right
                    // after this one.
                    currTgtmemoryAddr += tgtMemoryReqLength;
                }

                // A stop before the region is fully read skips the circular-buffer step.
                if (_IsBufferWrap && _processorStatus.RemainingBytes == 0)
                {
                    _ProcessCircularBuffer();
                }

                // In the wrap case the capture stream is left open here.
                if (!_IsBufferWrap && _saveCapturedData && captureFileStream != null)
                {
                    captureFileStream.Close();
                }

                if (_stopProcessing)
                {
                    _UpdateCollectionStatusNoError(ETraceStatus.STOPPED);
                }
                else
                {
                    _UpdateCollectionStatusNoError(ETraceStatus.COMPLETED);
                }

            }
            catch(Intel.DAL.Common.Utils.DataStreamException dsx)
            {
                string errMsg = string.Format("_ProcessLiveTraceThread: Encountered dataStream Exception :: {0}", dsx);
                _UpdateCollectionStatusError(errMsg);
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, dsx);
                }
            }
            catch (DirectoryNotFoundException dirEx)
            {
                string errMsg = string.Format("_ProcessLiveTraceThread: Failed to find path to dump file: {0}", dirEx);
                _UpdateCollectionStatusError(errMsg);
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, dirEx);
                }
            }
            catch (UnauthorizedAccessException authEx)
            {
                string errMsg = string.Format("_ProcessLiveTraceThread: unauthorised acces to the given path: {0}", authEx);
                _UpdateCollectionStatusError(errMsg);
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, authEx);
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} : exception {3}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString(), ex);
                _UpdateCollectionStatusError(errMsg);
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(errMsg, ex);
                }
            }
            finally
            {
                // tempFile is still null if the thread returned before the file was made, so the
                // close and delete are skipped then.
                if(_fileStream != null && tempFile != null)
                {
                    _fileStream.Close();
                    File.Delete(tempFile);
                }
                _CleanUp();
            }
        }
    }
}
