/*
 * Base class for processors that collect trace data held in target memory, whose layout is
 * described for the IOT, MOTDATA and PSMI protocols. The constructor builds an
 * IOT_MOT_MemoryDetails from the service registry, trace protocol and configuration manager. That
 * object supplies the buffer addresses, sizes and wrap state that _ProcessCircularBuffer uses to
 * unwrap a memory dump held in _fileStream into output order. The offline path reads an input file
 * in blocks sized by the WriteCombiningBufferLen setting, can copy them to the capture file, and
 * forwards them as DWORD arrays. Each status change is published once for each node in
 * _DeviceNodeList.
 */
using Intel.DAL.Common.Utils;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.Trace.Private.ServiceConfig;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.TargetTopology;
using Intel.Composite.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using log4net;
using Intel.DAL.Services.Trace.Utils;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    internal abstract class TgtMemoryTraceProcessor : GenericTraceProcessor, ITraceProcessor
    {
        /// <summary>
        /// Chunk size in bytes for each read in _ProcessCircularBuffer, and the size of its chunk
        /// buffer.
        /// </summary>
        protected const int COLLECTED_LIMIT = 1024;
        protected List<uint> _outputData = null;
        protected IOT_MOT_MemoryDetails _tgtMemDetails = null;
        private const int SIZE_BYTES_HEADER_PLUS_PAYLOAD = 1; // MIPI packet consisting 1 byte Header + 1-18 payload

        // Maximum UINT to read for dump file collection
        private const int MAX_UINT_TO_READ = 16;
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(TgtMemoryTraceProcessor));

        public TgtMemoryTraceProcessor()
        {
        }

        public TgtMemoryTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager, ILog logger)
            : base(deviceNode, sessionManager, logger)
        {
            // Memory details are built only by this constructor; the parameterless one leaves
            // _tgtMemDetails null here, so _ProcessCircularBuffer needs an instance created
            // through this constructor.
            _tgtMemDetails = new IOT_MOT_MemoryDetails(_serviceRegistry, _traceProtocol, sessionManager.ConfigurationManager);
        }

        /// <summary>
        /// Publishes one status event for each device node, all carrying the same status and the
        /// same collected and remaining byte counts; with an empty node list nothing is published.
        /// </summary>
        protected override void _PublishEvent()
        {
            foreach (LNode node in _DeviceNodeList)
            {
                TraceCollectionStatus tracecollectionevent = new TraceCollectionStatus(_sessionManager, node, _processorStatus.CollectionStatus, null, null, _processorStatus.CollectedBytes, _processorStatus.RemainingBytes);
                _statusEvent.Publish(tracecollectionevent);
            }
        }

        /// <summary>
        /// Offline collection from _fileReader that ends with the output stream marked done and the
        /// reader closed; failures become an error status, and _CleanUp runs on every exit.
        /// </summary>
        protected override void _ProcessOfflineTraceThread()
        {
            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("Started Processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                // Retrieve Config arguments for TCTMode & Write Buffer Length
                int tCTMode = Convert.ToInt16(_traceServiceConfiguration.GetServiceConfig("WriteCombiningMode"));
                // Block size in bytes read per iteration; the same setting also sizes
                // _outputBuffer, counted in uints.
                int tCTBufferLen = Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("WriteCombiningBufferLen"));
                _outputBuffer = new uint[Convert.ToInt32(_traceServiceConfiguration.GetServiceConfig("WriteCombiningBufferLen"))];

                // The counters start from the file length and move together, so collected plus
                // remaining always equals the file length.
                _processorStatus.RemainingBytes = _fileReader.Length; //size will be given in bytes
                _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                _PublishEvent();
                byte[] dataBuffer;
                uint bytesWrittenToCaptureFile = 0;

                do
                {
                    //read TCTBuffLen bytes from the file
                    dataBuffer = _fileReader.ReadBytes(tCTBufferLen);
                    // An empty read marks the end of the file and leaves the loop before any
                    // counter or output change.
                    if (dataBuffer.Length == 0)
                    {
                        break;
                    }
                    _processorStatus.CollectedBytes += dataBuffer.Length;
                    _processorStatus.RemainingBytes -= dataBuffer.Length;

                    if (_saveCapturedData)
                    {
                        // Raw block bytes go to the capture file, and bytesWrittenToCaptureFile
                        // keeps its running total across blocks because it is passed by ref.
                        _WriteToCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD, dataBuffer, ref bytesWrittenToCaptureFile);
                    }
                    // Rounds up to whole DWORDs: a 1000-byte block gives 250 uints, and a
                    // 1001-byte block gives 251, the last of them zero-padded.
                    int uintNumTobeRead = dataBuffer.Length / sizeof(uint);
                    if ((dataBuffer.Length % sizeof(uint)) != 0)
                    {
                        uintNumTobeRead += 1;
                    }
                    uint[] offlineDataBuffer = new uint[uintNumTobeRead];

                    // Copy to uint array for sending
                    Buffer.BlockCopy(dataBuffer, 0, offlineDataBuffer, 0, dataBuffer.Length);
                    _WriteOutputDataStream(offlineDataBuffer, offlineDataBuffer.Length);

                } while (dataBuffer.Length != 0 && !_stopProcessing);

                // Called whether the loop ended by a stop or at end of file.
                _outputStream.DoneWriting(); //setting the eof flag to true.

                // The reader is closed and set to null here; on an exception these steps and the
                // capture close are skipped, and only _CleanUp runs.
                if (_fileReader != null)
                {
                    _fileReader.Close();
                }
                _fileReader = null;

                _CloseCaptureFileStream(0);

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
                    _logger.Info(string.Format("Processed bytes from offline file: {0}", _outputStream.DataAvailableSize));
                    _logger.Info(string.Format("Completed processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }
                return;
            }
            catch (DataStreamException dse)
            {
                // Both catches put the exception text into the published status and return, and
                // the finally block still runs _CleanUp.
                string error = string.Format("_ProcessOfflineTraceThread: Encountered dataStream Exception :: {0}", dse);
                _processorStatus.SetCollectionStatusError(error);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(error, dse);
                }                
                return;
            }
            catch (Exception e)
            {
                string error = string.Format("Failed to collect offlineTrace for {0} using Channel {1} for protocol {2} : exception {3}",
                _deviceType, _traceChannel.ToString(), _traceProtocol.ToString(), e);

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
                _CleanUp();
            }
        }

        /// <summary>
        /// Unwraps the target ring buffer held in _fileStream. It first sends the bytes from
        /// startAddress up to dataEndIndex, then the bytes from 0 up to startAddress. Example:
        /// IOT wrapped with size 1000 and tail offset 300 gives 300..1000 first, then 0..300.
        /// </summary>
        protected void _ProcessCircularBuffer()
        {
            // check if we need to do any wrap around            
            uint dataEndIndex = 0;
            // Offsets are relative to the region's start address, so position 0 in _fileStream
            // corresponds to the start of the protocol's memory region.
            int startAddress = 0;
            // Any other protocol leaves both values at 0, so nothing is read or sent.
            switch (_traceProtocol)
            {
                case ETraceProtocolType.IOT:
                    {                        
                        if (_tgtMemDetails.IOTBufferWrap)
                        {
                            startAddress = (int)(_tgtMemDetails.IOTTailPointer - _tgtMemDetails.IOTStartAddr);
                            dataEndIndex = _tgtMemDetails.IOTMemorySize;
                        }
                        else
                        {
                            // Without wrap, the data runs from offset 0 to the tail; a tail offset
                            // of 300 reads 0..300 once, and the second pass reads nothing because
                            // startAddress is 0.
                            startAddress = 0;
                            dataEndIndex = (uint)(_tgtMemDetails.IOTTailPointer - _tgtMemDetails.IOTStartAddr);
                        }
                        break;
                    }

                case ETraceProtocolType.MOTDATA:
                    {
                        startAddress = 0;
                        // MOTDATA and PSMI are never treated as wrapped, so the whole range
                        // between their start and end addresses is read in a single pass.
                        dataEndIndex = (uint)(_tgtMemDetails.MOTEndAddr - _tgtMemDetails.MOTStartAddr);                        
                        break;
                    }

                case ETraceProtocolType.PSMI:
                    {
                        startAddress = 0;
                        dataEndIndex = (uint)(_tgtMemDetails.PSMIEndAddress - _tgtMemDetails.PSMIStartAddress);
                        break;
                    }
            }

            byte[] chunkBuffer = new byte[COLLECTED_LIMIT];
            // Local reference to the capture stream, which is written in unwrapped order and
            // closed at the end when saving.
            FileStream saveCapFileStream = _captureFileStream;
            _fileStream.Seek(startAddress, SeekOrigin.Begin);
            // Bytes for the first pass, read in chunks of at most COLLECTED_LIMIT; for example,
            // 2500 bytes are read as 1024, 1024 and 452.
            int bytesToRead = (int)dataEndIndex - startAddress;
            int numBytesRead = 0;
            while (bytesToRead > 0)
            {
                numBytesRead = _fileStream.Read(chunkBuffer, 0, bytesToRead > COLLECTED_LIMIT ? COLLECTED_LIMIT : bytesToRead);
                // A short file ends the pass early instead of looping, because Read returns 0 at
                // the end of the stream.
                if (numBytesRead == 0)
                {
                    break;
                }

                // Capture bytes are written in both offline and live mode; only the output stream
                // is skipped in offline mode.
                if (_saveCapturedData == true)
                {
                    saveCapFileStream.Write(chunkBuffer, 0, numBytesRead);
                }

                if (_bOfflineMode == false)
                {
                    // Rounds up to whole DWORDs, so a read that is not a multiple of 4 ends in a
                    // zero-padded uint.
                    uint[] retData = new uint[(numBytesRead + sizeof(uint) - 1) / sizeof(uint)];
                    Buffer.BlockCopy(chunkBuffer, 0, retData, 0, numBytesRead);

                    // Each chunk is forwarded on its own, so a 452-byte chunk becomes 113 DWORDs.
                    _WriteOutputDataStream(retData, retData.Length);
                }
                bytesToRead -= numBytesRead;
            };

            // The second pass sends the bytes before startAddress, so they follow the first pass
            // in both the output and the capture.
            _fileStream.Seek(0, SeekOrigin.Begin);
            bytesToRead = startAddress;
            while (bytesToRead > 0)
            {
                numBytesRead = _fileStream.Read(chunkBuffer, 0, bytesToRead > COLLECTED_LIMIT ? COLLECTED_LIMIT : bytesToRead);
                if (numBytesRead == 0)
                {
                    break;
                }

                if (_saveCapturedData == true)
                {
                    saveCapFileStream.Write(chunkBuffer, 0, numBytesRead);
                }

                if (_bOfflineMode == false)
                {
                    uint[] retData = new uint[(numBytesRead + sizeof(uint) - 1) / sizeof(uint)];
                    Buffer.BlockCopy(chunkBuffer, 0, retData, 0, numBytesRead);

                    _WriteOutputDataStream(retData, retData.Length);
                }
                bytesToRead -= numBytesRead;
            }

            // The capture stream is closed here, so callers must not expect _captureFileStream to
            // be writable after this method returns.
            if (_saveCapturedData == true && saveCapFileStream != null)
            {
                saveCapFileStream.Close();
            }
        }
    }
}
