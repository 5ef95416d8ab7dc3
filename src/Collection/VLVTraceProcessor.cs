/*
 * Turns a trace stream into fixed records. Each 4-byte group carries two header bytes at offsets 0
 * and 2 and two payload bytes at offsets 1 and 3. Four groups whose headers follow the sequence
 * that ValidateHeader checks yield one 8-byte record. _ProcessLiveTraceThread pulls 32-bit words
 * from _dataStream and _ProcessOfflineTraceThread pulls bytes from _fileReader; both run the same
 * header scan. Both pass the finished records to _Construct_NOA_Data, which expands each one to
 * three 32-bit words, and send the result to the output stream and, in file mode, to _fileStream.
 * The expected-header state lives in instance fields, so it carries across reads, and each thread
 * method ends by setting a final status, publishing an event, closing the capture file when saving
 * and calling _CleanUp.
 */
using System;
using System.IO;
using System.Threading;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Trace.Exceptions;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.Trace.Private.Collection
{

    public class VLVTraceProcessor : GenericTraceProcessor, ITraceProcessor
    {
        #region Protected Members

        private const int MAX_COLLECTION_ALLOWED = 200 * 1048576;
        private const int SIZE_BYTES_HEADER_PLUS_PAYLOAD = 2;
        /// <summary>
        /// Result of the last ValidateHeader call; when false, the next call drops the current
        /// sequence and expects a 0x10 header again.
        /// </summary>
        private bool _isSequencevalid = true;
        /// <summary>
        /// The expected header sequence of this instance; it carries over between reads.
        /// </summary>
        private byte _nextHeaderdata;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(VLVTraceProcessor));

        #endregion                


        #region Constructors

        public VLVTraceProcessor()
        {
        }

        /// <summary>
        /// deviceNode must be non-null, since its Name is read to build the logger name
        /// "Trace.&lt;device name&gt;.Collection" in the "TraceUser" repository.
        /// </summary>
        public VLVTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager)
            : base(deviceNode, sessionManager, LogManager.GetLogger("TraceUser", "Trace." + deviceNode.Name + ".Collection"))
        {
        }

        #endregion


        #region Helper Methods

        /// <summary>
        /// Runs until the stream ends, a forced stop, or the collection limit in non-continuous
        /// mode. The partial record (validInputBytes, validInputLen) and the previous group's
        /// validity survive from one read to the next, so a record split across two reads is still
        /// completed.
        /// </summary>
        protected override void _ProcessLiveTraceThread()
        {
            try
            {
                uint captureFileOffset = 0;
                if (_logger.IsInfoEnabled)
                    _logger.Info(string.Format("LiveTraceThread :: Started Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType,_traceChannel.ToString(),_traceProtocol.ToString()));

                // Status becomes INPROGRESS only once the first data is available, not when the
                // thread starts.
                bool setFirstCall = true;
                // Holds the payload of the record being assembled: two bytes from each valid
                // group, four groups per record.
                byte[] validInputBytes = new byte[8];
                // Whether the previous group passed ValidateHeader; it selects which realignment
                // rule applies to the next group.
                bool isHeaderValid = true;
                int validInputLen = 0;
                int validOutputLen = 0;

                if (_dataStream == null)
                    throw new DataStreamException("_dataStream is NULL");

                while (!_dataStream.IsEndOfStream)
                {
                    // A stop request with any other mode keeps draining the stream until
                    // IsEndOfStream.
                    if (_stopProcessing && _stopProcessingMode == ECollectionStopMode.ForceStop)
                        break;
                    if (_dataStream.DataAvailableSize == 0)
                    {
                        // Sleep(0) only yields the rest of the time slice, so this is a spin wait
                        // while the stream is empty but not ended.
                        Thread.Sleep(0);
                        continue;
                    }
                    if (setFirstCall)
                    {
                        setFirstCall = false;
                        _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                        _PublishEvent();
                    }
                    
                    uint[] inputWords = _dataStream.Read();
                    if (inputWords != null)
                    {
                        // CollectedBytes counts raw input bytes, four per word, not the records
                        // produced; the collection limit below is checked against it.
                        _processorStatus.CollectedBytes = _processorStatus.CollectedBytes + inputWords.Length * 4;

                        byte[] inputData = new byte[inputWords.Length* 4] ;
                        // Output is at most half the input, since two of every four bytes are
                        // headers, plus the payload bytes carried over from the last read.
                        byte[] outputData = new byte[inputData.Length / 2 + inputData.Length % 2 + validInputLen];
                       
                        // _ReverseDWBytes runs before the copy, so the header and payload offsets
                        // below, and the capture file, see its result.
                        _ReverseDWBytes(inputWords);
                        Buffer.BlockCopy(inputWords, 0, inputData, 0, inputData.Length);
                        // The capture file gets the whole chunk before any header check, including
                        // groups the scan later drops.
                        if (_saveCapturedData)
                           _WriteToCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD,inputData, ref captureFileOffset);         
                        // The bound keeps inputIndex + 3 inside the chunk; after a two-byte shift
                        // the last two bytes of the chunk are left unread.
                        for (int inputIndex = 0; inputIndex + 3 < inputData.Length; inputIndex += 4)
                        {
                            if (isHeaderValid)
                            {
                                // A 0x10 header starts a new record, so any partial record is
                                // dropped; ValidateHeader also restarts its sequence on it.
                                if (inputData[inputIndex] == 0x10)
                                    validInputLen = 0;
                                else if (inputIndex + 5 < inputData.Length && inputData[inputIndex + 2] == 0x10)
                                {
                                    // Shifted only when the whole group past the new offset is in
                                    // this chunk.
                                    inputIndex += 2;
                                    validInputLen = 0;
                                }
                                // Example: groups with header pairs 10/20, 30/40, 50/60 and 70/80
                                // pass in turn, and their bytes at offsets 1 and 3 form one 8-byte
                                // record.
                                isHeaderValid = ValidateHeader(inputData, inputIndex);
                            }
                            else
                            {
                                // After an invalid group, a 0x10 at offset 2 is taken as a stream
                                // off by two bytes; the partial record was already cleared when
                                // that group failed.
                                if (inputIndex + 5 < inputData.Length && inputData[inputIndex + 2] == 0x10)
                                {
                                    inputIndex += 2;
                                }
                                isHeaderValid = ValidateHeader(inputData, inputIndex);
                            }

                            if (isHeaderValid)
                            {
                                // Payload bytes sit at the odd offsets; the even ones are the
                                // headers just checked.
                                validInputBytes[validInputLen] = inputData[inputIndex + 1];
                                validInputBytes[validInputLen + 1] = inputData[inputIndex + 3];
                                validInputLen = validInputLen + SIZE_BYTES_HEADER_PLUS_PAYLOAD;

                                // Four valid groups fill the record, which is appended to
                                // outputData before assembly restarts. validInputLen is at most 6
                                // between flushes, so the two writes above stay inside the 8-byte
                                // buffer.
                                if (validInputLen == 8)
                                {
                                    Buffer.BlockCopy(validInputBytes, 0, outputData, validOutputLen, 8);
                                    validOutputLen = validOutputLen + 8;
                                    validInputLen = 0;
                                }
                            }
                            else
                            {
                                // Any failed group discards the whole partial record, including
                                // the groups before it that passed.
                                validInputLen = 0;
                            }
                        }

                        // In continuous mode, and in offline mode, nothing is sent per read;
                        // continuous mode sends its data from the capture file after the loop.
                        if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
                        {
                            // Only the records built from this read go out.
                            Array.Resize(ref outputData, validOutputLen);
                            // Example: validOutputLen 16 gives two records and six words, with
                            // words 0 and 3 set to zero.
                            uint[] outputBytesU32 = _Construct_NOA_Data(outputData);

                            if (_bFileMode)
                            {
                                for (int i = 0; i < outputBytesU32.Length; i++)
                                {
                                    // BitConverter uses machine byte order; reversing makes each
                                    // word big-endian on a little-endian host.
                                    byte[] bytes = BitConverter.GetBytes(outputBytesU32[i]);
                                    Array.Reverse(bytes);
                                    _fileStream.Write(bytes, 0, bytes.Length);
                                }
                            }      
                            _WriteOutputDataStream(outputBytesU32, outputBytesU32.Length); 
                        }
                        //check for max file size in linear mode or linear + file mode, break if it exceeds the limit
                        if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && _processorStatus.CollectedBytes >= _collectionLimit)
                        {
                            break;
                        }
                        // outputData is reallocated each read, so its fill count restarts;
                        // validInputLen is not reset, so a partial record carries into the next
                        // read.
                        validOutputLen = 0;
                    }
                }
                
                //if circular buffer was ON, check the capture file to dump it to outputstream
                if (_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
                {
                    // Reads the file named _captureFileName from its start, 24576 bytes at a time;
                    // 24576 is a multiple of 8, so a full chunk holds 3072 whole records.
                    byte[] cbBuffer = new byte[8 * 1024 * 3];
                    _captureFileStream = new FileStream(_captureFileName, FileMode.Open, FileAccess.Read);
                    do
                    {
                        int read = _captureFileStream.Read(cbBuffer, 0, cbBuffer.Length);
                        if (read == 0) break;
                        // A short last read converts only the bytes it read.
                        if (read < cbBuffer.Length) Array.Resize(ref cbBuffer, read);
                        // Bytes are taken as 8-byte records with no header check; a tail of fewer
                        // than 8 bytes in the last chunk is dropped.
                        uint[] outputBytesU32 =  _Construct_NOA_Data(cbBuffer);
                        _WriteOutputDataStream(outputBytesU32,outputBytesU32.Length); 

                    } while (cbBuffer.Length != 0 && !_stopProcessing);
                }

                // A stop request takes precedence. Offline mode, or staying under a positive
                // limit, counts as COMPLETED. Any other case is reported as reaching the limit,
                // and the execution receipt's job, if one is set, is cancelled.
                if (_stopProcessing)
                   _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                else if (_bOfflineMode || ((_collectionLimit > 0) && (_processorStatus.CollectedBytes < _collectionLimit)))
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                else
                {
                    string errMsg = string.Format("MAX Collection limit reached for protocol : {0}", _traceProtocol);
                    _processorStatus.SetCollectionStatusError(errMsg);
                    _logger.Error(errMsg);
                    if (_executionReceipt != null)
                        _executionReceipt.CancelJob();
                }

                _PublishEvent();
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat(string.Format("LiveTraceThread :: Processed bytes from livestream: {0}",_outputStream.DataAvailableSize));
                    _logger.Info(string.Format("Completed Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                return;
            }
            catch (DataStreamException e)
            {
                // Each catch sets and publishes an error status before the guarded log call, so
                // listeners learn of the failure even when error logging is off.
                string errMsg = string.Format("ProcessLiveTraceThread: Encountered dataStream Exception :: {0}", e);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error(errMsg,e);
                return;
            }
            catch (DirectoryNotFoundException ex)
            {
                _processorStatus.SetCollectionStatusError("ProcessLiveTraceThread: Failed to find path to dump file");
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error("ProcessLiveTraceThread: Failed to find path to dump file", ex);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                _processorStatus.SetCollectionStatusError("ProcessLiveTraceThread: unauthorised acces to the given path"); 
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error("ProcessLiveTraceThread: unauthorised acces to the given path", ex);
                return;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}", _deviceType, _traceChannel, _traceProtocol, ex);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error(errMsg, ex);
                return;
            }
            finally
            {
                // Runs on every exit path, including the early returns in each catch.
                if (_saveCapturedData) _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                _CleanUp();
            }
        }



        /// <summary>
        /// Reads _fileReader in 524288-byte chunks (8 * 65536) until a read returns no bytes, a
        /// stop is requested or a positive collection limit is reached. It calls no word reversal,
        /// sends output in every mode and writes the extracted records, not the raw input, to the
        /// capture stream.
        /// </summary>
        protected override void _ProcessOfflineTraceThread()
        {
            try
            {
                if (_logger.IsInfoEnabled)
                    _logger.Info(string.Format("OfflineTraceThread :: Started Processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));


                byte[] inputData;
                byte[] outputData;

                byte[] validInputBytes = new byte[8];
                bool isHeaderValid = true;
                int validInputLen = 0;
                int validOutputLen = 0;

                // RemainingBytes starts at the full file length and falls by each chunk's size,
                // reaching 0 at the end of the file.
                _processorStatus.RemainingBytes = _fileReader.Length;
                _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                _PublishEvent();

                do
                {
                    inputData = _fileReader.ReadBytes(8 * 65536);
                    // Half the chunk, as two of every four bytes are headers; for example, 524288
                    // input bytes leave room for 262144 output bytes.
                    outputData = new byte[inputData.Length / 2 + inputData.Length % 2];
                    _processorStatus.CollectedBytes += inputData.Length;
                    _processorStatus.RemainingBytes -= inputData.Length;
                    // The counters are updated before this check, which changes nothing for an
                    // empty read since it adds 0.
                    if (inputData.Length == 0)
                        break;

                    for (int inputIndex = 0; inputIndex + 3 < inputData.Length; inputIndex += 4)
                    {
                        if (isHeaderValid)
                        {
                            if (inputData[inputIndex] == 0x10)
                                validInputLen = 0;
                            else if (inputIndex + 5 < inputData.Length && inputData[inputIndex + 2] == 0x10)
                            {
                                inputIndex += 2;
                                validInputLen = 0;
                            }
                            // Same header scan as the live thread; the partial record and
                            // isHeaderValid carry over between chunks.
                            isHeaderValid = ValidateHeader(inputData, inputIndex);
                        }
                        else
                        {
                            if (inputIndex + 5 < inputData.Length && inputData[inputIndex + 2] == 0x10)
                            {
                                inputIndex += 2;
                            }
                            isHeaderValid = ValidateHeader(inputData, inputIndex);
                        }

                        if (isHeaderValid)
                        {
                            validInputBytes[validInputLen] = inputData[inputIndex + 1];
                            validInputBytes[validInputLen + 1] = inputData[inputIndex + 3];
                            validInputLen = validInputLen + SIZE_BYTES_HEADER_PLUS_PAYLOAD;

                            if (validInputLen == 8)
                            {
                                Buffer.BlockCopy(validInputBytes, 0, outputData, validOutputLen, 8);
                                validOutputLen = validOutputLen + 8;
                                validInputLen = 0;
                            }
                        }
                        else
                        {
                            validInputLen = 0;
                        }
                    }
                    // outputData is sized to the worst case; only the records built from this read
                    // are kept.
                    Array.Resize(ref outputData, validOutputLen);
                    uint[] outputBytesU32 = _Construct_NOA_Data(outputData);
                    if (_saveCapturedData)
                    {
                        // Here the capture stream receives the extracted payload records, 8 bytes
                        // each, not the raw chunk.
                        _captureFileStream.Write(outputData, 0, outputData.Length);
                    }
                    if (_bFileMode)
                    {
                        for (int i = 0; i < outputBytesU32.Length; i++)
                        {
                            byte[] bytes = BitConverter.GetBytes(outputBytesU32[i]);
                            Array.Reverse(bytes);
                            _fileStream.Write(bytes, 0, bytes.Length);
                        }
                    }    

                    _WriteOutputDataStream(outputBytesU32, outputBytesU32.Length); 
                    // A limit of 0 disables this check, and the file is read to its end.
                    if (_collectionLimit > 0 && _processorStatus.CollectedBytes >= _collectionLimit)
                    {
                        break;
                    }
                    validOutputLen = 0;
                } while (inputData.Length != 0 && !_stopProcessing);
 
                // A stop request is seen by the loop condition only after the current chunk has
                // been fully sent.
                if (_stopProcessing)
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                else if ((_collectionLimit == 0) || (_processorStatus.CollectedBytes < _collectionLimit))
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                else
                    _processorStatus.SetCollectionStatusError(string.Format("MAX Collection limit reached for protocol : {0}", _traceProtocol));

                _PublishEvent();

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("OfflineTraceThread :: Processed bytes from offline file: {0}",_outputStream.DataAvailableSize));
                    _logger.Info(string.Format("OfflineTraceThread :: Completed processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                return;
            }
            catch (DataStreamException e)
            {
                string errMsg = string.Format("ProcessOfflineTraceThread: Encounteret dataStream Exception :: {0}", e);
                _processorStatus.SetCollectionStatusError(errMsg );
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error(errMsg,e);
                return;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString(), ex);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                    _logger.Error(errMsg, ex);
                return;
            }
            finally
            {
                if (_saveCapturedData) _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                _CleanUp();
            }
        }
        
         /// <summary>
         /// Expands each 8-byte record into three words: a zero word, then the record's bytes
         /// copied unchanged into the next two words in machine byte order. The input length is
         /// floored to a multiple of 8; for example, 20 bytes give two records and six words, and
         /// the last 4 bytes are ignored.
         /// </summary>
         private uint[] _Construct_NOA_Data(byte[] validByteArray)
         {
             int numElements = validByteArray.Length / 8;
             uint[] outputU32 = new uint[numElements * 3];
             int validByteIndex = 0;
             int outputU32Index = 0;
             for (int v = 0; v < numElements; v++)
             {
                 outputU32[outputU32Index] = 0;
                 Buffer.BlockCopy(validByteArray, validByteIndex, outputU32, (outputU32Index + 1) * 4, 8);
                 validByteIndex = validByteIndex + 8;
                 outputU32Index = outputU32Index + 3;
             }
             return outputU32;
         }
 
         /// <summary>
         /// Byte 0 of the group must equal _nextHeaderdata and byte 2 must equal (_nextHeaderdata %
         /// 128) + 0x10; the expectation then advances to (x % 128) + 0x20. Starting at 0x10 this
         /// gives pairs 10/20, 30/40, 50/60 and 70/80, after which 0x90 is expected. A 0x10 header,
         /// or a failure on the previous call, restarts the sequence at 0x10. The caller keeps
         /// headerIndex + 3 inside the array.
         /// </summary>
         private bool ValidateHeader(byte[] headerBytes, int headerIndex)
         {
            if (!_isSequencevalid || headerBytes[headerIndex] == 0x10)
            {
                _nextHeaderdata = 0x10;
                _isSequencevalid = true;
            }
            if (headerBytes[headerIndex] != _nextHeaderdata || (headerBytes[headerIndex + 2] != ((_nextHeaderdata % 128) + 0x10)))
                _isSequencevalid = false;
            _nextHeaderdata = Convert.ToByte((_nextHeaderdata % 128) + 0x20);
            return _isSequencevalid;
        }

        #endregion
    }
}
