/*
 * Builds the complete byte stream for sending a list of program files, all within the constructor.
 * Import writes an optional zero leader, a start mark, and each file's lines with marks dropped,
 * numbers renumbered and headers rewritten. It finishes with one end mark. Every chunk passes
 * through WriteToStream for ASCII-to-ISO or EIA conversion and optional software parity. Data is
 * left at position 0 for reading, and a failure is stored in LastError and rethrown from the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyraZo.Data;
using CyraZo.Extensions;
using CyraZo.Reporter;
using CyraZo.Tools;
using CyraZo.Types;
using CyraZo.ViewModels.Send;

namespace CyraZo.TransHandlers
{
    public class SendingHandler
    {
        /* variables */
        private ParityTools _parityTools = new ParityTools();
        private List<SendCode> SendCodes { get; }
        /// <summary>
        /// Holds the whole encoded transmission; DataLength reports its size, zero leader included.
        /// </summary>
        public MemoryStream Data { get; } = new MemoryStream();

        /* configs */
        private Configs configs = new Configs();
        private string startMark = "%";
        private string endMark = "%";

        /* properties */
        public long DataLength => Data.Length;
        public Exception LastError { get; private set; }

        public SendingHandler(List<SendCode> sendCodes, DeviceType currentDeviceType, ResolveType resolveType)
        {
            SendCodes = sendCodes;

            // Reloads the shared extra EIA mappings from the config before any encoding is done.
            EncodingConverterExtensions.ClearAdditionEIACode();
            foreach (var c in configs.EIAReplaceMap)
                EncodingConverterExtensions.SetAdditionEIACode(Convert.ToByte(c.Key), c.Value);

            switch (configs.CodeStartMarkType)
            {
                case CodeStartEndMark.Percent:
                    startMark = "%";
                    break;
                case CodeStartEndMark.None:
                    startMark = string.Empty;
                    break;
                case CodeStartEndMark.Custom:
                    startMark = configs.CodeStartCustomWords;
                    break;
                default:
                    startMark = "%";
                    break;
            }

            switch (configs.CodeEndMarkType)
            {
                case CodeStartEndMark.Percent:
                    endMark = "%";
                    break;
                case CodeStartEndMark.None:
                    endMark = string.Empty;
                    break;
                case CodeStartEndMark.Custom:
                    endMark = configs.CodeEndCustomWords;
                    break;
                default:
                    endMark = "%";
                    break;
            }

            // Import uses the marks chosen above, so it has to run after both switches.
            Import(currentDeviceType, resolveType);
            ReporterLogger.Info("ctr");
        }

        ~SendingHandler()
        {
            ReporterLogger.Info("dectr");
        }

        private void WriteToStream(byte[] data, CodeEncoding encoding, DeviceType currentDeviceType)
        {
            /* 转换到ISO */
            if (encoding == CodeEncoding.ISO)
                data = data.Select(x => x.ASCIIToISO()).ToArray();
            else if (encoding == CodeEncoding.EIA)
                data = data.Select(x => x.ASCIIToEIA()).ToArray();

            // Parity is added after encoding, to the encoded bytes, which reverses
            // ReceivingHandler's order. Setting 1 means odd and 2 means even, and RS232 devices
            // skip it.
            if (currentDeviceType != DeviceType.RS232)
                if (configs.SoftwareParityCheck)
                    switch (configs.Parity)
                    {
                        case 1:
                            _parityTools.AppendParityAndMask(ref data, data.Length, Parity.Odd);
                            break;
                        case 2:
                            _parityTools.AppendParityAndMask(ref data, data.Length, Parity.Even);
                            break;
                    }

            Data.Write(data, 0, data.Length);
            Data.Flush();
        }

        private void Import(DeviceType currentDeviceType, ResolveType resolveType)
        {
            // A fresh Configs shadows the field here; the marks still come from the fields.
            var configs = new Configs();
            // Lines end in CRLF, or in LF alone for EIA.
            var splitChar = "\r\n";
            if (configs.CodeEncoding == CodeEncoding.EIA) splitChar = "\n";
            try
            {
                var enableWordReplacement = configs.EnableWordReplacement;
                // Only checked entries are used. A duplicate original word makes ToDictionary
                // throw, which the catch records and rethrows.
                var wordReplacements = configs.WordReplacementList.Where(x => x.IsChecked)
                    .ToDictionary(k => k.OriginWord, v => v.ReplacementWord);

                if (configs.TransZeroPrefix)
                {
                    // Twenty zero bytes are written directly, bypassing encoding and parity.
                    var headData = new byte[20];
                    Array.Clear(headData, 0, headData.Length);
                    Data.Write(headData, 0, headData.Length);
                    Data.Flush();
                }

                // Okuma transmissions get no start mark ahead of the files, but the end mark is
                // still written after them.
                if (resolveType != ResolveType.Okuma)
                {
                    var bytes = Encoding.ASCII.GetBytes(startMark + splitChar);
                    WriteToStream(bytes, configs.CodeEncoding, currentDeviceType);
                }

                foreach (var code in SendCodes)
                {
                    // The header search below runs only on a file whose header it will find; any
                    // other file goes line by line, so it is never written raw.
                    var alreadyAppliedComment = code.ONumber == 0 && Regex.IsMatch(
                        File.ReadAllText(code.File.FullName, Encoding.Default),
                        code.ResolveType == ResolveType.Okuma ? @"[O:]\d{1,}" : @"%\s+\(.+\)");
                    // The file is read a second time here, after the whole-text check above.
                    using (var file = new StreamReader(code.File.FullName, Encoding.Default))
                    {
                        while (!file.EndOfStream)
                        {
                            if (alreadyAppliedComment)
                            {
                                // Header mode gathers lines until the header pattern matches.
                                // These lines skip word replacement and mark filtering and are
                                // written as one chunk.
                                var content = "";
                                while (!file.EndOfStream)
                                {
                                    content += file.ReadLine().TrimEnd('\r', '\n') + splitChar;
                                    if (code.ResolveType == ResolveType.Okuma)
                                    {
                                        if (Regex.IsMatch(content, @"[O:]\d{1,}"))
                                        {
                                            var replacePart = @"";
                                            if (code.AfterONumber != code.ONumber)
                                                replacePart = $@"O{code.AfterONumber}";

                                            // An O or ':' number followed directly by a
                                            // parenthesised comment is replaced, so "O100(OLD)"
                                            // becomes "(NEW)", or "O5(NEW)" when AfterONumber is
                                            // 5. Without parentheses right after the number, the
                                            // text is left unchanged.
                                            content = Regex.Replace(
                                                content,
                                                @"[O:]\d{1,}\(.+\)",
                                                replacePart + "(" + code.Comment + ")");
                                            // Clearing the flag sends the rest of the file through
                                            // the line-by-line path.
                                            alreadyAppliedComment = false;
                                            break;
                                        }
                                    }
                                    else
                                    if (Regex.IsMatch(content, @"%\s+\(.+\)"))
                                    {
                                        var replacePart = @"";
                                        if (code.AfterONumber != code.ONumber)
                                            replacePart = $@"O{code.AfterONumber}";

                                        // "%" plus whitespace plus a comment is replaced, so
                                        // "%\r\n(OLD)\r\n" becomes "(NEW)\r\n", or "O5(NEW)\r\n"
                                        // when AfterONumber is 5. The start mark written before
                                        // the files takes the place of the file's own "%".
                                        content = Regex.Replace(
                                            content,
                                            @"%\s+\(.+\)",
                                            replacePart + "(" + code.Comment + ")");
                                        alreadyAppliedComment = false;
                                        break;
                                    }
                                }

                                var bytes = Encoding.ASCII.GetBytes(content);
                                WriteToStream(bytes, configs.CodeEncoding, currentDeviceType);
                            }
                            else
                            {
                                // ReadLine drops the line ending, so the chosen split sequence is
                                // appended before replacement and classification.
                                var line = file.ReadLine() + splitChar;
                                if (enableWordReplacement)
                                    foreach (var pair in wordReplacements)
                                        line = line.Replace(pair.Key, pair.Value);

                                var lineType = line.GetLineType(configs.ProgramNumberLengthType, resolveType: configs.ResolverType);
                                // For Okuma, a mark line that also holds ':' or 'O' with digits is
                                // treated as a program-number line, so it is kept and renumbered.
                                if (lineType == CodeLineType.StartEndMark && code.ResolveType == ResolveType.Okuma && Regex.IsMatch(line, @"[:O]\d{1,}"))
                                    lineType = CodeLineType.O_Number;

                                // The files' own start and end mark lines are dropped; the handler
                                // writes one end mark after all files and, except for Okuma, one
                                // start mark before them.
                                if (lineType != CodeLineType.StartEndMark)
                                {
                                    if (lineType == CodeLineType.O_Number)
                                        if (configs.ProgramNumberLengthType == 2)
                                        {
                                            // Every ':' or 'O' number in the line becomes 'O' with
                                            // AfterONumber, unpadded, so ":0012" with AfterONumber
                                            // 7 gives "O7". With length type 2 any digit count
                                            // matches; otherwise each match takes at most four
                                            // digits.
                                            line = Regex.Replace(line, @"[:O]\d{1,}",
                                                @"O" + string.Format("{0}",
                                                    code.AfterONumber));
                                        }
                                        else
                                        {
                                            line = Regex.Replace(line, @"[:O]\d{1,4}",
                                                @"O" + string.Format("{0}",
                                                    code.AfterONumber));
                                        }

                                    // Leading spaces are stripped before encoding.
                                    line = line.TrimStart(' ');
                                    var b = Encoding.ASCII.GetBytes(line);

                                    WriteToStream(b, configs.CodeEncoding, currentDeviceType);
                                }
                            }
                        }
                    }
                }

                // One end mark closes the stream, with no line ending after it.
                var eofBytes = Encoding.ASCII.GetBytes(endMark);
                WriteToStream(eofBytes, configs.CodeEncoding, currentDeviceType);

                // Rewound so the reader starts at the first byte, zero leader included.
                Data.Position = 0;
            }
            catch (Exception e)
            {
                LastError = e;
                ReporterLogger.Error(e);
                throw;
            }
        }
    }
}
