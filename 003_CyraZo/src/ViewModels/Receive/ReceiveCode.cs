using CyraZo.Data;
using CyraZo.Extensions;
using CyraZo.Types;

namespace CyraZo.ViewModels.Receive
{
    /// <summary>
    /// One received program and where it was saved; Status and FileFullName change while it is
    /// saved on a worker thread.
    /// </summary>
    public class ReceiveCode : NotifyBaseClass
    {
        private readonly string _code;
        private ReceiveStatus _status;
        private string _fileFullName;

        public ReceiveCode(string code)
        {
            _code = code;
        }

        /// <summary>
        /// A program as ReceivingHandler completes it: O number and comment read from its text,
        /// saved under the Okuma file name when there is one, else under the comment or the O
        /// number as FileSaveNameType says.
        /// </summary>
        public static ReceiveCode FromProgram(string code, string specialFileName, Configs configs)
        {
            var received = new ReceiveCode(code)
            {
                ONumber = code.GetONumber(configs.ProgramNumberLengthType),
                Comment = code.GetComment(configs.ProgramNumberLengthType, configs.AdvanceCommentExtract)
            };
            received.FileName = !string.IsNullOrEmpty(specialFileName) ? specialFileName.Trim()
                : configs.FileSaveNameType == 2 && received.Comment != "" ? received.Comment
                : $"O{received.ONumber:0000}";
            return received;
        }

        public string GetCode() => _code;

        public uint ONumber { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// The name to save under, without folder; the extension is set when saving.
        /// </summary>
        public string FileName { get; set; }

        public ReceiveStatus Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        public string FileFullName
        {
            get => _fileFullName;
            set => SetField(ref _fileFullName, value);
        }
    }
}
