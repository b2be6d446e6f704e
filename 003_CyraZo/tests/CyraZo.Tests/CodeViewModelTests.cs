using System.IO;
using CyraZo.Data;
using CyraZo.IO;
using CyraZo.ViewModels.Receive;
using CyraZo.ViewModels.Send;
using Xunit;

namespace CyraZo.Tests
{
    /// <summary>
    /// Runs alone, because these tests set the shared settings that every Configs reads.
    /// </summary>
    [CollectionDefinition(nameof(SharedSettings), DisableParallelization = true)]
    public class SharedSettings
    {
    }

    /// <summary>
    /// The main window's list entries: a file picked to send, a program received.
    /// </summary>
    [Collection(nameof(SharedSettings))]
    public class CodeViewModelTests
    {
        private readonly Configs _configs;

        public CodeViewModelTests()
        {
            ConfigIO.Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _configs = new Configs();
            Configs.SettingModel.ProgramNumberLengthType = 1;
            Configs.SettingModel.ResolverConfig = 1;
        }

        [Theory]
        [InlineData("%\r\nO0012 (PART A)\r\nG00 X0\r\nM30\r\n%\r\n", 2, 12, "PART A")]
        [InlineData("% (NO NUMBER)\r\nG00 X0\r\nM30\r\n%\r\n", 1, 0, "NO NUMBER")]
        public void SendCode_FromFile_ReadsNumberAndComment(string text, int commentType, int number, string comment)
        {
            Configs.SettingModel.CommentExtractType = commentType;
            var file = new FileInfo(Path.GetTempFileName());
            File.WriteAllText(file.FullName, text);

            var code = SendCode.FromFile(file, _configs);

            Assert.Equal((uint)number, code.ONumber);
            Assert.Equal(code.ONumber, code.AfterONumber);
            Assert.Equal(comment, code.Comment);
        }

        [Theory]
        [InlineData("%\r\nO0034 (SHAFT)\r\nG01 X1.\r\n%", "", 1, 34, "O0034")]
        [InlineData("%\r\nO0034 (SHAFT)\r\nG01 X1.\r\n%", "", 2, 34, "SHAFT")]
        [InlineData("$O12 PART %\r\nG01 X1.\r\n%", "O12 PART ", 1, 12, "O12 PART")]
        public void ReceiveCode_FromProgram_NamesTheFile(string code, string okumaName, int nameType, int number, string fileName)
        {
            Configs.SettingModel.FileSaveNameType = nameType;

            var received = ReceiveCode.FromProgram(code, okumaName, _configs);

            Assert.Equal((uint)number, received.ONumber);
            Assert.Equal(fileName, received.FileName);
        }
    }
}
