namespace Intel.DAL.Services.Trace.Private.Collection
{
    using Intel.DAL.Common.BinaryUtilities;
    using Intel.DAL.Services.Trace.Log;
    using log4net;

    /// <summary>Verifies an NOA header against the expected gray code sequence and
    /// exposes the RequestID (aka source) of the packet.</summary>
    public class NOATraceHeaderValidator : ITraceHeaderValidator
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(NOATraceHeaderValidator));

        /// <summary>
        /// The request ID field covers bits 0-3 of the header byte; bits 4-6 hold the gray code.
        /// </summary>
        private static readonly BitField8 _bitfieldRequestID = new BitField8(0, 4);
        private static readonly BitField8 _bitfieldGrayCode = new BitField8(4,3);

        private byte[] _headerBytes;
        private int _packetIndex;

        // Will be set to something wrong for initial condition
        private byte _previousGrayCode = BAD_GRAY_CODE;

        private const byte BAD_GRAY_CODE = 0xFF;
        /// <summary>
        /// This table is static but filled by every constructor. It maps each gray code to the code
        /// expected next: 0→1→3→2→6→7→5→4→0.
        /// </summary>
        private static byte[] _grayCodeSequence = new byte[8];

        public NOATraceHeaderValidator()
        {
            _grayCodeSequence[0] = 1;
            _grayCodeSequence[1] = 3;
            _grayCodeSequence[2] = 6;
            _grayCodeSequence[3] = 2;
            _grayCodeSequence[4] = 0;
            _grayCodeSequence[5] = 4;
            _grayCodeSequence[6] = 7;
            _grayCodeSequence[7] = 5;

            _previousGrayCode = BAD_GRAY_CODE;
        }

        public virtual void Dispose()
        {
        }

        public void Initialize(byte[] headerBytes, int packetIndex)
        {
            _headerBytes = headerBytes;
            _packetIndex = packetIndex;
        }

        /// <summary>
        /// The first header after construction or after a reset is never checked. It only sets the
        /// code that the next header is compared with. A mismatch is logged and resets the chain
        /// without throwing.
        /// </summary>
        public void ValidateHeader()
        {
            bool doReset = false;
            byte headerGrayCode = GetGrayCodeFromHeader();

            // If _previousGrayCode is BAD then do not validate
            if (BAD_GRAY_CODE != _previousGrayCode)
            {
                // _previousGrayCode comes from a 3-bit field and is never 0xFF here, so the index
                // is always between 0 and 7.
                byte expectedGrayCode = _grayCodeSequence[_previousGrayCode];
                if (expectedGrayCode != headerGrayCode)
                {
                    doReset = true;
                    if (_logger.IsTraceEnabled())
                    {
                        _logger.Trace(string.Format("Gray Code Error. Previous:{0}. Expected: {1}. Actual:{2}", _previousGrayCode, expectedGrayCode, headerGrayCode));
                    }
                }
            }

            _previousGrayCode = doReset ? BAD_GRAY_CODE : headerGrayCode;
        }

        public byte SourceFromHeader
        {
            get
            {
                return _bitfieldRequestID.Get(_headerBytes[_packetIndex]);
            }
        }

        private byte GetGrayCodeFromHeader()
        {
            // The gray code is read from the header byte, beside the request ID.
            return _bitfieldGrayCode.Get(_headerBytes[_packetIndex]);
        }
    }
}
