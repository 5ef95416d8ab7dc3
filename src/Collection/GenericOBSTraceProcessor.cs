/*
 * Collects device trace data, either live from a data stream or offline from a file, and forwards
 * it as DWORD arrays to the output stream while reporting progress through the processor status
 * and published events. Live collection reads DWORD blocks until the stream ends, the byte limit
 * is reached or a force stop arrives, and can also copy the bytes to a capture file. In continuous
 * circular mode nothing is forwarded during collection; instead the capture file is replayed to
 * the output after the loop ends. Offline collection reads the file in 4096-byte blocks. Both
 * paths publish STOPPED, COMPLETED or an error status and then call _CleanUp.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Services.Trace.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TraceFileHdlr = Intel.DAL.Services.Trace.Private.TraceFileHandler;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    public class GenericOBSTraceProcessor : GenericTraceProcessor, ITraceProcessor
    {
        /// <summary>
        /// Passed as the minimum byte store size to each _WriteToCaptureFileStream and
        /// _CloseCaptureFileStream call in this class; four bytes is one DWORD.
        /// </summary>
        private const int PTI_MINIMUM_BYTE_STORE_SIZE = 4;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(GenericOBSTraceProcessor));
        /// <summary>
        /// Unit for the replay buffer in continuous circular mode: 1024 * 120 = 122880 bytes per
        /// read, which is 30720 DWORDs.
        /// </summary>
        private const int PTI_BUFFER_SIZE = 1024;

        public GenericOBSTraceProcessor() { }

        /// <summary>
        /// Builds a per-device logger named "Trace.&lt;device name&gt;.Collection" and passes it to
        /// the base, while the thread methods below write to this class's static _logger field.
        /// </summary>
        public GenericOBSTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager)
            : base(deviceNode, sessionManager, LogManager.GetLogger("TraceUser", "Trace." + deviceNode.Name + ".Collection"))
        {
        }

        /// <summary>
        /// Live collection loop. Every failure becomes an error status that is published rather
        /// than propagated, and the finally block closes the capture file and calls _CleanUp after
        /// every exit.
        /// </summary>
        protected override void _ProcessLiveTraceThread()
        {
            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("LiveTraceThread :: Started Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                _executionReceipt = null;
                bool firstTime = true;
                byte[] tempBuffer = new byte[0];
                uint bytesWrittenToCaptureFile = 0;

                // A missing stream is raised as DataStreamException so that it reaches the
                // dedicated catch below and is reported as a data stream error.
                if (_dataStream == null)
                {
                    throw new DataStreamException("_dataStream is NULL");
                }

                while (!_dataStream.IsEndOfStream)
                {
                    // Checked before the idle wait, so a ForceStop also ends the loop while the
                    // stream is idle.
                    if (_stopProcessing && _stopProcessingMode == ECollectionStopMode.ForceStop)
                    {
                        // Stop as soon as possible, dump whatever is collected.
                        break;
                    }

                    //check if data is not there to be collected - sleep for 0 and check again
                    if (_dataStream.DataAvailableSize == 0)
                    {
                        // Sleep(0) only gives up the rest of the time slice, so the loop polls
                        // repeatedly until data arrives, the stream ends or a force stop is set.
                        System.Threading.Thread.Sleep(0);
                        continue;
                    }

                    // INPROGRESS is published once, on the first block that actually carries data,
                    // so a stream that ends without data never reports INPROGRESS.
                    if (firstTime)
                    {
                        firstTime = false;
                        _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                        _PublishEvent();
                    }

                    uint[] retData = _dataStream.Read();

                    // Convert the data
                    _ReverseDWBytes(retData);
                    // Counted before the limit check; a read of 256 DWORDs adds 1024 bytes.
                    _processorStatus.CollectedBytes += (retData.Length * sizeof(uint));

                    byte[] localData = null;

                    // Prepend the tempBuffer data, then append the DWORDs.
                    localData = new byte[(retData.Length * sizeof(uint)) + tempBuffer.Length];
                    tempBuffer.CopyTo(localData, 0);
                    Buffer.BlockCopy(retData, 0, localData, tempBuffer.Length, localData.Length);
                              
                    //**** Store the data to the file ****
                    if (_saveCapturedData)
                    {
                        // bytesWrittenToCaptureFile is passed by ref so the capture writer can keep its
                        // position across iterations.
                        _WriteToCaptureFileStream(PTI_MINIMUM_BYTE_STORE_SIZE, localData, ref bytesWrittenToCaptureFile);
                    }

                    // Repacks the bytes into DWORDs because the file mode write and the output
                    // stream both take uint arrays.
                    uint[] tempUINTBuf = new uint[localData.Length / sizeof(uint)];
                    Buffer.BlockCopy(localData, 0, tempUINTBuf, 0, localData.Length);
                            
                    // Data is forwarded here only when the mode is not continuous circular and
                    // collection is not offline; in continuous mode data reaches the output only
                    // through the replay after the loop.
                    if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
                    {
                        // In file mode each DWORD is also written to _fileStream as four bytes in
                        // BitConverter's machine byte order.
                        if (_bFileMode == true)
                        {
                            for (int i = 0; i < tempUINTBuf.Length; i++)
                            {
                                byte[] temp = BitConverter.GetBytes(tempUINTBuf[i]);
                                _fileStream.Write(temp, 0, temp.Length);
                            }
                        }
                        // Passes the count of DWORDs, not bytes.
                        _WriteOutputDataStream(tempUINTBuf, tempUINTBuf.Length);                        
                    }
                    

                    // The byte limit is ignored in circular mode, which keeps collecting until the
                    // stream ends or a ForceStop occurs.
                    if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS)
                    {
                        // The limit is compared after the block is counted, so collection can pass
                        // it by up to one block; with a 1000-byte limit and 256-DWORD reads, the
                        // loop stops at 1024 bytes.
                        if (_processorStatus.CollectedBytes >= _collectionLimit)
                        {
                            break;
                        }
                    }
                }

                // Closed before the replay below opens _captureFileName for reading.
                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(PTI_MINIMUM_BYTE_STORE_SIZE);
                }

                // Continuous circular mode replays the stored capture after collection ends: the
                // file is read in 122880-byte chunks, and each chunk is sent in file order as
                // DWORDs to _fileStream in file mode and to the output stream.
                if (_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
                {
                    byte[] fileReadBuffer = new byte[PTI_BUFFER_SIZE * 120];
                    _captureFileStream = new FileStream(_captureFileName, FileMode.Open, FileAccess.Read);
                    while (true)
                    {
                        // Read may return fewer bytes than requested, and each read is forwarded
                        // as its own chunk.
                        int bytesRead = _captureFileStream.Read(fileReadBuffer, 0, fileReadBuffer.Length);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        // A full 122880-byte read gives 30720 DWORDs.
                        uint[] PTIPayLoad = new uint[bytesRead / sizeof(uint)];
                        Buffer.BlockCopy(fileReadBuffer, 0, PTIPayLoad, 0, PTIPayLoad.Length * sizeof(uint));
                        if (_bFileMode == true)
                        {
                            // The null check ends this write loop at once when there is no file
                            // mode stream.
                            for (int i = 0; _fileStream != null && i < PTIPayLoad.Length; i++)
                            {
                                byte[] temp = BitConverter.GetBytes(PTIPayLoad[i]);
                                _fileStream.Write(temp, 0, temp.Length);
                            }
                        }
                        _WriteOutputDataStream(PTIPayLoad, PTIPayLoad.Length);

                        // fileReadBuffer never has length 0, so only a stop request ends the
                        // replay early.
                        if (fileReadBuffer.Length == 0 || _stopProcessing)
                        {
                            break;
                        }
                    }
                }

                // Any stop request reports STOPPED, even when the loop ended because the stream
                // finished.
                if (_stopProcessing)
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                }
                else
                {
                    // The job is cancelled only on a normal finish, and only if it is still
                    // RUNNING or QUEUED.
                    if (null != _executionReceipt)
                    {
                        if (_executionReceipt.Status == EExecutionStatus.RUNNING || _executionReceipt.Status == EExecutionStatus.QUEUED)
                        {
                            _executionReceipt.CancelJob();
                        }
                    }
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                }
                // Published after the final status is set, so listeners see STOPPED or COMPLETED
                // before the finally block cleans up.
                _PublishEvent();
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat("LiveTraceThread :: Processed bytes from livestream: {0}", _outputStream.DataAvailableSize);
                    _logger.Info(string.Format("Completed Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }

                return;
            }
            catch (DataStreamException dse)
            {
                // Reached when _dataStream is null or when the stream itself fails, and the
                // published error text includes the exception.
                string err = string.Format("_ProcessLiveTraceThread: Encountered dataStream Exception :: {0}", dse);
                _processorStatus.SetCollectionStatusError(err);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(err, dse);
                }
                return;
            }
            catch (DirectoryNotFoundException dnfe)
            {
                // Path errors, such as opening _captureFileName for the replay, are reported with
                // their own messages through these two catches.
                string error = string.Format("_ProcessLiveTraceThread: Failed to find path to dump file: {0}", dnfe);
                _processorStatus.SetCollectionStatusError(error);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(error, dnfe);
                }
                return;
            }
            catch (UnauthorizedAccessException uae)
            {
                string error = string.Format("_ProcessLiveTraceThread: unauthorised acces to the given path: {0}", uae);
                _processorStatus.SetCollectionStatusError(error);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(error, uae);
                }
                return;
            }
            catch (Exception e)
            {
                // Any other exception is reported with the device type, channel and protocol, so
                // the failing session can be identified from the status text.
                string error = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}",
                _deviceType, _traceChannel, _traceProtocol, e);
                _processorStatus.SetCollectionStatusError(error);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(error, e);
                }
                return;
            }
            finally
            {
                // Runs on every exit, including the early returns in the catch blocks, so
                // _CloseCaptureFileStream is called here even when the success path already called
                // it.
                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(
                    PTI_MINIMUM_BYTE_STORE_SIZE);
                }

                _CleanUp();
            }
        }

        /// <summary>
        /// Offline collection streams the input file through _fileReader into the output stream. It
        /// follows the same status, error and cleanup pattern as the live path but has no byte
        /// limit and no circular replay.
        /// </summary>
        protected override void _ProcessOfflineTraceThread()
        {

            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("OfflineTraceThread :: Started Processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }

                // RemainingBytes starts at the file length and drops by the same amount that
                // CollectedBytes rises, so their sum stays equal to the file length; for a
                // 10000-byte file, one 4096-byte read leaves 5904 remaining.
                _processorStatus.RemainingBytes = _fileReader.Length;
                _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                _PublishEvent();
                byte[] dataBuffer = new byte[4096];
                int numBytesRead = 0;

                // As a do-while loop it always makes at least one read, even if a stop was
                // requested before it starts, and it checks the stop flag only after each block is
                // forwarded.
                do
                {
                    numBytesRead = _fileReader.Read(dataBuffer, 0, dataBuffer.Length);
                    _processorStatus.CollectedBytes += numBytesRead;
                    _processorStatus.RemainingBytes -= numBytesRead;

                    // End of file leaves the loop with _stopProcessing unchanged, which leads to
                    // COMPLETED.
                    if (numBytesRead == 0)
                    {
                        break;
                    }

                    if (_saveCapturedData)
                    {
                        // Raw bytes are written straight to _captureFileStream here, not through
                        // _WriteToCaptureFileStream as in the live path.
                        _captureFileStream.Write(dataBuffer, 0, numBytesRead);
                    }

                    // Rounds up to whole DWORDs: a 4096-byte read gives 1024 uints, and a 10-byte
                    // final read gives 3, the last of them zero-padded.
                    int uintNumTobeRead = numBytesRead / sizeof(uint);
                    if ((numBytesRead % sizeof(uint)) != 0)
                    {
                        uintNumTobeRead += 1;
                    }
                    uint[] offlineDataBuffer = new uint[uintNumTobeRead];

                    // Copy to uint array for sending
                    Buffer.BlockCopy(dataBuffer, 0, offlineDataBuffer, 0, numBytesRead);


                    // In file mode the padded DWORDs are written, so a padded final block also
                    // adds its zero bytes to _fileStream.
                    if (_bFileMode == true)
                    {
                        for (int i = 0; i < offlineDataBuffer.Length; i++)
                        {
                            byte[] temp = BitConverter.GetBytes(offlineDataBuffer[i]);
                            _fileStream.Write(temp, 0, temp.Length);
                        }
                    }
                    // Passes the DWORD count, including any padding uint.
                    _WriteOutputDataStream(offlineDataBuffer, offlineDataBuffer.Length);

                } while (!_stopProcessing);

                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(
                    PTI_MINIMUM_BYTE_STORE_SIZE);
                }

                if (_stopProcessing)
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                }
                else
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                }

                _PublishEvent();
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("OfflineTraceThread :: Processed bytes from offline file: {0}", _outputStream.DataAvailableSize));
                    _logger.Info(string.Format("OfflineTraceThread :: Completed processing Offline trace for {0} using Channel {1} for protocol {2}",
                        _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                return;
            }
            catch (DataStreamException dse)
            {
                // The published status uses a generic message here, and the exception details go
                // only to the log.
                _processorStatus.SetCollectionStatusError("Encountered failure while doing offline Trace collection");
                _PublishEvent();

                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(string.Format("_ProcessOfflineTraceThread: Encountered dataStream Exception :: {0}", dse), dse);
                }
                return;
            }
            catch (Exception e)
            {
                string error = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}",
                _deviceType, _traceChannel.ToString(), _traceProtocol.ToString(), e);

                _processorStatus.SetCollectionStatusError(error);
                _PublishEvent();

                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(error, e);
                }
                return;
            }
            finally
            {
                // Runs after every return above, so the capture close and _CleanUp happen on both
                // the success and the error paths.
                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(PTI_MINIMUM_BYTE_STORE_SIZE);
                }

                _CleanUp();
            }
        }
    }
}
