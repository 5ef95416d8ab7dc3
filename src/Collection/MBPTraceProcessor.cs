/*
 * Turns a trace byte stream into 9-byte blocks (one header byte, eight payload bytes) and sends
 * each block to the session's output stream as three 32-bit words. Both worker threads first look
 * for the byte pair 0xDE 0xFA with _FindPDMStartIndex. They decode nothing before it, then pass
 * whole blocks to _Construct_AET_Data and carry any partial block into the next read. The live
 * thread decodes buffers as they arrive, unless offline mode or continuous circular-buffer mode is
 * set; in continuous mode it only fills the capture file and decodes that file after the stream
 * ends. Both threads end by setting and publishing STOPPED, COMPLETED or an error status.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Intel.DAL.Builders;
using Intel.DAL.Services.TargetTopology;
using log4net;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Log;
using Intel.DAL.Services.Trace.Protocol;
using Intel.DAL.Services.Trace.ServiceConfiguration;

namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Reuses the base class's streams, status object and flags; this class supplies the block
    /// framing and the two worker loops.
    /// </summary>
    public class MBPTraceProcessor : GenericTraceProcessor, ITraceProcessor
    {
        /// <summary>
        /// Class-wide logger, separate from the per-device "Trace.&lt;device&gt;.Collection" logger
        /// the constructor passes to the base class.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MBPTraceProcessor));

        /// <summary>
        /// Block layout used by every loop here. One header byte and eight payload bytes make a
        /// 9-byte block, and each block is decoded into 3 output words.
        /// </summary>
        private const int SIZE_BYTES_HEADER = 1;
        private const int SIZE_WORDS_PER_BLOCK = 3;
        private const int SIZE_BYTES_PAYLOAD = 8;
        private const int SIZE_BYTES_HEADER_PLUS_PAYLOAD = 9;

        /// <summary>
        /// Kept private so instances are only built with a device node and a session manager.
        /// </summary>
        private MBPTraceProcessor() { }

        #region Construction ==================================================

        /// <summary>Initializes a new instance of the <see cref="MBPTraceProcessor"/> class.
        /// </summary>
        /// <param name="deviceNode">The device node.</param>
        /// <param name="sessionManager">The session manager.</param>
        public MBPTraceProcessor(LNode deviceNode, TraceSessionManager sessionManager) :
            base(deviceNode, sessionManager, LogManager.GetLogger("TraceUser", "Trace." + deviceNode.Name + ".Collection"))
        {
        }

        #endregion

        /// <summary>
        /// Scans bytes 0 to length-1 for 0xFA right after 0xDE and returns the index two before the
        /// 0xFA, which is the byte just ahead of 0xDE. Returns -1 if the pair is not found.
        /// Example: with DE at 7 and FA at 8, the result is 6. prevByte starts at 0 on each call,
        /// so the search only sees pairs that lie inside the given range.
        /// </summary>
        private int _FindPDMStartIndex(byte[] byteArray, int length)
        {
            int ctr = 0;
            byte prevByte = 0;
            int PDMStartIndex = -1;
            for (; ctr < length; ctr++)
            {
                if (byteArray[ctr] == 0xFA && prevByte == 0xDE)
                {
                    PDMStartIndex = ctr - 2;
                    break;
                }
                prevByte = byteArray[ctr];
            }
            return PDMStartIndex;
        }

        /// <summary>Thread worker method that collects trace from the trace source
        /// and writes to the outputStream.
        /// </summary>
        protected override void _ProcessLiveTraceThread()
        {
            try
            {
                // Once this is true, every later buffer skips the marker search and is joined to
                // the previous leftover bytes.
                bool fadeFound = false;
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(String.Format("LiveTraceThread :: Started Processing LiveTrace for {0} using Channel {1} for protocol {2}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString()));
                }


                // Cleared before the loop; at the end, a receipt that is still running or queued
                // is cancelled before the status becomes COMPLETED.
                _executionReceipt = null;
                
                bool firstBuffer = true;
                byte[] leftoverBytes = new byte[0];
                int PDMStartIndex = 0;
                uint captureCounter = 0;
                // Bytes written to the capture file before the marker's block.
                long captureStart = 0;

                while (!_dataStream.IsEndOfStream)
                {
                    // A normal stop lets the loop keep draining the stream. Only ForceStop leaves
                    // at once.
                    if (_stopProcessing && _stopProcessingMode == ECollectionStopMode.ForceStop) break;

                    uint[] buffer = _dataStream != null ? _dataStream.Read() : null;
                    if (buffer != null)
                    {
                        if (firstBuffer)
                        {
                            firstBuffer = false;
                            // INPROGRESS is published only when the first non-null buffer arrives,
                            // not when the thread starts.
                            _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                            _PublishEvent();
                        }
                        // Reverse each DW byte order
                        _ReverseDWBytes(buffer);
                        // Counts raw bytes received, including bytes before the marker. The
                        // collection limit and the final "no marker" check both use this count.
                        _processorStatus.CollectedBytes += (buffer.Length*4);
                        byte[] buf = null;
                        if (!fadeFound)
                        {
                            buf = new byte[buffer.Length * 4];
                            Buffer.BlockCopy(buffer, 0, buf, 0, buf.Length);
                            // Until the marker appears, whole buffers are only written to the
                            // capture file and skipped. In the buffer where it is found, the bytes
                            // before the returned index are written the same way, and the buffer
                            // goes on from that index.
                            PDMStartIndex = _FindPDMStartIndex(buf, buf.Length);
                            if (PDMStartIndex >= 0)
                            {
                                fadeFound = true;
                                if (_saveCapturedData)
                                {
                                    _captureFileStream.Write(buf, 0, PDMStartIndex);
                                    captureStart += PDMStartIndex;
                                }
                                // From here buf starts exactly at the marker's block, so
                                // PDMStartIndex is reset to 0 and the block arithmetic below
                                // always starts at offset 0.
                                byte[] fromMarker = new byte[buf.Length - PDMStartIndex];
                                Buffer.BlockCopy(buf, PDMStartIndex, fromMarker, 0, fromMarker.Length);
                                buf = fromMarker;
                                PDMStartIndex = 0;
                            }
                            else
                            {
                                if (_saveCapturedData)
                                {
                                    _captureFileStream.Write(buf, 0, buf.Length);
                                    captureStart += buf.Length;
                                }
                                continue;
                            }
                        }
                        else
                        {
                            // After the marker, the bytes carried from the last buffer go first,
                            // so a block split across two reads is put back together before
                            // decoding.
                            buf  = new byte[buffer.Length * 4 + leftoverBytes.Length];
                            leftoverBytes.CopyTo(buf,0);
                            Buffer.BlockCopy(buffer, 0, buf, leftoverBytes.Length, buf.Length - leftoverBytes.Length);
                            PDMStartIndex = 0;
                        }
                        // The buffer starts on a block edge. Example: a 100-byte buffer leaves 1
                        // byte to carry over.
                        int remainder = buf.Length % SIZE_BYTES_HEADER_PLUS_PAYLOAD ;
                        leftoverBytes = new byte[remainder];
                        // The carried tail stays in buf as well. _Construct_AET_Data decodes only
                        // whole blocks, so these bytes are decoded once, at the front of the next
                        // buffer.
                        Buffer.BlockCopy(buf, buf.Length-remainder, leftoverBytes, 0, remainder);
                        if (_saveCapturedData)
                        {
                            // captureCounter is passed by reference, so its value lasts from one
                            // buffer to the next.
                            _WriteToCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD, buf, ref captureCounter);
                        }

                        // In continuous mode nothing is decoded here; decoding waits for the
                        // capture file after the stream ends.
                        if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS)
                        {
                            if (!_bOfflineMode)
                            {
                                uint[] uintArr = _Construct_AET_Data(buf, PDMStartIndex, buf.Length);
                                if (_bFileMode)
                                {                                    
                                    //Write into file
                                    for (int ctr = 0; ctr < uintArr.Length; ctr++)
                                    {
                                        // BitConverter gives the machine's byte order. The reverse
                                        // writes each word with its bytes swapped, which is
                                        // big-endian on a little-endian machine.
                                        byte[] tempArr = BitConverter.GetBytes(uintArr[ctr]);
                                        Array.Reverse(tempArr);
                                        _fileStream.Write(tempArr, 0, tempArr.Length);
                                    }
                                }
                                _WriteOutputDataStream(uintArr, uintArr.Length);
                            }
                        }

                        // The byte limit applies only outside continuous mode, so a continuous
                        // capture runs until the stream ends or a forced stop.
                        if ((_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS) && (_processorStatus.CollectedBytes >= _collectionLimit ) )
                        {
                            break;
                        }
                    }
                }

                if (_saveCapturedData)
                {
                    // A rotated capture file keeps only whole blocks from the marker's block on.
                    if (File.Exists(_captureFileName + "_1.bin"))
                    {
                        // Seeking past pre-marker bytes makes sense only in an unrotated file, so
                        // a rotated capture is read from its start.
                        captureStart = 0;
                    }
                    _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                }
                // Post-collection mode decodes the closed capture file in fixed blocks from the
                // marker's block on. 110592 is 9 × 12288, so each full block splits evenly into
                // 9-byte blocks.
                if(_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
                {
                    int data_block_size = 110592;
                    byte[] buffer = new byte[data_block_size];
                    // This reopens the capture file closed just above and skips captureStart
                    // bytes, so decoding starts at the marker's block.
                    _captureFileStream = new FileStream(_captureFileName,FileMode.Open, FileAccess.Read);
                    _captureFileStream.Seek(captureStart, SeekOrigin.Begin);
                    do 
                    {
                        // The loop ends when a read returns 0 bytes or a stop is requested.
                        int read_count = _captureFileStream.Read(buffer, 0, buffer.Length);
                        if (read_count == 0)
                            break;
                        // Bytes past the last whole 9-byte block of a read are not decoded.
                        uint[] uintArr = _Construct_AET_Data(buffer, 0, read_count);
                        _WriteOutputDataStream(uintArr, uintArr.Length);
                    } while (buffer.Length != 0 && !_stopProcessing);
                }

                // A stop takes precedence, so a stopped session never reports the missing-marker
                // error.
                if (_stopProcessing )
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                }
                else if (_processorStatus.CollectedBytes > 0 && !fadeFound)
                {
                    string errMsg = "AET: Matching FADE not found throughout Collection";
                    _processorStatus.SetCollectionStatusError(errMsg);
                    _logger.Error(errMsg);
                }
                else
                {
                    if (_executionReceipt != null)
                    {
                        if (_executionReceipt.Status == EExecutionStatus.RUNNING || _executionReceipt.Status == EExecutionStatus.QUEUED)
                            _executionReceipt.CancelJob();
                    }
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                }

                _PublishEvent();
                if (_logger.IsInfoEnabled)
                {
                    _logger.InfoFormat(String.Format("LiveTraceThread :: Processed bytes from livestream: {0}", _outputStream.DataAvailableSize));
                    _logger.Info(String.Format("Completed Processing LiveTrace for {0} using Channel {1} for protocol {2}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString()));
                }
            }
            catch (Intel.DAL.Common.Utils.DataStreamException dsx)
            {
                // Each handler sets and publishes an error status, so observers are told even when
                // the loop fails partway.
                string errMsg = String.Format("_ProcessLiveTraceThread: Encountered dataStream Exception :: {0}", dsx);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, dsx);
                }
            }
            catch (DirectoryNotFoundException dirEx)
            {
                string errMsg = String.Format("_ProcessLiveTraceThread: Failed to find path to dump file: {0}", dirEx);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, dirEx);
                }
            }
            catch (UnauthorizedAccessException authEx)
            {
                string errMsg = String.Format("_ProcessLiveTraceThread: unauthorised acces to the given path: {0}", authEx);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(errMsg, authEx);
                }
            }
            catch (Exception ex)
            {
                String errMsg = String.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}", this._deviceType, this._traceChannel, this._traceProtocol, ex);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(errMsg, ex);
                }
            }
            finally
            {
                if (_saveCapturedData)
                {
                    // Runs on every path, including after the normal close above and after an
                    // exception.
                    _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                }
                _CleanUp();
            }
        }

        /// <summary>Thread worker method that reads trace from the saved file when offline
        /// and processes it by writing to the outputstream.
        /// </summary>
        protected override void _ProcessOfflineTraceThread()
        {
            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(String.Format("OfflineTraceThread :: Started Processing Offline trace for {0} using Channel {1} for protocol {2}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString()));
                }
                
                // The file length sets the starting byte count; each read then moves bytes from
                // RemainingBytes to CollectedBytes.
                _processorStatus.RemainingBytes = _fileReader.Length;
                _processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
                _PublishEvent();

                bool fadeFound = false;

                // The read buffer holds 14336 whole blocks (129024 bytes), so a full read with no
                // offset is a whole number of blocks.
                byte [] rbuf = new byte[SIZE_BYTES_HEADER_PLUS_PAYLOAD * 14336];
                int PdmStartIndex = 0;
                int count = 0;
                // Bytes after the last whole block of a read, kept at the front of rbuf.
                int carried = 0;

                do
                {
                    // Each read fills the space after the carried bytes, which sit at the front of
                    // rbuf.
                    count = _fileReader.Read(rbuf, carried, rbuf.Length - carried);
                    
                    _processorStatus.CollectedBytes += count;
                    _processorStatus.RemainingBytes -= count;

                    if (count == 0)
                    {
                        break;
                    }
                    if (_saveCapturedData)
                    {
                        // Only the newly read bytes go to the capture file. The carried bytes were
                        // already written by the previous read.
                        _captureFileStream.Write(rbuf, carried, count);
                    }
                    // From here count is the number of valid bytes in rbuf, carried bytes
                    // included.
                    count += carried;
                    if (!fadeFound)
                    {
                        PdmStartIndex = _FindPDMStartIndex(rbuf, count);
                        // Until the marker is found, carried stays 0, so the next read overwrites
                        // the whole buffer. A pair split across two reads is not matched.
                        if (PdmStartIndex < 0)
                            continue;
                        fadeFound = true;
                    }
                    // After the marker is found, later reads start with the carried bytes, so they
                    // are decoded from 0.
                    uint[] uintArr = _Construct_AET_Data(rbuf, PdmStartIndex, count);
                    if (_bFileMode)
                    {
                        //Write into file
                        for (int ctr = 0; ctr < uintArr.Length; ctr++)
                        {
                            byte[] tempArr = BitConverter.GetBytes(uintArr[ctr]);
                            Array.Reverse(tempArr);
                            _fileStream.Write(tempArr, 0, tempArr.Length);
                        }
                    }
                    _WriteOutputDataStream(uintArr, uintArr.Length);
                    // Example: a first read of 129024 bytes with the marker at 5 leaves 129019
                    // bytes, which is 14335 blocks plus 4 bytes. Those last 4 bytes are moved to
                    // the front.
                    carried = (count - PdmStartIndex) % SIZE_BYTES_HEADER_PLUS_PAYLOAD;
                    Buffer.BlockCopy(rbuf, count - carried, rbuf, 0, carried);
                    PdmStartIndex = 0;
                }
                while (!_stopProcessing);

                // The reader is closed and cleared here, before the status is set.
                if (_fileReader != null)
                {
                    _fileReader.Close();
                }
                _fileReader = null;

                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                }

                if (_stopProcessing)
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
                }
                else if (_processorStatus.CollectedBytes > 0 && !fadeFound)
                {
                    string errMsg = "AET: Matching FADE not found throughout Collection";
                    _processorStatus.SetCollectionStatusError(errMsg);
                    _logger.Error(errMsg);
                }
                else
                {
                    _processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
                }

                _PublishEvent();

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(String.Format("OfflineTraceThread :: Processed bytes from offline file: {0}", _outputStream.DataAvailableSize));
                    _logger.Info(String.Format("OfflineTraceThread :: Completed processing Offline trace for {0} using Channel {1} for protocol {2}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString()));
                }
            }
            catch (Intel.DAL.Common.Utils.DataStreamException dsx)
            {
                // This handler sets a fixed message; the exception details go only to the log.
                _processorStatus.SetCollectionStatusError("Encountered failure while doing offline Trace collection");
                _PublishEvent();

                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(String.Format("_ProcessOfflineTraceThread: Encounteret dataStream Exception :: {0}", dsx), dsx);
                }
            }
            catch (Exception ex)
            {
                string errMsg = String.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}", this._deviceType, this._traceChannel.ToString(), this._traceProtocol.ToString(), ex);
                _processorStatus.SetCollectionStatusError(errMsg);
                _PublishEvent();

                if (_logger.IsErrorEnabled)
                {                    
                    _logger.Error(errMsg, ex);
                }
            }
            finally
            {
                if (_saveCapturedData)
                {
                    _CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
                }
                _CleanUp();
            }
        }

        /// <summary>
        /// Decodes (length - startIndex) / 9 whole blocks starting at startIndex into three words
        /// each. Word 0 holds the header's low 5 bits. Words 1 and 2 receive the 8 payload bytes as
        /// they lie in the array. Example: startIndex 2 and length 31 leave 29 bytes, which give 3
        /// blocks and 9 words. The last 2 bytes are ignored.
        /// </summary>
        private uint[] _Construct_AET_Data(byte[] byteArray, int startIndex, int length)
        {
            int blocks = (length - startIndex) / SIZE_BYTES_HEADER_PLUS_PAYLOAD;
            uint[] ret_arr = new uint[((length - startIndex) / SIZE_BYTES_HEADER_PLUS_PAYLOAD) * SIZE_WORDS_PER_BLOCK];
            int indexIn = startIndex;
            int indexOut = 0;

            for (int ctr = 0; ctr < blocks; ctr++)
            {
                if (_headerValidationEnabled)
                {
                    // The validator is pointed at this block's header byte before it is validated,
                    // so that byte is the one checked.
                    _headerValidator.Initialize(byteArray, indexIn);
                    _headerValidator.ValidateHeader();
                }

                ret_arr[indexOut] = (uint)(byteArray[indexIn] & 0x1F);

                // The destination offset is in bytes: (indexOut + 1) * 4 puts the payload right
                // after the header word.
                Buffer.BlockCopy(byteArray, indexIn + SIZE_BYTES_HEADER, ret_arr, (indexOut + SIZE_BYTES_HEADER) * 4, SIZE_BYTES_PAYLOAD);

                indexIn += SIZE_BYTES_HEADER_PLUS_PAYLOAD;
                indexOut += SIZE_WORDS_PER_BLOCK;
            }

            return ret_arr;
        }
    }
}
