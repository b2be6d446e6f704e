/*
 * Checks how the main window's list entries are built from their source. SendCode.FromFile reads a
 * file made by TestEnvironment.NcFile, and ReceiveCode.FromProgram takes received text. Each case
 * first stores settings through TestEnvironment.Settings. xUnit makes a new class instance for
 * each case, so each case also gets a fresh Configs.
 */
using CyraZo.Data;
using CyraZo.ViewModels.Receive;
using CyraZo.ViewModels.Send;
using Xunit;

namespace CyraZo.Tests
{
    /// <summary>
    /// The main window's list entries: a file picked to send, a program received.
    /// </summary>
    public class CodeViewModelTests
    {
        private readonly Configs _configs = new Configs();

        [Theory]
        [InlineData("%\r\nO0012 (PART A)\r\nG00 X0\r\nM30\r\n%\r\n", 2, 12, "PART A")]
        [InlineData("% (NO NUMBER)\r\nG00 X0\r\nM30\r\n%\r\n", 1, 0, "NO NUMBER")]
        public void SendCode_FromFile_ReadsNumberAndComment(string text, int commentType, int number, string comment)
        {
            // In the first case the number comes from the O line. The second case has no O number,
            // so GetONumber throws InvalidCastException, FromFile turns that into 0, and the
            // comment is taken from the "%" line.
            TestEnvironment.Settings(m => m.CommentExtractType = commentType);

            var code = SendCode.FromFile(TestEnvironment.NcFile(text), _configs);

            Assert.Equal((uint)number, code.ONumber);
            // FromFile starts AfterONumber at the number read, so the file goes out under its own
            // number.
            Assert.Equal(code.ONumber, code.AfterONumber);
            Assert.Equal(comment, code.Comment);
        }

        [Theory]
        [InlineData("%\r\nO0034 (SHAFT)\r\nG01 X1.\r\n%", "", 1, 34, "O0034")]
        [InlineData("%\r\nO0034 (SHAFT)\r\nG01 X1.\r\n%", "", 2, 34, "SHAFT")]
        [InlineData("$O12 PART %\r\nG01 X1.\r\n%", "O12 PART ", 1, 12, "O12 PART")]
        public void ReceiveCode_FromProgram_NamesTheFile(string code, string okumaName, int nameType, int number, string fileName)
        {
            // With type 1, the file is named after the O number as written ("O0034"); with type 2,
            // after its comment ("SHAFT"). When an Okuma name is given, that name wins with its
            // trailing space dropped: "O12 PART " becomes "O12 PART".
            TestEnvironment.Settings(m => m.FileSaveNameType = nameType);

            var received = ReceiveCode.FromProgram(code, okumaName, _configs);

            Assert.Equal((uint)number, received.ONumber);
            Assert.Equal(fileName, received.FileName);
        }
    }
}
