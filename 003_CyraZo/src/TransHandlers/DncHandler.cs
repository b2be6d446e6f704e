/*
 * Reads an NC program file line by line and turns batches of lines into byte packets for DNC
 * sending. The constructor loads the EIA replacement codes and opens the file as ASCII. NextLines
 * calls TryReadLine repeatedly, adds CRLF to each line, encodes it as ISO or EIA and may add
 * software parity. A batch ends at maxLines, the byte budget, an M30 line or end of file, where a
 * "%" stop mark is added unless the last line already is one. The reader and line counter persist
 * between calls, so lines come out in file order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using CyraZo.Data;
using CyraZo.Reporter;
using CyraZo.Tools;
using CyraZo.Types;
using CyraZo.Extensions;
using CyraZo.ViewModels.DNC;
using System.IO.Ports;

namespace CyraZo.TransHandlers;

/// <inheritdoc />
public class DncHandler : IDisposable
{
    private Configs configs { get; } = new();

    private ParityTools _parityTools = new();

    public DncHandler(FileInfo file)
    {
        // The EIA extra-code table is cleared before the configured map is added, so entries from
        // an earlier configuration do not remain.
        EncodingConverterExtensions.ClearAdditionEIACode();
        foreach (var c in configs.EIAReplaceMap)
            EncodingConverterExtensions.SetAdditionEIACode(Convert.ToByte(c.Key), c.Value);
        try
        {
            File = file;
            FileStreamReader = new StreamReader(file.FullName, Encoding.ASCII);
        }
        catch
        {
            // A file that cannot be opened is reported to the caller with its own error.
            Dispose();
            throw;
        }

        ReporterLogger.Info("ctr");
    }

    ~DncHandler()
    {
        FileStreamReader?.Close();
        FileStreamReader?.Dispose();
        ReporterLogger.Info("dectr");
    }

    private FileInfo File { get; }

    /// <summary>
    /// Zero-based index given to each line read; it only grows, so indices continue across
    /// NextLines calls.
    /// </summary>
    private int counter = 0;

    private StreamReader FileStreamReader { get; set; }

    /// <summary>
    /// Reports false, not end of file, when no reader was created.
    /// </summary>
    public bool IsEOF => FileStreamReader?.EndOfStream ?? false;

    public long FileLength => File.Length;

    /// <inheritdoc />
    public void Dispose()
    {
        FileStreamReader?.Close();
        FileStreamReader?.Dispose();
        ReporterLogger.Info("Dispose");
    }

    /// <summary>
    /// Returns false with a null line at end of stream, or false with an empty line after logging a
    /// read error; the line at index 0 gets a prefix when TransZeroPrefix is set.
    /// </summary>
    private bool TryReadLine(out int index, out string line)
    {
        try
        {
            if (FileStreamReader.EndOfStream)
            {
                index = 0;
                line = null;
                return false;
            }

            index = counter;
            line = FileStreamReader.ReadLine();
            if (index == 0 && configs.TransZeroPrefix)
            {
                // May be useful while the program in TOS computer is in protection mode.
                var prefix = new byte[40];
                Array.Clear(prefix, 0, 20);
                line = Encoding.ASCII.GetString(prefix) + line;
            }

            counter++;
            return true;
        }
        catch (Exception e)
        {
            ReporterLogger.Error(e);
            index = 0;
            line = "";
            return false;
        }
    }

    public List<DNCSendCode> NextLines(int maxLines, int maxWords, DeviceType currentDeviceType)
    {
        try
        {
            var complete = 0;
            var ret = new List<DNCSendCode>();
            for (var i = 0; i < maxLines; i++)
            {
                if (!TryReadLine(out var index, out var line))
                {
                    // A failed read at end of file only ends the batch; any other failure is
                    // thrown, logged below and rethrown to the caller.
                    if (IsEOF) break;
                    throw new Exception();
                }

                // Each line is sent with CRLF, so "G00" becomes five bytes before encoding.
                var buff = Encoding.ASCII.GetBytes(line + "\r\n");

                // Converter from ASCII to CodeEncoder
                if (configs.CodeEncoding is CodeEncoding.ISO)
                {
                    buff = buff.Select(x => x.ASCIIToISO()).ToArray();
                }
                else if (configs.CodeEncoding is CodeEncoding.EIA)
                {
                    buff = buff.Select(x => x.ASCIIToEIA()).ToArray();
                }

                // DNC Serial Port parity determined. (We used a "manual way" for simulating parity on hardware.)
                if (currentDeviceType != DeviceType.RS232 && configs.SoftwareParityCheck)
                {
                    // Values 1 and 2 select odd and even parity; any other value leaves the bytes
                    // without software parity.
                    switch (configs.Parity)
                    {
                        case 1: // Odd parity
                        {
                            _parityTools.AppendParityAndMask(ref buff, buff.Length, Parity.Odd);
                            break;
                        }
                        case 2: // Even parity
                        {
                            _parityTools.AppendParityAndMask(ref buff, buff.Length, Parity.Even);
                            break;
                        }
                        default:
                            break;
                    }
                }

                var sendCode = new DNCSendCode(index, line, buff);

                ret.Add(sendCode);
                complete += buff.Length;

                if (line.IsM30())
                {
                    // If there are comments after M30, reading them.
                    FileStreamReader.ReadToEnd();
                    // The reader is drained so text after M30 is never sent, and the end-of-stream
                    // test below then holds.
                    FileStreamReader.BaseStream.Position = FileStreamReader.BaseStream.Length;
                    break;
                }

                // The byte budget is checked after the line is added, so a batch can exceed
                // maxWords: with maxWords 10 and 7-byte lines, two lines (14 bytes) are returned.
                if (complete >= maxWords) break;
            }

            if (FileStreamReader.EndOfStream && ret.Count > 0)
            {
                var endCode = ret.Last();

                // The stop mark is added only when the last line read is not already a start/end
                // mark.
                if (endCode.CodeLine.GetLineType(1, null, null, configs.ResolverType) is not CodeLineType.StartEndMark)
                {
                    var stopMark = Encoding.ASCII.GetBytes("%");
                    // Converter from ASCII to ISO
                    if (configs.CodeEncoding == CodeEncoding.ISO)
                    {
                        stopMark = stopMark.Select(x => x.ASCIIToISO()).ToArray();
                    }
                    // Converter from ASCII to EIA
                    else if (configs.CodeEncoding == CodeEncoding.EIA)
                    {
                        stopMark = stopMark.Select(x => x.ASCIIToEIA()).ToArray();
                    }

                    // Off RS232 the mark takes the same software parity as the lines before it.
                    if (currentDeviceType != DeviceType.RS232 && configs.SoftwareParityCheck)
                        _parityTools.AppendParityAndMask(ref stopMark, stopMark.Length, (Parity) configs.Parity);

                    var stopMarkCode = new DNCSendCode(endCode.Index + 1, "%", stopMark);
                    ret.Add(stopMarkCode);
                }
            }

            return ret;
        }
        catch (Exception e)
        {
            ReporterLogger.Error(e);
            throw;
        }
    }
}
