/*
 * Covers line-level rules for received code: receiving refuses to start without a licence, lines
 * are sorted by type, and O numbers, comments and prefixes are read. It also checks M30 and Okuma
 * name rules, plus ISO and EIA byte conversion, including an extra EIA code set at run time.
 */
using System;
using System.IO;
using CyraZo.Extensions;
using CyraZo.TransHandlers;
using CyraZo.Types;
using Xunit;

namespace CyraZo.Tests
{
    public class ReceiveTests
    {
        [Fact]
        public void Receiving_DoesNotStartWithoutALicence()
        {
            TestEnvironment.Settings();

            // Without a licence, the ReceivingHandler constructor throws; Assert.Throws requires
            // exactly the Exception type.
            Assert.Throws<Exception>(() => new ReceivingHandler(new DirectoryInfo(TestEnvironment.Folder), DeviceType.Network, false, "nc"));
        }

        [Theory]
        [InlineData("%", CodeLineType.StartEndMark)]
        [InlineData("O1234 (PART %)", CodeLineType.O_Number)]
        [InlineData(":0003", CodeLineType.O_Number)]
        [InlineData("IF[#1GT0]GOTO10", CodeLineType.GotoStatement)]
        [InlineData("N10 G01 X1.", CodeLineType.N_Number)]
        [InlineData("G01 X-1.5", CodeLineType.OperationStatement)]
        [InlineData("(NOTE)", CodeLineType.None)]
        public void GetLineType_SortsReceivedLines(string line, CodeLineType type)
        {
            // A "%" inside a comment does not make an O line a start/end mark, and a ":" header
            // counts as an O number.
            Assert.Equal(type, line.GetLineType(1));
        }

        [Theory]
        [InlineData(":0003 (CARRIER AP4028)", 1, 3u, "CARRIER AP4028", "O3 (CARRIER AP4028)")]
        [InlineData("O12345(LONG)", 1, 1234u, "", "O12345(LONG)")]
        [InlineData("O12345(LONG)", 2, 12345u, "LONG", "O12345(LONG)")]
        public void ProgramHeader_GivesNumberCommentAndFanucPrefix(string line, int oNumLenType, uint number, string comment, string replaced)
        {
            // Length type 1 reads four digits, so "O12345" gives 1234 and no comment, while type 2
            // gives 12345 and "LONG". The ":" prefix becomes "O" with leading zeros dropped:
            // ":0003" becomes "O3".
            Assert.Equal(number, line.GetONumber(oNumLenType));
            Assert.Equal(comment, line.GetComment(oNumLenType, false));
            Assert.Equal(replaced, line.ReplaceFanucONumberPrefix(oNumLenType));
        }

        [Fact]
        public void LineRules_EndsNamesAndLooseComments()
        {
            // A line without an O number throws InvalidCastException, which SendCode.FromFile
            // turns into 0.
            Assert.Throws<InvalidCastException>(() => "N10 G01".GetONumber(1));
            // A comment that is not right after the number is taken only when the second argument
            // is true.
            Assert.Equal("NOTE", "G65 (NOTE) P1".GetComment(1, true));
            Assert.Equal("", "G65 (NOTE) P1".GetComment(1, false));
            Assert.True("G0 m30".IsM30());
            // Lower-case m30 counts as M30; an M30 inside parentheses does not.
            Assert.False("G0 (M30)".IsM30());
            // The Okuma name is the text between "$" and "%", trailing space kept. A bare "%"
            // gives "".
            Assert.Equal("O12 PART ", "$O12 PART %".GetOkumaFileName());
            Assert.Equal("", "%".GetOkumaFileName());
        }

        [Theory]
        [InlineData('%', 0xA5, 0x0B)]
        [InlineData('O', 0xCF, 0x46)]
        [InlineData('0', 0x30, 0x20)]
        [InlineData('\n', 0x0A, 0x80)]
        public void Encodings_CarryAsciiBothWays(char c, int iso, int eia)
        {
            var ascii = (byte) c;
            Assert.Equal(iso, ascii.ASCIIToISO());
            Assert.Equal(ascii, ((byte) iso).ISOToASCII());
            Assert.Equal(eia, ascii.ASCIIToEIA());
            Assert.Equal(ascii, ((byte) eia).EIAToASCII());
        }

        [Fact]
        public void Encodings_RefuseWhatTheyCannotCarry_UntilAnExtraEiaCodeIsSet()
        {
            // Plain 0x25 has odd parity, so it is not a valid ISO byte. '*' has no code in the
            // built-in EIA table.
            Assert.Throws<InvalidDataException>(() => ((byte) '%').ISOToASCII());
            Assert.Throws<InvalidDataException>(() => ((byte) '*').ASCIIToEIA());
            Assert.Equal(0x67, ((byte) 'g').ASCIIToEIA());

            // The extra code is process-wide, so the finally block clears it for other tests.
            // IsExistsInEIA still reports false for 0x4C, so it checks only the built-in table.
            EncodingConverterExtensions.SetAdditionEIACode((byte) '*', 0x4C);
            try
            {
                Assert.Equal(0x4C, ((byte) '*').ASCIIToEIA());
                Assert.Equal('*', (char) ((byte) 0x4C).EIAToASCII());
                Assert.False(((byte) 0x4C).IsExistsInEIA());
                Assert.True(((byte) 0x46).IsExistsInEIA());
            }
            finally
            {
                EncodingConverterExtensions.ClearAdditionEIACode();
            }
        }
    }
}
