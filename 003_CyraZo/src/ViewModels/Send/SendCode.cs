using System.IO;
using CyraZo.Types;

namespace CyraZo.ViewModels.Send
{
    /// <summary>
    /// One NC file to send: the O number read from it, the number it goes out under, and the
    /// comment written in place of its own.
    /// </summary>
    public class SendCode
    {
        public FileInfo File { get; set; }

        /// <summary>
        /// 0 when the file has no O number.
        /// </summary>
        public uint ONumber { get; set; }

        public uint AfterONumber { get; set; }

        public string Comment { get; set; }

        public ResolveType ResolveType { get; set; }
    }
}
