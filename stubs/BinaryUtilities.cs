// Stand-in for the host framework: bit vectors and bit fields (Intel.DAL.Common.BinaryUtilities).
using System;
using System.Text;

namespace Intel.DAL.Common.BinaryUtilities
{
    /// <summary>A bit vector read from the target; word 0 holds bits 31..0.</summary>
    public class BitData
    {
        public BitData(params uint[] data)
        {
            Data = data;
        }

        public uint[] Data { get; private set; }

        /// <summary>The low 64 bits as a number.</summary>
        public ulong ToDecimal()
        {
            ulong value = Data.Length > 0 ? Data[0] : 0;
            if (Data.Length > 1)
            {
                value |= (ulong)Data[1] << 32;
            }
            return value;
        }

        public string ToHex()
        {
            StringBuilder hex = new StringBuilder("0x");
            for (int i = Data.Length - 1; i >= 0; i--)
            {
                hex.Append(Data[i].ToString("X8"));
            }
            return hex.ToString();
        }

        public override string ToString()
        {
            return ToHex();
        }
    }

    /// <summary>A bit field inside a byte.</summary>
    public class BitField8
    {
        private readonly int _startBit;
        private readonly int _mask;

        public BitField8(int startBit, int length)
        {
            _startBit = startBit;
            _mask = (1 << length) - 1;
        }

        public byte Get(byte value)
        {
            return (byte)((value >> _startBit) & _mask);
        }
    }
}
