/*
 * Splits delimited text into rows and fields, and builds escaped delimited lines for writing.
 * New2ExplodeToStrings scans a character array once, tracking quoted fields, doubled quotes and
 * CRLF or LF row ends, and SmartSplit keeps its first row. For output, ProcessReservedInArray
 * quotes and escapes each field and ImplodeToLine joins the results, as SaveDataTableAsCsv does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExpertMath
{
    public static class CsvProcessor
    {
        /// <summary>
        /// Only the first row is returned. Empty input gives one empty field.
        /// </summary>
        public static string[] SmartSplit(string line, char delimiter)
        {
            string[][] csv1 = New2ExplodeToStrings(line.ToCharArray(), delimiter);
            if (csv1.Length != 0)
                return csv1[0];
            else
                return new string[] { "" };
        }

        /// <summary>
        /// Returns the first candidate delimiter found outside quotes, or '\0' if none appears.
        /// Each quote toggles the in-quotes state, so a doubled quote has no net effect.
        /// </summary>
        static char GetActiveDelimiter(char[] csvFile, string delimiters)
        {
            char res = '\0';
            bool str = false;

            for (int i = 0; i < csvFile.Length; i++)
            {
                if (csvFile[i] == '"')
                {
                    if (str == true)
                        str = false;
                    else
                        str = true;
                }

                if (str == false)
                {
                    for (int j = 0; j < delimiters.Length; j++)
                    {
                        if (csvFile[i] == delimiters[j])
                        {
                            res = delimiters[j];
                            return res;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// str means inside quotes and index is where the current field starts. quote holds the
        /// position of a closing quote or of a '\r', or -1. part tells AddFieldToList to append to
        /// the previous field, which joins text split at a doubled quote.
        /// </summary>
        public static string[][] New2ExplodeToStrings(char[] csv, char delimiter)
        {
            bool str = false;
            bool part = false;
            int index = 0;
            int quote = -1;
            List<string[]> csvOut = new List<string[]>();
            List<string> lineOut = new List<string>();

            for (int i = 0; i < csv.Length; i++)
            {
                if (str == true)//если положенные кавычки
                {
                    if (csv[i] == '"')//закрывающий
                    {
                        // A closing quote at the end of input ends both the field, without the
                        // quote, and the row.
                        if (i + 1 == csv.Length)//обрубили при последней ячейке
                        {
                            AddFieldToList(ref csv, lineOut, index, i - index, ref part);
                            csvOut.Add(lineOut.ToArray());
                            lineOut.Clear();
                            break;
                        }
                        if (csv[i + 1] == '"')//экранированный
                        {
                            // Doubled quote: the text up to and including the first quote is
                            // emitted, and part joins the next piece to it. Traced: "a""b",c gives
                            // a"b and c.
                            AddFieldToList(ref csv, lineOut, index, i - index + 1, ref part);
                            part = true;
                            index = i + 2;
                            i++;
                            continue;
                        }

                        str = false;
                        quote = i;
                    }
                }
                else
                {
                    if (csv[i] == delimiter)
                    {
                        // The closing quote sits just before the delimiter, so the length is cut
                        // by one to leave it out.
                        if (quote == i - 1 && quote != -1)//если конец кавычек
                        {
                            AddFieldToList(ref csv, lineOut, index, i - index - 1, ref part);
                        }
                        else
                        {
                            AddFieldToList(ref csv, lineOut, index, i - index, ref part);
                        }

                        index = i + 1;
                        quote = -1;
                    }
                    else
                        if (csv[i] == '"')
                        {
                            // A quote opens a quoted field only at the very start of a field. In
                            // 5x"6 the quote stays as a literal character.
                            if (index == i) //если впервые
                            {
                                str = true;
                                index = i + 1;
                            }
                            //else = это неожиданная кавычка, т.е.5x"6x42
                        }
                        else
                            if (csv[i] == '\r')
                            {
                                if (quote == i - 1 && quote != -1)//если конец кавычек
                                {
                                }
                                else
                                {
                                    // Records the '\r' so that a following '\n' can drop it from
                                    // the field.
                                    quote = i;
                                }
                            }
                            else
                                if (csv[i] == '\n')
                                {
                                    if (quote == i - 1 && quote != -1)//если конец кавычек
                                    {
                                        // After a closing quote, one character is dropped; after a
                                        // quoted field followed by CRLF, the quote position set
                                        // earlier cuts the field before the quote. Traced: ab CRLF
                                        // gives ab.
                                        AddFieldToList(ref csv, lineOut, index, i - index - 1, ref part);
                                    }
                                    else
                                        if (quote == -1)
                                        {
                                            AddFieldToList(ref csv, lineOut, index, i - index, ref part);
                                        }
                                        else
                                        {
                                            AddFieldToList(ref csv, lineOut, index, quote - index, ref part);
                                        }

                                    csvOut.Add(lineOut.ToArray());
                                    lineOut.Clear();
                                    index = i + 1;
                                    quote = -1;
                                    // continue skips the end-of-input check, so a trailing newline
                                    // does not add an empty row.
                                    continue;
                                }
                }

                // At the end of input a trailing delimiter adds an empty last field, so "a," gives
                // a and an empty string.
                if (i + 1 == csv.Length)//обрубили при последней ячейке
                {
                    if (csv[i] == delimiter)
                    {
                        AddFieldToList(ref csv, lineOut, index, 0, ref part);
                    }
                    else
                    {
                        AddFieldToList(ref csv, lineOut, index, i - index + 1, ref part);
                    }

                    csvOut.Add(lineOut.ToArray());
                    lineOut.Clear();
                    break;
                }
            }

            return csvOut.ToArray();
        }

        /// <summary>
        /// Copies count characters starting at index; count 0 at the array's end is valid and gives
        /// an empty string.
        /// </summary>
        static void AddFieldToList(ref char[] source, List<string> dest, int index, int count, ref bool isPart)
        {
            if (isPart)
            {
                dest[dest.Count - 1] += new string(source, index, count);
                isPart = false;
            }
            else
            {
                dest.Add(new string(source, index, count));
            }
        }

        /// <summary>
        /// Null or empty input gives "". Traced: ["ab","c"] with ';' gives length 3+2-1=4 and
        /// "ab;c".
        /// </summary>
        public static string ImplodeToLine(string[] stringsInLine, char delimiter)
        {
            int index = 0;
            int strsLength = 0;
            int i = 0;

            if (stringsInLine == null || stringsInLine.Length == 0)
                return "";

            foreach (string s in stringsInLine)
            {
                strsLength += s.Length + 1;
            }

            // One less than the summed lengths, because no delimiter follows the last field.
            char[] output = new char[strsLength - 1];

            for (i = 0; i < stringsInLine.Length - 1; i++)
            {
                stringsInLine[i].CopyTo(0, output, index, stringsInLine[i].Length);
                index += stringsInLine[i].Length + 1;
                output[index - 1] = delimiter;
            }
            stringsInLine[i].CopyTo(0, output, index, stringsInLine[i].Length);
            
            return new string(output);
        }

        /// <summary>
        /// Returns a new array and leaves the input unchanged.
        /// </summary>
        public static string[] ProcessReservedInArray(string[] stringArray)
        {
            string[] strArr = new string[stringArray.Length];

            for (int i = 0; i < stringArray.Length; i++)
            {
                strArr[i] = ProcessReservedSymbols(stringArray[i]);
            }
            return strArr;
        }

        /// <summary>
        /// The buffer is twice the input length, enough for a string made entirely of quotes.
        /// Traced: 5" becomes "5""" (the doubled quote, then the surrounding quotes).
        /// </summary>
        private static string ProcessReservedSymbols(string str)
        {
            bool needsQuotes = false;
            char[] s = new char[str.Length*2];
            int index = 0;

            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '"')
                {
                    s[index] = '"'; s[index + 1] = '"';
                    index += 2;
                    needsQuotes = true;
                    
                }
                else
                {
                    // Comma, semicolon and newline always force quoting, whatever delimiter the
                    // caller later joins with.
                    if (str[i] == ',' || str[i] == ';' || str[i] == '\n')
                        needsQuotes = true;

                    s[index] = str[i];
                    index++;
                }
            }

            char[] output = new char[index];
            for (int i = 0; i < index; i++)
            {
                output[i] = s[i];
            }

            str = new string(output);

            if (needsQuotes)
            {
                str = str.Insert(0, "\"");
                str += "\"";
            }
            return str;
        }
    }
}
