/*
 * Adds and checks a software parity bit in bit 7 of 7-bit data bytes. Static tables, built once,
 * map each 7-bit value to its odd or even parity bit. The instance methods rewrite a buffer in
 * place, and the static helpers handle single bytes with even parity.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace CyraZo.Tools
{
    public class ParityTools
    {
        private static readonly Dictionary<byte, byte> oddParityMap;
        private static readonly Dictionary<byte, byte> evenParityMap;

        static ParityTools()
        {
            oddParityMap = new Dictionary<byte, byte>();
            evenParityMap = new Dictionary<byte, byte>();
            for (byte i = 0; i < 128; ++i)
            {
                // oddP starts at 1 and evenP at 0, and each is XORed with the low 7 bits in turn,
                // so for 0x03 (two ones) evenP is 0 and oddP is 1, making the total count of ones
                // even or odd respectively.
                byte oddP = 1;
                byte evenP = 0;
                var tmp = i;
                byte mask = 0x01;
                for (byte j = 0; j < 7; ++j)
                {
                    oddP ^= (byte) (tmp & mask);
                    evenP ^= (byte) (tmp & mask);
                    tmp >>= 1;
                }

                oddParityMap[i] = oddP;
                evenParityMap[i] = evenP;
            }
        }

        public bool ParityCheckAndMask(ref byte[] buffer, int len, Parity parity)
        {
            Dictionary<byte, byte> parityMap = null;
            switch (parity)
            {
                case Parity.Odd:
                    parityMap = oddParityMap;
                    break;
                case Parity.Even:
                    parityMap = evenParityMap;
                    break;
                default:
                    // Parities other than odd and even leave the buffer untouched and report
                    // success.
                    return true;
            }


            var flag = true;

            for (var i = 0; i < len; ++i)
            {
                var curData = buffer[i] & 0xff;
                var parityBit = (byte) ((curData & 0x80) >> 7);
                var maskData = (byte) (curData & 0x7F);
                // A mismatch only clears flag; the loop still strips bit 7 from every byte, so
                // 0x83 under even parity fails the check and becomes 0x03.
                flag &= (parityMap[maskData] == parityBit);
                buffer[i] = (byte) (buffer[i] & 127);
            }

            return flag;
        }

        public void AppendParityAndMask(ref byte[] buffer, int len, Parity parity)
        {
            Dictionary<byte, byte> parityMap = null;
            switch (parity)
            {
                case Parity.Odd:
                    parityMap = oddParityMap;
                    break;
                case Parity.Even:
                    parityMap = evenParityMap;
                    break;
                default:
                    return;
            }

            for (var i = 0; i < len; ++i)
            {
                var maskData = (byte) (buffer[i] & 0x7f);
                // Bit 7 of the input is ignored and replaced: under odd parity 0x03 becomes 0x83,
                // and under even parity it stays 0x03.
                var parityBit = (byte) ((parityMap[maskData] & 0x1) << 7);
                buffer[i] = (byte) (maskData | parityBit);
            }
        }

        public static byte AppendEvenParity(byte originData)
        {
            var maskData = (byte) (originData & 0x7f);
            var newParityBit = (byte) ((evenParityMap[maskData] & 0x1) << 7);
            return (byte) ((maskData) | newParityBit);
        }

        public static bool IsEven(byte data)
        {
            if (!evenParityMap.TryGetValue((byte) (data & 0x7f), out var originData))
                return false;

            return originData == (byte) ((data >> 7) & 0x01);
        }
    }
}
