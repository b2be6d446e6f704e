using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyraZo.Tools;

namespace CyraZo.Extensions
{
    /// <summary>
    /// ASCII to and from the punched tape codes: ISO 840 (7 bits with even parity in bit 8) and
    /// EIA RS-244 (odd parity in track 5, end of block in track 8).
    /// </summary>
    public static class EncodingConverterExtensions
    {
        /// <summary>
        /// Letters keep the EIA lower-case codes, which NC tape uses for addresses.
        /// </summary>
        private static readonly Dictionary<char, byte> asciiToEia = new Dictionary<char, byte>
        {
            ['0'] = 0x20, ['1'] = 0x01, ['2'] = 0x02, ['3'] = 0x13, ['4'] = 0x04,
            ['5'] = 0x15, ['6'] = 0x16, ['7'] = 0x07, ['8'] = 0x08, ['9'] = 0x19,
            ['A'] = 0x61, ['B'] = 0x62, ['C'] = 0x73, ['D'] = 0x64, ['E'] = 0x75,
            ['F'] = 0x76, ['G'] = 0x67, ['H'] = 0x68, ['I'] = 0x79, ['J'] = 0x51,
            ['K'] = 0x52, ['L'] = 0x43, ['M'] = 0x54, ['N'] = 0x45, ['O'] = 0x46,
            ['P'] = 0x57, ['Q'] = 0x58, ['R'] = 0x49, ['S'] = 0x32, ['T'] = 0x23,
            ['U'] = 0x34, ['V'] = 0x25, ['W'] = 0x26, ['X'] = 0x37, ['Y'] = 0x38,
            ['Z'] = 0x29,
            [' '] = 0x10, ['.'] = 0x6B, [','] = 0x3B, ['/'] = 0x31, ['+'] = 0x70,
            ['-'] = 0x40, ['%'] = 0x0B, ['('] = 0x1A, [')'] = 0x4A, ['\b'] = 0x2A,
            ['\t'] = 0x3E, ['\n'] = 0x80, ['\x7F'] = 0x7F,
            // Blank tape, which readers skip: a CR beside the LF that ends the block, and the
            // zero prefix.
            ['\r'] = 0x00, ['\0'] = 0x00
        };

        private static readonly Dictionary<byte, byte> eiaToAscii = asciiToEia
            .Where(x => x.Key != '\r')
            .ToDictionary(x => x.Value, x => (byte) x.Key);

        /// <summary>
        /// The extra characters of Configs.EIAReplaceMap, set by each handler before it converts.
        /// </summary>
        private static readonly Dictionary<byte, byte> additionAsciiToEia = new Dictionary<byte, byte>();
        private static readonly Dictionary<byte, byte> additionEiaToAscii = new Dictionary<byte, byte>();

        public static byte ASCIIToISO(this byte ascii)
        {
            return ParityTools.AppendEvenParity(ascii);
        }

        /// <summary>
        /// Throws InvalidDataException when the parity bit does not make the byte even.
        /// </summary>
        public static byte ISOToASCII(this byte iso)
        {
            if (!ParityTools.IsEven(iso))
                throw new InvalidDataException($"ISO parity error: 0x{iso:X2}");
            return (byte) (iso & 0x7F);
        }

        /// <summary>
        /// Lower-case letters go out as upper case; a character EIA has no code for throws
        /// InvalidDataException.
        /// </summary>
        public static byte ASCIIToEIA(this byte ascii)
        {
            if (ascii >= 'a' && ascii <= 'z')
                ascii -= 0x20;
            if (additionAsciiToEia.TryGetValue(ascii, out var eia) || asciiToEia.TryGetValue((char) ascii, out eia))
                return eia;
            throw new InvalidDataException($"No EIA code for 0x{ascii:X2}");
        }

        /// <summary>
        /// Throws InvalidDataException for a code that is not in the table.
        /// </summary>
        public static byte EIAToASCII(this byte eia)
        {
            if (additionEiaToAscii.TryGetValue(eia, out var ascii) || eiaToAscii.TryGetValue(eia, out ascii))
                return ascii;
            throw new InvalidDataException($"Unknown EIA code 0x{eia:X2}");
        }

        public static void SetAdditionEIACode(byte ascii, byte eia)
        {
            additionAsciiToEia[ascii] = eia;
            additionEiaToAscii[eia] = ascii;
        }

        public static void ClearAdditionEIACode()
        {
            additionAsciiToEia.Clear();
            additionEiaToAscii.Clear();
        }

        /// <summary>
        /// Whether the byte is already a code of the EIA table itself; the extra characters are
        /// not counted.
        /// </summary>
        public static bool IsExistsInEIA(this byte eia)
        {
            return eiaToAscii.ContainsKey(eia);
        }
    }
}
