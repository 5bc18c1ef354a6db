/*
 * Static helpers for culture selection, finding a PION drive, binary and XML file storage, the
 * bearing library, RMS selection, sample-file naming and CSV export. Sample files have three name
 * forms: the file name, a readable label, and a "unified" dd_MM_yyyy_HH_mm_ss string; the private
 * converters connect them. SelectedCultureInfo, IsUsing_en_US_Culture and DBPath are shared static
 * state. Call InitValue_IsUsing_en_US_Culture before Set_Selected_Culture_For_CurrentThread, and
 * set DBPath before any of the sample-listing methods, because both are read without checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using ExpertMath.Properties;

using ZedGraph;
using System.Data;
using Localization;


namespace ExpertMath
{
    public static class CommonUtils
    {
        /// <summary>
        /// Set only by InitValue_IsUsing_en_US_Culture and reads false until that call.
        /// </summary>
        public static bool IsUsing_en_US_Culture { get; private set; }

        /// <summary>
        /// Applied to threads by Set_Selected_Culture_For_CurrentThread; holds en-US until
        /// InitValue_IsUsing_en_US_Culture picks a culture.
        /// </summary>
        private static CultureInfo SelectedCultureInfo = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// An explicit true or false wins. Null means the choice is made from the machine's current
        /// culture.
        /// </summary>
        public static void InitValue_IsUsing_en_US_Culture(Nullable<bool> isUsing_en_US_Culture)
        {
            if (isUsing_en_US_Culture == null)
            {
                System.Globalization.CultureInfo ci1 = System.Globalization.CultureInfo.CurrentCulture;
                System.Globalization.CultureInfo ci2 = System.Globalization.CultureInfo.CreateSpecificCulture("ru-RU");

                // If the current culture equals ru-RU this gives false, so Russian is used; any
                // other culture, for example de-DE, gives true and en-US.
                isUsing_en_US_Culture = ci1.Equals(ci2) == false;
            }

            IsUsing_en_US_Culture = (bool)isUsing_en_US_Culture;

            if (IsUsing_en_US_Culture == true)
                SelectedCultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            else
                SelectedCultureInfo = CultureInfo.CreateSpecificCulture("ru-RU");
        }

        /// <summary>
        /// Affects only the calling thread, so each worker thread must call it. CurrentCulture
        /// changes number parsing and formatting, such as the fallback parse in LoadBearingParam
        /// and the String.Format in Diagnose. CurrentUICulture changes which localized resources
        /// load.
        /// </summary>
        public static void Set_Selected_Culture_For_CurrentThread()
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = SelectedCultureInfo;
            System.Threading.Thread.CurrentThread.CurrentCulture = SelectedCultureInfo;
        }

        public static string TryConnectToPion_AndGetDriveLetter()
        {
            string drive = null;

            // Tries every letter from a to z in order and stops at the first drive that matches.
            for (char letter = 'a'; letter <= 'z'; letter += (char)1)
            {
                
                // Reading VolumeLabel throws for letters with no drive or a drive that is not
                // ready; the empty catch moves on to the next letter.
                try
                {
                    System.IO.DriveInfo driveInfo = new System.IO.DriveInfo(letter.ToString());
                    
                    // ToLower makes the match case-insensitive, so any label containing "pion",
                    // such as "PION-3", is accepted.
                    if (driveInfo.VolumeLabel.ToLower().Contains("pion") || driveInfo.VolumeLabel.ToLower().Contains("pion-3"))
                    {
                        // Returned as a root path, for example "e:\".
                        drive = letter.ToString() + ":\\";
                        break;
                    }
                }
                catch
                { ; }
            }

            // Null when no drive letter matched.
            return drive;
        }

        // ВЫБОРКИ
        public static MathLib.Sample loadSample(string sampleFilePath)
        {
            // FileMode.Open throws if the file is missing. The cast throws if the root object is
            // not a Sample.
            using (FileStream fs = new FileStream(sampleFilePath, FileMode.Open))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder rejects any type outside the allowed set before it is created.
                formatter.Binder = new KnownTypesBinder();
                return (MathLib.Sample)formatter.Deserialize(fs);
            }
        }

        public static void saveSample(MathLib.Sample sample, string sampleFilePath)
        {
            // FileMode.Create truncates an existing file. No binder is needed when writing.
            using (Stream fs = new FileStream(sampleFilePath, FileMode.Create))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(fs, sample);
            }
        }

        // Sample and reference-curve files are read back only as this library's, ZedGraph's and
        // System.Drawing's types, primitives and strings, and arrays and lists of them.
        private class KnownTypesBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Resolves the assembly-qualified name. An unresolvable or disallowed type throws
            /// SerializationException carrying the type name, which aborts the whole Deserialize
            /// call.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsKnown(type))
                    throw new System.Runtime.Serialization.SerializationException(typeName);
                return type;
            }

            /// <summary>
            /// Recurses through array element types and List&lt;T&gt; arguments. For example,
            /// List&lt;double[]&gt; passes via List, then double[], then double as a primitive.
            /// Dictionary&lt;,&gt; fails, and so does DateTime, because it is neither primitive nor
            /// in an allowed namespace or assembly.
            /// </summary>
            private static bool IsKnown(Type type)
            {
                if (type.IsArray)
                    return IsKnown(type.GetElementType());
                // List<T> is the only generic type definition allowed, and its argument must pass
                // as well.
                if (type.IsGenericType)
                    return type.GetGenericTypeDefinition() == typeof(List<>) && IsKnown(type.GetGenericArguments()[0]);
                // MathLib's assembly and the assembly holding GraphObjList are allowed in full;
                // System.Drawing is matched by namespace name.
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type.Namespace == "System.Drawing"
                    || type.Assembly == typeof(MathLib).Assembly || type.Assembly == typeof(GraphObjList).Assembly;
            }
        }

        // ЭТАЛОН
        public static List<GraphObjList> loadStandart(string filePath)
        {
            // Reads a list of reference curve sets, with the same type restriction as samples.
            using (FileStream fs = new FileStream(filePath, FileMode.Open))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new KnownTypesBinder();
                return (List<GraphObjList>)formatter.Deserialize(fs);
            }
        }

        /// <summary>
        /// Overwrites any existing file at filePath.
        /// </summary>
        public static void saveStandart(string filePath, List<GraphObjList> temp)
        {
            using (Stream fs = new FileStream(filePath, FileMode.Create))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(fs, temp);
            }
        }

        // Подшипники
        public static void LoadBearingParam(List<BearingParam> bearingLib, string applicationStartupPath, string dBPath)
        {
            // Rows go into this temporary list, and bearingLib is replaced only at the end. If
            // bearing.xml cannot be read, the exception propagates and the caller's list is left
            // unchanged.
            List<BearingParam> bearingListTemp = new List<BearingParam>();
            DataSet dsBearings = new DataSet();
            DataSet dsBearings_User = new DataSet();

            // Throws if the built-in file is missing or holds no table, since Tables[0] is indexed
            // directly.
            dsBearings.ReadXml(applicationStartupPath + "\\bearing.xml");

            // здесь создаётся таблица описаний подшипников. В ней объекты BearingParam
            for (int i = 0; i < dsBearings.Tables[0].Rows.Count; i++)
            {
                try
                {
                    BearingParam temp = new BearingParam();
                    // Column layout: 0 is the name, and 6 to 9 are BPFO, BPFI, BSF and FTF.
                    // Columns 1 to 5 are not read.
                    temp.name = dsBearings.Tables[0].Rows[i].ItemArray[0].ToString();

                    // Decimal commas become dots before the invariant parse, so "3,57" gives 3.57.
                    string strTemp = dsBearings.Tables[0].Rows[i].ItemArray[6].ToString().Replace(',', '.');
                    temp.BPFO = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                    strTemp = dsBearings.Tables[0].Rows[i].ItemArray[7].ToString().Replace(',', '.');
                    temp.BPFI = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                    strTemp = dsBearings.Tables[0].Rows[i].ItemArray[8].ToString().Replace(',', '.');
                    temp.BSF = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                    strTemp = dsBearings.Tables[0].Rows[i].ItemArray[9].ToString().Replace(',', '.');
                    temp.FTF = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                    bearingListTemp.Add(temp);
                }
                catch
                {
                    // Second attempt parses the same text with the current thread culture. A row
                    // that fails both attempts is skipped without notice.
                    try
                    {
                        BearingParam temp = new BearingParam();
                        temp.name = dsBearings.Tables[0].Rows[i].ItemArray[0].ToString();

                        string strTemp = dsBearings.Tables[0].Rows[i].ItemArray[6].ToString().Replace(',', '.');
                        temp.BPFO = Convert.ToDouble(strTemp);

                        strTemp = dsBearings.Tables[0].Rows[i].ItemArray[7].ToString().Replace(',', '.');
                        temp.BPFI = Convert.ToDouble(strTemp);

                        strTemp = dsBearings.Tables[0].Rows[i].ItemArray[8].ToString().Replace(',', '.');
                        temp.BSF = Convert.ToDouble(strTemp);

                        strTemp = dsBearings.Tables[0].Rows[i].ItemArray[9].ToString().Replace(',', '.');
                        temp.FTF = Convert.ToDouble(strTemp);

                        bearingListTemp.Add(temp);
                    }
                    catch { ; }
                }
            }

            try
            {
                // dBPath is joined with no separator, so it must end with one. A missing or
                // malformed user file is swallowed by the outer catch, and only the built-in
                // entries remain.
                dsBearings_User.ReadXml(dBPath + "user_bearings.xml");

                for (int i = 0; i < dsBearings_User.Tables[0].Rows.Count; i++)
                {
                    try
                    {
                        BearingParam temp = new BearingParam();
                        temp.name = dsBearings_User.Tables[0].Rows[i].ItemArray[0].ToString();

                        string strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[6].ToString().Replace(',', '.');
                        temp.BPFO = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                        strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[7].ToString().Replace(',', '.');
                        temp.BPFI = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                        strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[8].ToString().Replace(',', '.');
                        temp.BSF = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                        strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[9].ToString().Replace(',', '.');
                        temp.FTF = Convert.ToDouble(strTemp, CultureInfo.InvariantCulture);

                        // User rows are appended after the built-in ones. A repeated name is not
                        // merged, so the list can hold two entries with the same name.
                        bearingListTemp.Add(temp);
                    }
                    catch 
                    {
                        try
                        {
                            BearingParam temp = new BearingParam();
                            temp.name = dsBearings_User.Tables[0].Rows[i].ItemArray[0].ToString();

                            string strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[6].ToString().Replace(',', '.');
                            temp.BPFO = Convert.ToDouble(strTemp);

                            strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[7].ToString().Replace(',', '.');
                            temp.BPFI = Convert.ToDouble(strTemp);

                            strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[8].ToString().Replace(',', '.');
                            temp.BSF = Convert.ToDouble(strTemp);

                            strTemp = dsBearings_User.Tables[0].Rows[i].ItemArray[9].ToString().Replace(',', '.');
                            temp.FTF = Convert.ToDouble(strTemp);

                            bearingListTemp.Add(temp);
                        }
                        catch { ; }
                    }
                }
            }
            catch { ; }

            // Clears and refills the caller's list, so other holders of the same List instance see
            // the new contents.
            bearingLib.Clear();
            bearingLib.AddRange(bearingListTemp);
        }

        // ПАСПОРТ
        public static Passport tryLoadPassport_IfExist_NoError_FromAbsPath(string unitDirAbsolutePath)
        {
            // Three outcomes let callers tell them apart: null when passport.xml is absent, an
            // empty Passport when it exists but cannot be read, or the loaded passport.
            try
            {
                if (File.Exists(unitDirAbsolutePath + @"\passport.xml"))
                    return loadPassport_FromAbsPath(unitDirAbsolutePath);
                else
                    return null;
            }
            catch { return new Passport(); }
        }

        //@@ Возвращает паспорт, если он есть и возвращает пустой паспорт - если паспорта нет
        public static Passport loadPassport_NoError_FromAbsPath(string unitDirAbsolutePath)
        {
            // Any failure, including a missing file or malformed XML, gives a new empty Passport.
            try 
            {
                return loadPassport_FromAbsPath(unitDirAbsolutePath);
            }
            catch 
            { return new Passport(); }
        }

        //@@ Даёт ошибку, если паспорта нет вообще
        public static Passport loadPassport_FromAbsPath(string unitDirAbsolutePath)
        {
            // unitDirAbsolutePath must not end with a separator, because "\passport.xml" is
            // appended directly. Throws if the file is missing or does not deserialize.
            using (FileStream fs = new FileStream(unitDirAbsolutePath + @"\passport.xml", FileMode.Open))
            {
                XmlSerializer xser = new XmlSerializer(typeof(Passport));
                return (Passport)xser.Deserialize(fs);
            }
        }

        public static void savePassport_ToAbsPath(Passport passport, string unitDirAbsolutePath)
        {
            // Overwrites an existing passport. The directory must already exist.
            using (Stream fs = new FileStream(unitDirAbsolutePath + @"\passport.xml", FileMode.Create))
            {
                XmlSerializer xser = new XmlSerializer(typeof(Passport));
                xser.Serialize(fs, passport);
            }
        }

        public static Bearing GetPassportBearing_ByPointName(Passport passport, string point)
        {
            // First bearing whose name equals the point name, compared ordinally and
            // case-sensitively; null when none matches.
            return passport.bearing.Where(bear => bear.name == point).FirstOrDefault();
        }

        public static int GetPassportBearingIndex_ByPointName(Passport passport, string point)
        {
            // passport.bearing is a List, so FindIndex gives -1 when nothing matches.
            return passport.bearing.FindIndex(bear => bear.name == point);
        }

        /// <summary>
        /// f_start and f_stop both zero means "no range selected": RMS comes from the accel signal.
        /// Any other pair takes the RMS over that band of the sp spectrum, with samplingFreq passed
        /// along.
        /// </summary>
        public static double FindRMS_BySelectedRange(double[] accel, double[] sp, double samplingFreq, int f_start, int f_stop)
        {
            // ИЩЕМ СКЗ ПРИ УСЛОВИИ ВЫБРАННОГО ДИАПАЗОНА
            if (f_start == 0 && f_stop == 0)
                return MathLib.findRMS(ref accel);
            else
                return MathLib.findRMSPeriod(ref sp, samplingFreq, f_start, f_stop);
        }

        // СЛУЖЕБНЫЕ
        public static string DBPath { get; set; }

        /// <summary>
        /// DBPath and path are joined as plain strings. GetFiles throws if the directory does not
        /// exist.
        /// </summary>
        public static string[] GetSampleFilesNamesAt(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(DBPath + path);
            FileInfo[] FileNames = dir.GetFiles("*.bin");

            string[] str = new string[FileNames.Length];

            // Sorts by the date encoded in each file name, not by file system order.
            Array.Sort(FileNames, 0, FileNames.Length, new FileSort());

            for (int i = 0; i < FileNames.Length; i++)
                str[i] = Path.GetFileNameWithoutExtension(FileNames[i].FullName);

            return str;
        }

        // СОРТИРОВКА для списка имен файлов
        class FileSort : System.Collections.IComparer
        {
            /// <summary>
            /// Expects names of the form dd_MM_yyyy_HH_mm_ss with optional further parts, and
            /// builds a DateTime with year from part 2, month from part 1 and day from part 0.
            /// </summary>
            public int Compare(object x, object y)
            {
                FileInfo xx = x as FileInfo;
                FileInfo yy = y as FileInfo;

                string[] xname = Regex.Split(Path.GetFileNameWithoutExtension(xx.FullName), @"[_]");
                string[] yname = Regex.Split(Path.GetFileNameWithoutExtension(yy.FullName), @"[_]");

                try
                {
                    DateTime temp1 = new DateTime(
                        Int32.Parse(xname[2]), Int32.Parse(xname[1]), Int32.Parse(xname[0]),
                        Int32.Parse(xname[3]), Int32.Parse(xname[4]), Int32.Parse(xname[5]));

                    DateTime temp2 = new DateTime(
                        Int32.Parse(yname[2]), Int32.Parse(yname[1]), Int32.Parse(yname[0]),
                        Int32.Parse(yname[3]), Int32.Parse(yname[4]), Int32.Parse(yname[5]));

                    // Ascending, so older samples come first.
                    return DateTime.Compare(temp1, temp2);
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Lists .frq files in GetFiles order, not sorted. Each name gets one alarm digit appended.
        /// </summary>
        public static string[] GetSampleFilesNamesWithAlarms(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(DBPath + path);
            FileInfo[] FileNames = dir.GetFiles("*.frq");

            string[] str = new string[FileNames.Length];

            int alarm = 0;
            for (int i = 0; i < FileNames.Length; i++)
            {
                str[i] = Path.GetFileNameWithoutExtension(FileNames[i].FullName);

                try
                {
                    // Only the first line is read. An empty file gives null, which Convert.ToInt16
                    // turns into 0.
                    using (StreamReader reader = new StreamReader(FileNames[i].FullName))
                        alarm = Convert.ToInt16(reader.ReadLine());

                    // Only a single digit is kept. A first line of "7" gives "name7"; "15" or "-1"
                    // gives "name0".
                    if (alarm >= 0 && alarm <= 9)
                        str[i] += alarm;
                    else
                        str[i] += 0;
                }
                catch { str[i] += 0; }
            }

            return str;
        }

        /// <summary>
        /// Needs exactly seven underscore-separated parts with a four-character year; otherwise
        /// returns null. The localized Выборка resource is followed by dd.MM.yy HH:mm:ss, and the
        /// seventh part is ignored.
        /// </summary>
        public static string SampleFileNameToReadibleName(string fileNameWithoutExtension)
        {
            string readibleName = null;
            string[] parts = fileNameWithoutExtension.Split('_');

            if (parts.Length == 7)
                if (parts[2].Length == 4)
                    readibleName = Localization.Resources.Выборка + " " + parts[0] + "." + parts[1] + "." + parts[2].Substring(2, 2) + " " + parts[3] + ":" + parts[4] + ":" + parts[5];

            return readibleName;
        }

        /// <summary>
        /// Возвращает unified DateTime string для файла выборки, либо null, если имя не выборки
        /// </summary>
        private static string SampleFileNameToUnifiedDateTimeString(string fileNameWithoutExtension)
        {
            // Same shape check as SampleFileNameToReadibleName. Only the hour is zero-padded, so
            // an hour part "9" becomes "09", and the seventh part is dropped. The result then
            // matches the format produced by DateTimeToUnifiedDateTimeString.
            string unifiedDtString = null;
            string[] parts = fileNameWithoutExtension.Split('_');

            if (parts.Length == 7)
                if (parts[2].Length == 4)
                    unifiedDtString = parts[0] + "_" + parts[1] + "_" + parts[2] + "_" + (parts[3].Length == 1 ? "0" + parts[3] : parts[3]) + "_" + parts[4] + "_" + parts[5];

            return unifiedDtString;
        }

        /// <summary>
        /// Возвращает unified DateTime string для объекта DateTime
        /// </summary>
        private static string DateTimeToUnifiedDateTimeString(DateTime dateTime)
        {
            // Underscores are literal, so the text is comparable with names converted by
            // SampleFileNameToUnifiedDateTimeString.
            const string unifiedDtStringFormat = @"dd_MM_yyyy_HH_mm_ss";
            return dateTime.ToString(unifiedDtStringFormat);
        }

        /// <summary>
        /// Возвращает имя файла выборки
        /// </summary>
        private static string UnifiedDateTimeStringToSampleFileNameWithoutExtension(string unifiedDateTimeString)
        {
            // The added part brings the name to seven parts, so
            // SampleFileNameToUnifiedDateTimeString and SampleFileNameToReadibleName accept it.
            string sampleFileName = unifiedDateTimeString + "_4";

            return sampleFileName;
        }


        public static string[] SampleFilesNamesToReadibleNames(string[] fileNameWithoutExtension)
        {
            // Output is the same length as the input, with null in place of any name that is not a
            // sample name.
            string[] readibleNames = new string[fileNameWithoutExtension.Length];
            for (int i = 0; i < fileNameWithoutExtension.Length; i++)
            {
                readibleNames[i] = SampleFileNameToReadibleName(fileNameWithoutExtension[i]);
            }

            return readibleNames;
        }

        /// <summary>
        /// Преобразует имена файлов выборок в unified DateTime strings, убирая не выборки
        /// </summary>
        private static string[] SampleFilesNamesToUnifiedDateTimeStrings(string[] fileNameWithoutExtension)
        {
            // Keeps input order; the result is shorter when some names are rejected.
            List<string> unifiedDtStrings = new List<string>();
            string str;
            for (int i = 0; i < fileNameWithoutExtension.Length; i++)
            {
                str = SampleFileNameToUnifiedDateTimeString(fileNameWithoutExtension[i]);
                if (str != null)
                    unifiedDtStrings.Add(str);
            }

            return unifiedDtStrings.ToArray();
        }

        /// <summary>
        /// Преобразует даты файлов выборок в unified DateTime strings
        /// </summary>
        private static string[] SampleFilesDtToUnifiedDateTimeStrings(DateTime[] filesDts)
        {
            // One string per DateTime, in the same order.
            string[] unifiedDtStrings = new string[filesDts.Length];
            for (int i = 0; i < filesDts.Length; i++)
            {
                unifiedDtStrings[i] = DateTimeToUnifiedDateTimeString(filesDts[i]);
            }

            return unifiedDtStrings;
        }

        /// <summary>
        /// Возвращает имена файлов выборок по данной точке, уже преобразованные в unified DateTime strings
        /// </summary>
        public static string[] GetUnifiedSamplesNamesAt(string unitPath)
        {
            // ИЩЕМ ИМЕНА ВЫБОРОК
            string[] sampleFilesWithoutExtension = CommonUtils.GetSampleFilesNamesAt(unitPath);

            // Преобразуем имена в даты выборок и возвращаем
            return SampleFilesNamesToUnifiedDateTimeStrings(sampleFilesWithoutExtension);
        }

        /// <summary>
        /// Возвращает имена файлов выборок по данной точке для ПИОН, уже преобразованные в unified DateTime strings
        /// </summary>
        public static string[] GetUnifiedSamplesNamesAtPionFor(DirectoryInfo[] dirListForSelectedRoute)
        {
            // Uses each directory's last write time, not its name, truncated to whole seconds by
            // the format.
            DateTime[] Dt = dirListForSelectedRoute.Select(item => item.LastWriteTime).ToArray();

            // Преобразуем даты выборок в имена выборок
            return SampleFilesDtToUnifiedDateTimeStrings(Dt);
        }

        public static string GetSampleFileNameWithoutExtensionFromSampleFileDt(DateTime sampleFileDt)
        {
            // Gives a name of the form dd_MM_yyyy_HH_mm_ss_4.
            string unifiedDtString = DateTimeToUnifiedDateTimeString(sampleFileDt);
            return UnifiedDateTimeStringToSampleFileNameWithoutExtension(unifiedDtString);
        }

        /// <summary>
        /// Возвращает день, месяц и год из имени файла выборки, либо null, если их не удалось прочитать
        /// </summary>
        public static int[] GetDatePartsDMYFromSampleFileName(string sampleFileName)
        {
            // The array has one slot per part, but only day, month and year (indexes 0 to 2) are
            // filled; the rest stay 0.
            string[] parts = sampleFileName.Split('_');
            int[] intParts = new int[parts.Length];

            try
            {
                for (int i = 0; i < 3; i++)
                {
                    // A non-numeric part, a value outside Int16, or fewer than three parts throws
                    // and returns null.
                    intParts[i] = Convert.ToInt16(parts[i]);
                }
                return intParts;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// data is indexed [column, row]. header must have at least as many entries as data has
        /// columns; extra entries are ignored.
        /// </summary>
        public static void SaveDataTableAsCsv(string[] header, string[,] data, string filePath)
        {
            const char delimiter = ';';

            int cols = data.GetLength(0);
            int rows = data.GetLength(1);

            string[] line;
            string lineStr;

            // Overwrites filePath and writes in Encoding.Default.
            using (Stream fs = new FileStream(filePath, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(fs, Encoding.Default))
            {
                // The header row is trimmed to the column count, then escaped and joined with ';'
                // just like the data rows.
                line = Enumerable.Range(0, cols).Select(colIndex => header[colIndex]).ToArray();
                line = CsvProcessor.ProcessReservedInArray(line);
                lineStr = CsvProcessor.ImplodeToLine(line, delimiter);
                writer.WriteLine(lineStr);

                for (int i = 0; i < rows; i++)
                {
                    // ToArray runs the lambda at once, so it reads the current value of i.
                    line = Enumerable.Range(0, cols).Select(colIndex => data[colIndex, i]).ToArray();
                    line = CsvProcessor.ProcessReservedInArray(line);
                    lineStr = CsvProcessor.ImplodeToLine(line, delimiter);
                    writer.WriteLine(lineStr);
                }

                writer.Close();
            }
        }

    }
}
