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
