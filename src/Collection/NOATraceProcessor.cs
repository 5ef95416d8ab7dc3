using System;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.Trace.Log;
using Intel.DAL.Services.Trace.ServiceConfiguration;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Common.Utils;


namespace Intel.DAL.Services.Trace.Private.Collection
{
	/// <summary>
	/// Generic trace processor. Should be able to handle any trace chain without requiring modifications. 
	/// </summary>
	public class NOATraceProcessor : GenericTraceProcessor, ITraceProcessor
	{
		#region Constants

		// SIZE_BYTES_HEADER = (NO_OF_BITS(sourceId)+ BITS_PER_BYTE -1)/BITS_PER_BYTE;
		// SIZE_BYTES_PLUS_FENCE = SIZE_BYTES_HEADER + FILLER_COUNT;
		// SIZE_BYTES_PAYLOAD = SIZE_BYTES_HEADER_PLUS_PAYLOAD - SIZE_BYTES_HEADER;
		// SIZE_BYTES_HEADER_PLUS_PAYLOAD = (NO_OF_BITS(sourceId) + NO_OF_BITS(Data))/BITS_PER_BYTE;

		private const int SIZE_BYTES_HEADER = 2;
		/// <summary>
		/// Bytes in a header plus the filler byte after it; nothing in this file reads it.
		/// </summary>
		private const int SIZE_BYTES_PLUS_FENCE = 3;
		private const int SIZE_BYTES_PAYLOAD = 8;
		/// <summary>
		/// One packet on the wire: a 2-byte header followed by an 8-byte payload. The stream is cut
		/// into packets of this size.
		/// </summary>
		private const int SIZE_BYTES_HEADER_PLUS_PAYLOAD = 10;

		/// <summary>
		/// Nothing in this file reads this value.
		/// </summary>
		private const int SIZE_BYTES_HALF_CACHELINE	= 32;
		#endregion

		private static readonly ILog _logger = LogManager.GetLogger(typeof(NOATraceProcessor));

		/// <summary>
		/// Constructor
		/// </summary>
		public NOATraceProcessor()
			: base()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="deviceNode">The node for the ip to be handled by this Processor</param>
		/// <param name="sessionManager">The session manager</param>
		public NOATraceProcessor(LNode deviceNode, TraceSessionManager sessionManager)
			: base(deviceNode, sessionManager, LogManager.GetLogger("TraceUser", "Trace." + deviceNode.Name + ".Collection")) 
		{
		}

		/// <summary>
		/// Processes live trace on seperate thread - if data on lib buffer to process
		/// </summary>
		protected override void _ProcessLiveTraceThread()
		{
			try
			{
                //added for user logging
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info(string.Format("LiveTraceThread :: Started Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
                }

                if (_userlogger.IsInfoEnabled)
                {
                    _userlogger.InfoFormat("Status for Package :\n{0}  ", _processorStatus.ToString());
                }

				_executionReceipt = null;

				bool firstPacket = true;

				// Carries the bytes left after the last whole 10-byte packet in one read into the
				// next read, so packets that straddle reads stay whole. It starts empty so the
				// first copy moves nothing.
				byte[] leftoverByteArray = new byte[0];
                
				uint bytesWrittenToCaptureFile = 0;

				while (!_dataStream.IsEndOfStream)
				{
					if (_stopProcessing && _stopProcessingMode == ECollectionStopMode.ForceStop) break;

					uint[] uintArray = _dataStream != null ? _dataStream.Read() : null;

					if (uintArray != null)
					{
						if (firstPacket)
						{
							firstPacket = false;
							_processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
							if (_userlogger.IsInfoEnabled)
							{
								_userlogger.InfoFormat("Status for Package :\n{0}  ", _processorStatus.ToString());
							}
							_PublishEvent();
						}

						// Swaps the byte order of each 32-bit word before the words are laid out
						// as bytes. The per-packet reversal below relies on this order.
						_ReverseDWBytes(uintArray);

						// Counts raw bytes read (4 per word), leftovers included, and this is what
						// the collection limit is checked against.
						_processorStatus.CollectedBytes += uintArray.Length * 4;

						byte[] byteArray = new byte[uintArray.Length * 4 + leftoverByteArray.Length];

						//Copy bytes from previous run, if any, to the beginning of byteArray
						Buffer.BlockCopy(leftoverByteArray, 0, byteArray, 0, leftoverByteArray.Length);

						//Copy current bytes
						Buffer.BlockCopy(uintArray, 0, byteArray, leftoverByteArray.Length, byteArray.Length - leftoverByteArray.Length);

						//Get bytes which are not sufficient enough to form one complete Payload on byteArray.
						int numberOfByteLeftoverOnByteArray = byteArray.Length % SIZE_BYTES_HEADER_PLUS_PAYLOAD;

						//Copy leftover bytes (bytes which are not sufficient enough to form one complete Payload on byteArray) to leftoverByteArray
						leftoverByteArray = new byte[numberOfByteLeftoverOnByteArray];
						// Example: 3 leftover bytes plus 8 words gives 35 bytes, which is 3
						// packets (30 bytes) and 5 new leftover bytes. Those 5 bytes are still in
						// byteArray, and later steps here pass the full length.
						Buffer.BlockCopy(byteArray, byteArray.Length - numberOfByteLeftoverOnByteArray, leftoverByteArray, 0, numberOfByteLeftoverOnByteArray);


						//Reverse the byte array for each packet - hence each Header (first 2 bytes) and Payload (next 8 bytes) 
						for (int i = 0; i < byteArray.Length - numberOfByteLeftoverOnByteArray; i += SIZE_BYTES_HEADER_PLUS_PAYLOAD)
						{
							// Header and payload are reversed separately, so the header reads as a
							// little-endian source ID and the payload as two little-endian words.
							Array.Reverse(byteArray, i, SIZE_BYTES_HEADER);
							Array.Reverse(byteArray, i + SIZE_BYTES_HEADER, SIZE_BYTES_PAYLOAD);
						}

						if (_saveCapturedData)
						{
							// The capture file gets the bytes after the per-packet reversal.
							_WriteToCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD, byteArray, ref bytesWrittenToCaptureFile);	// write a full payload
						}

						// In CIRCULAR_BUFFER_MODE_CONTINUOUS mode nothing is decoded live. Decoding happens from the
						// capture file once collection ends.
						if (_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
						{
							uint[] outputUintArray;

							_Construct_NOA_Data(byteArray, byteArray.Length, out outputUintArray);
							//Write binary packets to outout data stream
							_WriteOutputDataStream(outputUintArray, outputUintArray.Length);
						}

						// The limit only ends collection when not in CIRCULAR_BUFFER_MODE_CONTINUOUS mode. In that
						// mode reading goes on until the stream ends or a stop request comes.
						if ((_eCircularBufferMode != ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS) && (_processorStatus.CollectedBytes >= _collectionLimit))
						{
							break;
						}
					}
				}

				if (_saveCapturedData)
				{
					// The capture file is closed here so the post-processing step below can open
					// it for reading. The finally block closes it again.
					_CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
				}

				// Read captured data and post process, only in case of save and stop mode!
				if (_eCircularBufferMode == ECircularBufferMode.CIRCULAR_BUFFER_MODE_CONTINUOUS && !_bOfflineMode)
				{
					#region POST_PROCESSING
					uint[] data;
					// 122880 is a multiple of 10, so every full read holds only whole packets. A
					// short final read drops any trailing partial packet in the decoder.
					byte[] buffer = new byte[122880];
					int read = 0;

					_captureFileStream = new FileStream(_captureFileName, FileMode.Open, FileAccess.Read);

					do
					{
						read = _captureFileStream.Read(buffer, 0, buffer.Length);
						if (read == 0) break;
						_Construct_NOA_Data(buffer, read, out data);
						_WriteOutputDataStream(data, data.Length);
					} while ((buffer.Length != 0) && (!_stopProcessing));
					#endregion

				}

				#region Capture Done
				if (_stopProcessing)
				{ 
					_processorStatus.SetCollectionStatusNoError(ETraceStatus.STOPPED);
				}
				else
				{
					if (_executionReceipt != null)
					{
						// A job still RUNNING or QUEUED at normal completion gets cancelled.
						// Nothing in this method assigns the receipt after it is cleared above.
						if(_executionReceipt.Status == EExecutionStatus.RUNNING
								|| _executionReceipt.Status == EExecutionStatus.QUEUED)
						{
							_executionReceipt.CancelJob();
						}
					}

					_processorStatus.SetCollectionStatusNoError(ETraceStatus.COMPLETED);
				}
				_PublishEvent();
				if (_userlogger.IsInfoEnabled)
				{
					_userlogger.InfoFormat("Status for Package :\n{0}  ", _processorStatus.ToString());
				}
				if (_logger.IsInfoEnabled)
				{
					_logger.InfoFormat(string.Format("LiveTraceThread :: Processed bytes from livestream: {0}", _outputStream.DataAvailableSize));

                    _logger.Info(string.Format("Completed Processing LiveTrace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
				}

				#endregion
			}
			catch (DataStreamException e)
			{
				string errorText = string.Format("ProcessLiveTraceThread: Encountered dataStream Exception :: {0}", e);
				_processorStatus.SetCollectionStatusError(errorText);
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error(errorText, e);
				}
			}
			catch (DirectoryNotFoundException e)
			{
				_processorStatus.SetCollectionStatusError("ProcessLiveTraceThread: Failed to find path to dump file");
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error("ProcessLiveTraceThread: Failed to find path to dump file", e);
				}
			}
			catch (UnauthorizedAccessException e)
			{
				_processorStatus.SetCollectionStatusError("ProcessLiveTraceThread: unauthorised acces to the given path");
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error("ProcessLiveTraceThread: unauthorised acces to the given path", e);
				}
			}
			catch (Exception ex)
			{
				string error = string.Format("Failed to collect LiveTrace for {0} using Channel {1} for protocol {2} - Exception: {3}", _deviceType, _traceChannel, _traceProtocol, ex);
				_processorStatus.SetCollectionStatusError(error);
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error(error, ex);
				}
			}
			finally
			{
				if (_userlogger.IsInfoEnabled)
				{
					_userlogger.InfoFormat("Status for Package :\n{0}  ", _processorStatus.ToString());
				}

				if (_saveCapturedData)
				{
					_CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
				}

				// Runs on every exit path: success, break, or any caught exception.
				_CleanUp();
			}
		}
		/// <summary>
		/// Processes offline data on seperate thread
		/// </summary>
		protected override void _ProcessOfflineTraceThread()
		{
			try
			{
				if (_logger.IsInfoEnabled)
				{
                    _logger.Info(string.Format("OfflineTraceThread :: Started Processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
				}

				// RemainingBytes starts at the file length and goes down by each read. It reaches
				// zero only if the whole file is read.
				_processorStatus.RemainingBytes = _fileReader.Length;
				_processorStatus.SetCollectionStatusNoError(ETraceStatus.INPROGRESS);
				_PublishEvent();

				byte[] buffer = new byte[122880];

				int read = 0;

				do
				{
					read = _fileReader.Read(buffer, 0, buffer.Length);

					if (_saveCapturedData)
					{
						// The capture copy gets the raw file bytes before decoding, including any
						// trailing partial packet.
						_captureFileStream.Write(buffer, 0, read);
					}

					_processorStatus.CollectedBytes += read;
					_processorStatus.RemainingBytes -= read;

					if (read == 0)
					{
						// Counters were already updated above, but adding 0 leaves them unchanged.
						break; // either file is empty or we read complete file
					}

					uint[] outputUintArray;
					// Each 122880-byte read holds exactly 12288 packets, so no packet is split
					// across reads unless a short read happens mid-file.
					_Construct_NOA_Data(buffer, read, out outputUintArray);

					if (_bFileMode)
					{
						for (int i = 0; i < outputUintArray.Length; i++)
						{
							byte[] bytesToWrite = BitConverter.GetBytes(outputUintArray[i]);
							// File mode writes each output word in big-endian byte order.
							Array.Reverse(bytesToWrite);
							_fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);
						}
					}


					_WriteOutputDataStream(outputUintArray, outputUintArray.Length);

				} while ((buffer.Length != 0) && (!_stopProcessing));

				if (_fileReader != null)
				{
					_fileReader.Close();
				}

				_fileReader = null;

				if (_saveCapturedData)
				{
					_CloseCaptureFileStream(SIZE_BYTES_HEADER_PLUS_PAYLOAD);
				}

				// Tells readers that no more output will come. This is reached only on a normal
				// finish, not after an exception.
				_outputStream.DoneWriting();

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

                    _logger.Info(string.Format("OfflineTraceThread :: Completed processing Offline trace for {0} using Channel {1} for protocol {2}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString()));
				}
			}
			catch (DataStreamException e)
			{
				string errorText = string.Format("ProcessOfflineTraceThread: Encounteret dataStream Exception :: {0}", e);
				_processorStatus.SetCollectionStatusError(errorText);
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error(errorText, e);
				}
			}
			catch (Exception ex)
			{
				string error = string.Format("Failed to collect Offline Trace for {0} using Channel {1} for protocol {2} - Exception: {3}", _deviceType, _traceChannel.ToString(), _traceProtocol.ToString(), ex);
				_processorStatus.SetCollectionStatusError(error);
				_PublishEvent();
				if (_logger.IsErrorEnabled)
				{
					_logger.Error(error, ex);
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
		/// Decodes each whole 10-byte packet into 3 uints: the source ID, then two payload words.
		/// Bytes past the last whole packet are ignored, and an empty input gives an empty array.
		/// </summary>
		private void _Construct_NOA_Data(byte[] byteArray, int length, out uint[] uint_outputData)
		{
			int packetCount = length / SIZE_BYTES_HEADER_PLUS_PAYLOAD;
			uint_outputData = new uint[(length / SIZE_BYTES_HEADER_PLUS_PAYLOAD) * 3]; // 1 source ID, until 8 bytes
			//each array element of OutputData package has 4 bytes of data.
			//Each packet has 2 bytes of SourceID and 8 bytes of data.
			//where source ID goes to one array element and data goes to the next two array elements.

			int byteArrayIndex = 0;
			int outAddressIndex = 0;

			for (int i = 0; i < packetCount; i++)
			{
				if (_headerValidationEnabled)
				{
					// The validator is given the packet offset, so it reads the first header byte
					// of each packet.
					_headerValidator.Initialize(byteArray, byteArrayIndex);
					_headerValidator.ValidateHeader();
				}

				// Only 2 bytes are copied into a freshly zeroed uint, so the top 16 bits are
				// always zero before the shift.
				Buffer.BlockCopy(byteArray, byteArrayIndex, uint_outputData, outAddressIndex * 4, SIZE_BYTES_HEADER); //Source ID
				uint_outputData[outAddressIndex] = (uint_outputData[outAddressIndex] >> _sourceId_Startbit);
				uint_outputData[outAddressIndex] = (uint_outputData[outAddressIndex] & _sourceId_Mask);
				// Example: header 0x1234 with startbit 4, mask 0xFF and offset 0x100 gives (0x1234
				// >> 4) & 0xFF = 0x23, and 0x23 + 0x100 = 0x123.
				uint_outputData[outAddressIndex] = (uint_outputData[outAddressIndex] + _sourceId_Offset);
				Buffer.BlockCopy(byteArray, byteArrayIndex + SIZE_BYTES_HEADER, uint_outputData, (outAddressIndex + 1) * 4, SIZE_BYTES_PAYLOAD); //Data

				byteArrayIndex += SIZE_BYTES_HEADER_PLUS_PAYLOAD;
				outAddressIndex += 3; //one uint for the Source ID and two uints for the 8 bytes of Data.
			}
		}
	}
}
