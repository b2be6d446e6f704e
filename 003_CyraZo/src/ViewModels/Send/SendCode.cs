using System;
using System.IO;
using System.Text;
using CyraZo.Data;
using CyraZo.Extensions;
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

        /// <summary>
        /// A file as picked to send: its O number and comment read from its text, going out under
        /// its own number until AfterONumber is changed.
        /// </summary>
        public static SendCode FromFile(FileInfo file, Configs configs)
        {
            var text = System.IO.File.ReadAllText(file.FullName, Encoding.Default);
            uint number;
            try
            {
                number = text.GetONumber(configs.ProgramNumberLengthType);
            }
            catch (InvalidCastException)
            {
                number = 0;
            }

            return new SendCode
            {
                File = file,
                ONumber = number,
                AfterONumber = number,
                Comment = text.GetComment(configs.ProgramNumberLengthType, configs.AdvanceCommentExtract),
                ResolveType = configs.ResolverType
            };
        }
    }
}
