/*
 * Extension methods on strings for NC program text: decoding a base64 image, classifying a program
 * line, and extracting the O number, program comment, M30 check or OKUMA file name. The int
 * oNumLenType argument chooses the digit rule for O numbers: 2 allows any length, and any other
 * value matches one to four digits. Parenthesised comments are stripped before a line is
 * classified or tested for M30, so text inside them does not decide the result.
 * ReplaceFanucONumberPrefix depends on GetONumber, which throws InvalidCastException when no O
 * number is found.
 */
namespace CyraZo.Extensions
{
    using CyraZo.Types;
    using System;
    using System.IO;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Text.RegularExpressions;
    public static class StringExtensions
    {
        public static ImageSource Base64ToImageSource(this string base64)
        {
            try
            {
                // Any failure, whether bad base64 or bytes that do not decode as an image, returns
                // null instead of throwing.
                var bytes = Convert.FromBase64String(base64);

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = new MemoryStream(bytes);
                bitmapImage.EndInit();
                // The Image control only wraps the bitmap, and its Source is the same BitmapImage
                // object.
                var image = new Image { Source = bitmapImage };
                return image.Source;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 判定程式行型態
        /// </summary>
        /// <returns></returns>
        public static CodeLineType GetLineType(this string line, int oNumLenType, string startMark = null, string endMark = null,
            ResolveType resolveType = ResolveType.General)
        {
            // A null start or end mark falls back to "%", which is the usual tape start and end
            // marker.
            startMark = startMark ?? "%";
            endMark = endMark ?? "%";

            // Trims only spaces from the ends. Tabs and line breaks are kept.
            line = line.Trim(' ');

            //移除註解描述在進行查找
            if (oNumLenType == 2)
            {
                // Removes each innermost parenthesised group, so "O0003 (CARRIER AP4028)" becomes
                // "O0003 " before any check. The checks run in order and the first match decides
                // the type.
                line = Regex.Replace(line, "\\([^\\(\\)]+\\)", "");
                // For OKUMA, a start mark counts only after a "$O<digits>..." header, for example
                // "$O100.MIN%". For other controls, any line containing the mark counts.
                if (resolveType == ResolveType.Okuma)
                {
                    //$開頭
                    if (!string.IsNullOrEmpty(startMark) && Regex.IsMatch(line, $"\\$(O(\\d{{1,}}).+)\\s{{0,}}{startMark}"))
                    {
                        return CodeLineType.StartEndMark;
                    }
                }
                else
                {
                    //開頭
                    if (!string.IsNullOrEmpty(startMark) && line.Contains(startMark))
                    {
                        return CodeLineType.StartEndMark;
                    }
                }
                //結尾
                if (!string.IsNullOrEmpty(endMark) && line.Contains(endMark))
                {
                    // With the default marks, a bare "%" line returns StartEndMark in both modes
                    // through this end-mark check.
                    return CodeLineType.StartEndMark;
                }
                // GOTO is tested before N numbers, so "N10 GOTO20" is classed as a GOTO statement.
                if (Regex.IsMatch(line, @"GOTO\d+"))
                {
                    return CodeLineType.GotoStatement;
                }
                // A line that starts with O or a colon followed by digits is a program number, for
                // example "O0003" or ":0003".
                if (Regex.IsMatch(line, @"^[:O]\d{1,}"))
                {
                    return CodeLineType.O_Number;
                }
                if (Regex.IsMatch(line, $@"{startMark}\s{{0,}}[:O]\d{{1,}}"))
                {
                    return CodeLineType.O_Number;
                }
                // "N10 G01 X1.5" stops here as N_Number. "G01 X1.5" falls through to
                // OperationStatement. Blank or comment-only lines return None.
                if (Regex.IsMatch(line, @"N\d+"))
                {
                    return CodeLineType.N_Number;
                }
                if (Regex.IsMatch(line, @"[A-Z][-.\d]+"))
                {
                    return CodeLineType.OperationStatement;
                }
                return CodeLineType.None;
            }
            else
            {
                // Same order of checks as above, but O numbers match one to four digits. The
                // patterns are not anchored at the end, so "O12345" still counts as an O number.
                line = Regex.Replace(line, "\\([^\\(\\)]+\\)", "");
                if (resolveType == ResolveType.Okuma)
                {
                    //$開頭
                    if (!string.IsNullOrEmpty(startMark) && Regex.IsMatch(line, $"\\$(O(\\d{{1,4}}).+)\\s{{0,}}{startMark}"))
                    {
                        return CodeLineType.StartEndMark;
                    }
                }
                else
                {
                    //開頭
                    if (!string.IsNullOrEmpty(startMark) && line.Contains(startMark))
                    {
                        return CodeLineType.StartEndMark;
                    }
                }
                //結尾
                if (!string.IsNullOrEmpty(endMark) && line.Contains(endMark))
                {
                    return CodeLineType.StartEndMark;
                }
                if (Regex.IsMatch(line, @"GOTO\d+"))
                {
                    return CodeLineType.GotoStatement;
                }
                if (Regex.IsMatch(line, @"^[:O]\d{1,4}"))
                {
                    return CodeLineType.O_Number;
                }
                if (Regex.IsMatch(line, $@"{startMark}\s{{0,}}[:O]\d{{1,4}}"))
                {
                    return CodeLineType.O_Number;
                }
                if (Regex.IsMatch(line, @"N\d+"))
                {
                    return CodeLineType.N_Number;
                }
                if (Regex.IsMatch(line, @"[A-Z][-.\d]+"))
                {
                    return CodeLineType.OperationStatement;
                }
                return CodeLineType.None;
            }
        }

        /// <summary>
        /// 代替FANUC 程式名稱
        /// I.E O的部份會轉換為字串 :0003 (CARRIER AP4028) 轉換成 O3 (CARRIER AP4028)
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string ReplaceFanucONumberPrefix(this string code, int oNumLenType)
        {
            // ":0003 (CARRIER AP4028)" gives the number 3, and the colon match is then replaced
            // with "O3". Every colon-digits match in the text gets that same number.
            var oNumber = GetONumber(code, oNumLenType);
            string pattern = oNumLenType == 2 ? @"[:](\d+)" : @"[:](\d{1,4})";
            code = Regex.Replace(code, pattern, $"O{oNumber}");
            return code;
        }
        /// <summary>
        /// 取得NS檔案的O數值
        /// I.E O0003 (CARRIER AP4028) => 3
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        /// <exception cref="InvalidCastException"></exception>
        public static uint GetONumber(this string code, int oNumLenType)
        {
            Match match = null;
            if (oNumLenType == 2)
            {
                // Takes the first O or colon followed by digits anywhere in the text. Leading
                // zeros vanish in the parse, so "O0003" gives 3.
                match = Regex.Match(code, @"[O:](\d{1,})");
            }
            else
            {
                // Matches at most four digits, so "O12345" gives 1234.
                match = Regex.Match(code, @"[O:](\d{1,4})");
            }
            if (match.Success)
            {
                return uint.Parse(match.Groups[1].Value.Trim());
            }
            // Thrown when no O number is found. Callers such as ReplaceFanucONumberPrefix let it
            // propagate.
            throw new InvalidCastException();
        }

        /// <summary>
        /// 取得NS檔案的程式註解
        /// I.E O0003 (CARRIER AP4028) => CARRIER AP4028
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string GetComment(this string code, int oNumLenType, bool advanceComment)
        {
            Match match = null;
            if (oNumLenType == 2)
            {
                // The greedy group runs to the last ")" on the line, so nested or repeated
                // parentheses after the number are all kept.
                match = Regex.Match(code, @"[O:]\d{1,}\s{0,}\((.{0,})\)");
            }
            else
            {
                match = Regex.Match(code, @"[O:]\d{1,4}\s{0,}\((.{0,})\)");
            }
            if (match.Success && match.Groups.Count > 0)
            {
                return match.Groups[1].Value.Trim();
            }
            else
            {
                //有啟用進階註解
                if (advanceComment)
                {
                    // The fallback, used only with advanced comments, needs whitespace on both
                    // sides of the parentheses. For example, "G00 (ROUGH) X1" gives "ROUGH".
                    match = Regex.Match(code, @"\s+\((.+)\)\s+");
                    if (match.Success && match.Groups.Count > 0)
                    {
                        return match.Groups[1].Value.Trim();
                    }
                }
                // An empty string, never null, means no comment was found.
                return "";
            }
        }

        /// <summary>
        /// NS檔案讀取第一行的註解
        /// I.E :0003 (CARRIER AP4028) => CARRIER AP4028
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string GetFirstCommentWithoutONumber(this string code)
        {
            // Needs at least one whitespace between "%" and the parentheses. "% (ABC)" gives
            // "ABC", but "%(ABC)" gives "".
            var match = Regex.Match(code, @"%\s+\((.+)\)");
            if (match.Success && match.Groups.Count > 0)
            {
                return match.Groups[1].Value.Trim();
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// 判斷是否為 M30
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static bool IsM30(this string line)
        {
            // Comments are removed first, so "(M30)" alone does not count. The check is
            // case-insensitive.
            line = Regex.Replace(line, "\\([^\\(\\)]+\\)", "");
            return line.ToUpper().Contains("M30");
        }
        
        /// <summary>
        /// 依照OKUMA需求 取得註解檔名
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static string GetOkumaFileName(this string line)
        {
            // Returns the text between "$" and "%", starting at the O number. For example,
            // "$O100.MIN%" gives "O100.MIN". Without a "%" the result is empty.
            var match = Regex.Match(line, @"\$(O\d{1,}.+\s{0,})%");
            if (!match.Success || match.Groups.Count < 1)
            {
                return string.Empty;
            }
            return match.Groups[1].Value;
        }
    }
}
