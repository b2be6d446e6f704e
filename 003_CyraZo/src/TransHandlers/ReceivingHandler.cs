/*
 * Turns received byte chunks into complete CNC programs. PushReceiveData drops zero bytes,
 * optionally checks software parity, and converts ISO or EIA codes to ASCII. It then either
 * forwards raw text or cuts it into lines that it queues. A background thread started by the
 * constructor drains that queue, tracks start marks, end marks and program numbers, and raises
 * OnReceivingCodeComplete on a task for each finished program. isCodeValid is written by both
 * sides and reset per program; SaveFile writes a finished program to disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyraZo.Data;
using CyraZo.Extensions;
using CyraZo.Reporter;
using CyraZo.Tools;
using CyraZo.Types;
using CyraZo.ViewModels;
using CyraZo.ViewModels.Receive;

namespace CyraZo.TransHandlers
{
    public class ReceivingHandler
    {
        /* fields */
        private DirectoryInfo saveTo;
        private Thread resolveThread;
        private DeviceType deviceType;

        /* field states */
        private bool _rawDataMode;
        private bool isWorking = true;
        /// <summary>
        /// waitStartMark and waitEndMark form the resolver's state: first waiting for a program to
        /// begin, then, once a body line has been collected, watching for the mark that ends it.
        /// </summary>
        private bool waitStartMark = true;
        private bool waitEndMark;
        private string bufferString = "";

        /* settings */
        private Configs configs = new Configs();

        /* configs */
        private string startMark = "%";
        private string endMark = "%";
        private string extension = ".nc";
        private ParityTools _parityTools = new ParityTools();

        /* variables */
        private readonly ConcurrentQueue<string> codeLine = new ConcurrentQueue<string>();

        private string fullCodeString = "";
        /// <summary>
        /// Cleared by a failed parity check or by any exception in the resolver, and set back to
        /// true after each completed or split program.
        /// </summary>
        private bool isCodeValid = true;

        /* eventArgs */
        public event OnRawDataReceivedEvent OnRawDataReceivedEvent;

        public event OnReceivingCodeCompleteEvent OnReceivingCodeComplete;

        /* events */
        public event OnSingleLineReceivedEvent OnSingleLineReceived;

        public ReceivingHandler(DirectoryInfo saveTo, DeviceType deviceType, bool rawDataMode,
            string extension)
        {
            if (!new AuthorizationHandler().CheckAuthorizationValid()) throw new Exception();
            this.deviceType = deviceType;
            this.saveTo = saveTo;
            this.extension = extension;
            _rawDataMode = rawDataMode;

            resolveThread = new Thread(ResolveThreadHandler);
            resolveThread.IsBackground = true;
            resolveThread.Start();

            // A non-empty extension is normalised to one leading dot, so "nc", ".nc" and ". nc"
            // all become ".nc"; null or empty is kept.
            if (!string.IsNullOrEmpty(this.extension)) this.extension = "." + this.extension.TrimStart('.', ' ');

            // The extra EIA mappings held by EncodingConverterExtensions are cleared and refilled
            // from the config, as SendingHandler's constructor also does.
            EncodingConverterExtensions.ClearAdditionEIACode();
            foreach (var c in configs.EIAReplaceMap)
                EncodingConverterExtensions.SetAdditionEIACode(Convert.ToByte(c.Key), c.Value);

            // None gives an empty mark, Custom gives the configured words, and any other value
            // gives "%"; the end mark follows the same rule.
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

            ReporterLogger.Info("ctr");
        }

        ~ReceivingHandler()
        {
            ReporterLogger.Info("dectr");
        }

        public void PushReceiveData(byte[] data)
        {
            // Zero bytes are removed first, so a leader of NULs, such as the 20 zero bytes
            // SendingHandler can write, never reaches the text.
            var dataList = new List<byte>(data);
            dataList.RemoveAll(x => x == 0);
            var dataTemp = dataList.ToArray();
            // A byte failing the software parity check marks the program being received invalid.
            if (deviceType != DeviceType.RS232)
                if (configs.SoftwareParityCheck)
                    switch (configs.Parity)
                    {
                        // Parity setting 1 means odd and 2 means even; other values and RS232
                        // devices skip the check. Checking also clears bit 7, so the decoding
                        // below sees 7-bit values.
                        case 1:
                            isCodeValid &= _parityTools.ParityCheckAndMask(ref dataTemp, dataTemp.Length, Parity.Odd);
                            break;
                        case 2:
                            isCodeValid &= _parityTools.ParityCheckAndMask(ref dataTemp, dataTemp.Length, Parity.Even);
                            break;
                    }

            try
            {
                if (configs.CodeEncoding == CodeEncoding.ISO)
                    dataTemp = dataTemp.Select(x => x.ISOToASCII()).ToArray();
                else if (configs.CodeEncoding == CodeEncoding.EIA)
                    dataTemp = dataTemp.Select(x => x.EIAToASCII()).ToArray();
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
                throw;
            }

            // Raw mode hands each chunk's decoded text straight to subscribers; nothing is
            // buffered or queued, so the resolver thread stays idle.
            if (_rawDataMode)
            {
                OnRawDataReceivedEvent?.Invoke(Encoding.ASCII.GetString(dataTemp));
                return;
            }

            char splitChar = '\n';
            if (configs.CodeEncoding == CodeEncoding.EIA) splitChar = '\n';
            try
            {
                bufferString += Encoding.ASCII.GetString(dataTemp);
                if (bufferString.Contains(splitChar.ToString()))
                {
                    // Every piece but the last is a finished line, and the last becomes the new
                    // buffer: for "G01X1\nG02", "G01X1" is queued and "G02" is kept, while text
                    // ending in a newline leaves an empty buffer.
                    var arrayTemp = bufferString.Split(splitChar);
                    for (var i = 0; i < arrayTemp.Length; i++)
                    {
                        if (i == arrayTemp.Length - 1) /* last one */
                            bufferString = arrayTemp[i];
                        else
                            PutLine(arrayTemp[i]);
                    }
                }

                // A leftover that is itself a start or end mark, such as a final "%" with no
                // newline after it, is queued at once instead of waiting for more data.
                if (bufferString.GetLineType(configs.ProgramNumberLengthType,
                        resolveType: configs.ResolverType) == CodeLineType.StartEndMark)
                {
                    PutLine(bufferString);
                    bufferString = "";
                }
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
                throw;
            }
        }

        private void PutLine(string line)
        {
            try
            {
                // Removes every NUL, then trims CR, LF, spaces and the control characters 0x12 and
                // 0x14 from both ends.
                var singleLine = line.Replace("\0", string.Empty).Trim('\0', '\r', '\n', ' ', '\x12', '\x14');

                codeLine.Enqueue(singleLine);
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
                throw;
            }
        }

        public void Close()
        {
            try
            {
                // Clearing isWorking lets the loop end. The thread gets up to one second before
                // Abort, and any exception from either call is swallowed.
                isWorking = false;
                resolveThread?.Join(1000);
                resolveThread?.Abort();
            }
            catch
            {
                // ignored
            }
            finally
            {
                OnReceivingCodeComplete = null;
                resolveThread = null;
            }
        }

        private void ResolveThreadHandler()
        {
            // A UsingAutoSplitFile value of 1 starts a new program at each further O-number line.
            var autoSplit = new Configs().UsingAutoSplitFile == 1;
            var enableWordReplacement = configs.EnableWordReplacement;
            var specificOkumaFileName = "";
            var wordReplacements = configs.WordReplacementList.Where(x => x.IsChecked)
                .ToDictionary(k => k.OriginWord, v => v.ReplacementWord);

            while (isWorking)
                try
                {
                    if (!codeLine.TryDequeue(out var line))
                    {
                        Thread.Sleep(25);
                        continue;
                    }

                    OnSingleLineReceived?.Invoke(line);

                    if (enableWordReplacement)
                        foreach (var pair in wordReplacements)
                            line = line.Replace(pair.Key, pair.Value);

                    var lineType = line.GetLineType(configs.ProgramNumberLengthType, startMark, endMark, configs.ResolverType);
                    // The start mark ends the wait, and for Okuma the file name is taken from this
                    // mark line. This check runs before the end-mark check, so the mark that ends
                    // a program cannot also start the next one in the same pass.
                    if (waitStartMark && lineType == CodeLineType.StartEndMark)
                    {
                        if (configs.ResolverType == ResolveType.Okuma)
                            specificOkumaFileName = line.GetOkumaFileName();
                        waitStartMark = false;
                    }

                    if (lineType == CodeLineType.O_Number)
                    {
                        line = line.ReplaceFanucONumberPrefix(configs.ProgramNumberLengthType);
                        // An O-number line also starts a program, so a stream without a leading
                        // mark is still collected.
                        if (waitStartMark) waitStartMark = false;
                    }

                    if (autoSplit)
                        if (lineType == CodeLineType.O_Number && !string.IsNullOrEmpty(fullCodeString))
                        {
                            // The previous program is emitted only if it has an Okuma file name or
                            // contains ':' or 'O' followed by digits; either way the collected
                            // text and validity are reset. For "%", "O0001", "G00", "O0002", the
                            // lines O0001 and G00 are emitted when O0002 arrives.
                            if (configs.ResolverType == ResolveType.Okuma && !string.IsNullOrEmpty(specificOkumaFileName))
                                CallComplete(fullCodeString, isCodeValid, configs.ResolverType, specificOkumaFileName);
                            else if (Regex.IsMatch(fullCodeString, @"[:O]\d{1,}"))
                                CallComplete(fullCodeString, isCodeValid, configs.ResolverType, specificOkumaFileName);

                            fullCodeString = "";
                            specificOkumaFileName = "";
                            isCodeValid = true;
                        }

                    // An end mark completes the program only when it has an Okuma file name or a
                    // program number. Otherwise the mark is ignored and collection goes on.
                    // Completion returns the state to waiting for the next start mark.
                    if (waitEndMark && lineType == CodeLineType.StartEndMark)
                    {
                        if (configs.ResolverType == ResolveType.Okuma && !string.IsNullOrEmpty(specificOkumaFileName))
                        {
                            waitStartMark = true;
                            waitEndMark = false;
                            CallComplete(fullCodeString, isCodeValid, configs.ResolverType, specificOkumaFileName);
                            fullCodeString = "";
                            specificOkumaFileName = "";
                            isCodeValid = true;
                        }
                        else if (Regex.IsMatch(fullCodeString, @"[:O]\d{1,}"))
                        {
                            waitStartMark = true;
                            waitEndMark = false;
                            CallComplete(fullCodeString, isCodeValid, configs.ResolverType, specificOkumaFileName);
                            fullCodeString = "";
                            specificOkumaFileName = "";
                            isCodeValid = true;
                        }
                    }

                    // Every later line that is not a mark line is appended with CRLF and arms the
                    // end-mark wait.
                    if (!waitStartMark && lineType != CodeLineType.StartEndMark)
                    {
                        waitEndMark = true;
                        if (autoSplit && lineType == CodeLineType.O_Number)
                        {
                            var oNum = line.GetONumber(configs.ProgramNumberLengthType);
                            var regex = new Regex(@"[:O]\d{1,}");
                            // Only the first ':' or 'O' with digits is replaced, by 'O' and the
                            // number padded to four digits; with a number of 12, "O12 (PART)"
                            // becomes "O0012 (PART)".
                            var newStr=regex.Replace(line, string.Format("O{0:0000}", oNum), 1);
                            fullCodeString += newStr;
                        }
                        else
                        {
                            fullCodeString += line;
                        }
                        fullCodeString += "\r\n";
                    }
                }
                catch
                {
                    // Any failure while handling a line marks the current program invalid, and the
                    // loop carries on with the next line.
                    isCodeValid = false;
                }
        }

        private void CallComplete(string pureCode, bool isValid, ResolveType resolveType, string specificFileName = "")
        {
            // Completion runs on a task so subscribers do not hold up the resolver; two
            // completions are therefore not guaranteed to arrive in order.
            Task.Factory.StartNew(() =>
            {
                var completeStr = "";
                // Okuma output is "$", the file name and "%" followed by the code; otherwise the
                // code sits between "%" marks, so "O0001\r\nM30\r\n" becomes
                // "%\r\nO0001\r\nM30\r\n%".
                if (resolveType == ResolveType.Okuma)
                    completeStr = "$" + specificFileName + "%\r\n" + pureCode + "%";
                else
                    completeStr = "%\r\n" + pureCode + "%";
                OnReceivingCodeComplete?.Invoke(completeStr, isValid, resolveType, specificFileName);
            });
        }

        public void SaveFile(ReceiveCode receiveCode)
        {
            // A program already saved successfully is not written again; any other status,
            // SaveError included, is retried.
            if (receiveCode.Status == ReceiveStatus.Success) return;

            Task.Factory.StartNew(() =>
            {
                receiveCode.Status = ReceiveStatus.Processing;
                try
                {
                    var code = receiveCode.GetCode();
                    var programNumber = receiveCode.ONumber;
                    var comment = receiveCode.Comment;

                    // The configured extension replaces the file's own, so FileName "PART.TXT"
                    // with ".nc" gives PART.nc in saveTo. The path then goes through
                    // GetUniqueFileInDir before writing.
                    var fileName = new FileInfo(Path.ChangeExtension(Path.Combine(saveTo.FullName, receiveCode.FileName),
                            extension))
                        .GetUniqueFileInDir().FullName;
                    File.WriteAllText(fileName, code, Encoding.Default);

                    receiveCode.FileFullName = fileName;
                    receiveCode.Status = ReceiveStatus.Success;
                }
                catch
                {
                    receiveCode.Status = ReceiveStatus.SaveError;
                }
            });
        }
    }
}
