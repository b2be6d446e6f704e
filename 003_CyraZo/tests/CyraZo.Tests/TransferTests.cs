/*
 * Tests how SendingHandler frames, renumbers, rewrites and encodes the files it sends, and how
 * DncHandler hands a file out in batches. Each test first stores its settings through
 * TestEnvironment.Settings, which reloads Configs, and only then builds a handler, so the handler
 * works under those settings.
 */
using System;
using System.Linq;
using System.Text;
using CyraZo.Tools;
using CyraZo.TransHandlers;
using CyraZo.Types;
using CyraZo.ViewModels;
using CyraZo.ViewModels.Send;
using Xunit;

namespace CyraZo.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// ONumber is the number already in the file, or 0 when the file has none, and AfterONumber
        /// is the number sent in its place, as the first test shows.
        /// </summary>
        private static SendCode Code(string text, uint oNumber, uint afterONumber, string comment = null) =>
            new SendCode { File = TestEnvironment.NcFile(text), ONumber = oNumber, AfterONumber = afterONumber, Comment = comment };

        private static byte[] Send(DeviceType device, params SendCode[] codes) =>
            new SendingHandler(codes.ToList(), device, ResolveType.General).Data.ToArray();

        [Fact]
        public void Send_FilesGoOutFramedRenumberedAndReplaced()
        {
            TestEnvironment.Settings(m =>
            {
                // Only the checked pair applies: X becomes U, while G stays G even though G to Q
                // is listed.
                m.EnableWordReplacement = true;
                m.WordReplacementList.Add(new ReplacementWordModel { IsChecked = true, OriginWord = "X", ReplacementWord = "U" });
                m.WordReplacementList.Add(new ReplacementWordModel { OriginWord = "G", ReplacementWord = "Q" });
            });

            var data = Send(DeviceType.Network,
                Code("%\r\nO1234(PART)\r\nG01 X1.\r\nM30\r\n%\r\n", 1234, 10),
                Code("%\r\n(OLD)\r\nG00 X2.\r\nM30\r\n%\r\n", 0, 11, "NEW"),
                Code("%\r\nG00 X3.\r\nM30\r\n%\r\n", 0, 12));

            // The files' own % lines give way to one opening % and one closing %, with no line end
            // after the closing one. O1234 goes out as O10, NEW replaces (OLD), and the third
            // file, which has ONumber 0 and no comment, gets no O line.
            Assert.Equal("%\r\nO10(PART)\r\nG01 U1.\r\nM30\r\nO11(NEW)\r\nG00 U2.\r\nM30\r\nG00 U3.\r\nM30\r\n%", Encoding.ASCII.GetString(data));
        }

        /// <summary>
        /// "%\r\nO1\r\n%" as ISO, as EIA (LF ends the block), with software parity off RS232 but not
        /// on it, and after the zero prefix.
        /// </summary>
        [Theory]
        [InlineData(1, DeviceType.Network, 2, 1, 2, "A58D0ACFB18D0AA5")]
        [InlineData(2, DeviceType.Network, 2, 1, 2, "0B804601800B")]
        [InlineData(3, DeviceType.Network, 1, 3, 2, "A58D0ACFB18D0AA5")]
        [InlineData(3, DeviceType.Network, 1, 2, 2, "250D8A4F310D8A25")]
        [InlineData(3, DeviceType.RS232, 1, 3, 2, "250D0A4F310D0A25")]
        [InlineData(3, DeviceType.Network, 2, 1, 1, "0000000000000000000000000000000000000000250D0A4F310D0A25")]
        public void Send_EncodesTheStream(int encoding, DeviceType device, int softwareParity, int parity, int zeroPrefix, string hex)
        {
            TestEnvironment.Settings(m =>
            {
                m.CodeEncoding = encoding;
                m.SoftwareParityCheckIndex = softwareParity;
                m.ParityIndex = parity;
                m.TransZeroPrefix = zeroPrefix;
            });

            // Example: 0x25 has three one bits and becomes A5 under ParityIndex 3 (even), while
            // 0x0A has two and becomes 8A under index 2 (odd). Zero prefix index 1 adds 40 hex
            // digits, which is 20 zero bytes.
            Assert.Equal(hex, BitConverter.ToString(Send(device, Code("O1\r\n", 1, 1))).Replace("-", ""));
        }

        [Fact]
        public void Dnc_BatchesByLinesAndWords_StopsAtM30_ThenCloses()
        {
            TestEnvironment.Settings();
            using var dnc = new DncHandler(TestEnvironment.NcFile("G1 X1\r\nG1 X2\r\nG1 X3\r\nM30\r\nG1 X4\r\n"));
            string Batch(int lines, int words) =>
                string.Join("|", dnc.NextLines(lines, words, DeviceType.Network).Select(c => c.Index + ":" + c.CodeLine));

            // Indexes carry on across batches. A word limit of 1 still returns the whole line G1
            // X3, so lines are not split.
            Assert.Equal("0:G1 X1|1:G1 X2", Batch(2, 1000));
            Assert.Equal("2:G1 X3", Batch(10, 1));
            // Reading stops at M30: G1 X4 is never handed out, a closing % takes index 4, and
            // IsEOF becomes true.
            Assert.Equal("3:M30|4:%", Batch(10, 1000));
            Assert.True(dnc.IsEOF);
        }

        [Theory]
        [InlineData("G1\r\nG2\r\n", "G1|G2|%")]
        [InlineData("G1\r\n%\r\n", "G1|%")]
        public void Dnc_AddsTheClosingMarkOnlyWhenTheFileLacksIt(string text, string lines)
        {
            TestEnvironment.Settings();
            using var dnc = new DncHandler(TestEnvironment.NcFile(text));

            Assert.Equal(lines, string.Join("|", dnc.NextLines(10, 1000, DeviceType.Network).Select(c => c.CodeLine)));
        }

        [Fact]
        public void Dnc_OffRs232_EveryByteCarriesTheSoftwareParity()
        {
            TestEnvironment.Settings(m =>
            {
                m.SoftwareParityCheckIndex = 1;
                m.ParityIndex = 3;
                m.TransZeroPrefix = 1;
            });
            using var dnc = new DncHandler(TestEnvironment.NcFile("G1\r\n"));

            var data = dnc.NextLines(10, 1000, DeviceType.Network).SelectMany(c => c.Data).ToArray();

            Assert.Equal(40 + 4 + 1, data.Length);
            // ParityIndex 3 gave even parity in Send_EncodesTheStream, so each byte is checked
            // with IsEven.
            Assert.All(data, b => Assert.True(ParityTools.IsEven(b)));
        }
    }
}
