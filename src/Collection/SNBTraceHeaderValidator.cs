using System;
using System.Linq;
using Intel.DAL.Services.Trace.Log;
using log4net;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.Trace.Private.Collection
{
	/// <summary>
	/// Implementation of header error handling specific to SNB traces (hardware error checking).
	/// Checks for hardware specific error events, such as Gray Code errors.
	/// </summary>
	public class SNBTraceHeaderValidator : ITraceHeaderValidator
	{
		#region Members
		private static readonly ILog _logger = LogManager.GetLogger(typeof(SNBTraceHeaderValidator));

		/// <summary>
		/// Bits 0–4 of the header byte hold the request ID, and bits 5–7 hold the 3-bit gray code.
		/// </summary>
		private static readonly BitField8 _bitfieldRequestID = new BitField8(0, 5);
		private static readonly BitField8 _bitfieldGrayCode = new BitField8(5, 3);

		private byte[] _headerBytes;
		/// <summary>
		/// Indexed by the previous gray code, this gives the code expected next. The table is
		/// static, so every instance rewrites the same shared array.
		/// </summary>
		private static byte[] _grayCodeSequence = new byte[8];
		private byte _previousGrayCode;
		private int _packetIndex;
		#endregion

		#region Constructors

		public SNBTraceHeaderValidator()
		{
			// Set up Gray Code mapping to its predecessors.			
			// Until gray code sequence is initialized, assume there is no expectation on specific code (255).
			_grayCodeSequence[0] = 0xFF;
			// Expected order cycles 0→1→3→2→6→7→5→4. Entries 0xFF (after 0 and 4) mean any next
			// code is accepted.
			_grayCodeSequence[7] = 5;
			_grayCodeSequence[5] = 4;
			_grayCodeSequence[1] = 3;
			_grayCodeSequence[3] = 2;
			_grayCodeSequence[2] = 6;
			_grayCodeSequence[6] = 7;
			_grayCodeSequence[4] = 0xFF;

			// 0xFF means there is no previous code, so the first header is never flagged.
			_previousGrayCode = 0xFF;
		}
		#endregion

		public virtual void Dispose()
		{

		}

		/// <summary>
		/// Peforms initializaitons.
		/// </summary>
		/// <param name="headerBytes"></param>
		/// <param name="packetIndex"></param>
		public void Initialize(byte[] headerBytes, int packetIndex)
		{
			_headerBytes = headerBytes;
			_packetIndex = packetIndex;
		}

		/// <summary>
		/// Performs validations of the header and updates the status with any detected errors.
		/// </summary>
		public void ValidateHeader()
		{
			bool isError = false;
			byte grayCode = GetGrayCodeFromHeader();
			if (0xFF != _previousGrayCode)
			{				
				// _previousGrayCode is either 0xFF (skipped above) or a 3-bit value, so the index
				// is always in range 0–7.
				byte expectedGrayCode = _grayCodeSequence[_previousGrayCode];		
		
				if (0xFF != expectedGrayCode && expectedGrayCode != grayCode)
				{
					isError = true;
					if (_logger.IsTraceEnabled())
					{
						_logger.Trace(String.Format("Gray Code Error. Previous:{0}. Expected: {1}. Actual:{2}",
							_previousGrayCode, expectedGrayCode, grayCode));
					}
				}
			}

			// We reset the gray code state during recovery from errors. This would have the effect of delaying the recovery
			// until a new gray code sequence is detected. If no gray code errors are detected, we carry on with detecting validity of the grey code.
			_previousGrayCode = isError ? (byte)0xFF : grayCode;
		}

		/// <summary>
		/// Reads the source info from the header. 
		/// This method is called only when there are no detected errors in the header bytes.
		/// </summary>
		public byte SourceFromHeader
		{
			// The header byte is read at _packetIndex, which the caller passes as a byte offset
			// into the buffer, not a packet count.
			get { return _bitfieldRequestID.Get(_headerBytes[_packetIndex]); }
		}

		#region Helpers
		private byte GetGrayCodeFromHeader()
		{
			return _bitfieldGrayCode.Get(_headerBytes[_packetIndex]);
		}
		#endregion
	}
}
