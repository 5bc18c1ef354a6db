/*
 * Exercises the ExpertMath library through its files in a shared temporary folder. The tests cover
 * writing and reading a sample and querying its values, running rule scripts, loading the bearing
 * library, passports, the sample catalogue, CSV, reference curves, language switching and the data
 * collector lookup. The tests share static state (CommonUtils.DBPath, the rules loaded by
 * Diagnose, the thread culture), which is why parallel runs are disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExpertMath;
using Xunit;

public class ExpertMathTests
{
    /// <summary>
    /// The trailing slash is kept because file names are appended to Dir directly.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "expertmath-tests") + "/";

    // Two channels of raw counts: a 25 Hz sine of 300 counts (1 g) plus a 90 Hz tone of 150 counts.
    static MathLib.Sample MakeSample()
    {
        MathLib.Sample sample = new MathLib.Sample { F = 1500, channel = new List<MathLib.Channel>() };
        // Both channels carry the same signal. Sampled 25000 times over one second, each holds 25
        // whole periods of the shaft tone and 90 of the second tone.
        for (int c = 0; c < 2; c++)
        {
            short[] v = new short[25000];
            for (int i = 0; i < v.Length; i++)
                v[i] = (short)(300 * Math.Sin(2 * Math.PI * 25 * i / 25000.0) + 150 * Math.Sin(2 * Math.PI * 90 * i / 25000.0));
            sample.channel.Add(new MathLib.Channel { name = "P" + c, v_value = v });
        }
        return sample;
    }

    /// <summary>
    /// BPFO 3.6 puts the outer-race frequency at 3.6 × 25 Hz = 90 Hz, right on the sample's second
    /// tone.
    /// </summary>
    static readonly List<BearingParam> Lib = new List<BearingParam> { new BearingParam { name = "6205", BPFO = 3.6 } };

    static Passport MakePassport()
    {
        // F of 1500 rpm gives a shaft frequency of 1500 / 60 = 25 Hz. Only P1 is linked to a
        // bearing from the library.
        Passport p = new Passport { F = 1500, RF = 2, CF = 1, NKF = 3 };
        p.bearing.Add(new Bearing { name = "P0", mark = "" });
        p.bearing.Add(new Bearing { name = "P1", mark = "6205" });
        return p;
    }

    static MathLib.CalculatedSampleData LoadSample()
    {
        Directory.CreateDirectory(Dir);
        // The sample goes through a file so that the queries see exactly what the loader computes
        // from raw counts.
        CommonUtils.saveSample(MakeSample(), Dir + "s.bin");
        return MathLib.LoadSample(Dir + "s.bin");
    }

    [Fact]
    public void SampleRoundTripGivesRmsAmplitudeAndShaftFrequency()
    {
        MathLib.CalculatedSampleData data = LoadSample();
        Assert.Equal(2, data.channels.Length);
        Passport p = MakePassport();
        List<BearingParam> lib = Lib;
        double rms = MathLib.calcValue(data, lib, p, "S", 1, "O", 1, "V", 1, "У", 0, null);
        Assert.InRange(rms, 0.78, 0.80); // sqrt((1 + 0.25) / 2)
        // At multiplier 1 of the 25 Hz shaft frequency, the 300-count sine comes out as about 1 g.
        Assert.InRange(MathLib.calcValue(data, lib, p, "A", 1, "O", 1, "V", 1, "У", 0, null), 0.95, 1.05);
        // The F query returns that same 25 Hz, to six digits.
        Assert.Equal(25, MathLib.calcValue(data, lib, p, "F", 1, "O", 1, "V", 1, "У", 0, null), 6);
        // outer-race defect of bearing 6205 at 3.6 x 25 Hz = 90 Hz
        Assert.InRange(MathLib.calcValue(data, lib, p, "A", 1, "PN", 1, "V", 1, "У", 0, null), 0.45, 0.55);
        // The whole channel at a rate of 25000 gives the same RMS that the S query returned.
        Assert.Equal(CommonUtils.FindRMS_BySelectedRange(data.channels[1].accel, null, 25000, 0, 0), rms, 9);
        // the loader numbers channels from 0, and the first one is queried too
        Assert.Equal(rms, MathLib.calcValue(data, lib, p, "S", 1, "O", 0, "V", 1, "У", 0, null), 9);
        // a file holding some other object is not read as a sample
        using (FileStream fs = File.Create(Dir + "other.bin"))
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(fs, new Version(1, 0));
        // The file is a valid serialized object of another type, and loadSample rejects it with a
        // SerializationException.
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() => CommonUtils.loadSample(Dir + "other.bin"));
    }

    static string RunRules(string rules)
    {
        // Each call overwrites rules.txt and reloads it. The file is written in windows-1251 so
        // that the Cyrillic letters in the tokens read back intact.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Dir + "rules.txt", rules, Encoding.GetEncoding("windows-1251"));
        Diagnose.loadRules(Dir);
        string result;
        Diagnose.doRules(LoadSample(), Lib, MakePassport(), out result);
        return result;
    }

    [Fact]
    public void RulesReplaceTokensAndEvaluateScript()
    {
        // The $…$ tokens are replaced by values before the script runs. v is about 0.79, so the
        // first branch is taken, and a is about 1, which rounds to 1. The final array's items come
        // back on separate lines.
        string result = RunRules("var v = $S_1_O_1_V_1_У$; var a = $A_1_O_1_V_1_У$;\r\n[v > 0.5 ? 'Высокий уровень' : 'Норма', 'A=' + Math.round(a)]");
        Assert.Equal("Высокий уровень\nA=1", result);
    }

    /// <summary>
    /// Under en-US the decimal point in 3.6 parses. The 90 Hz tone is 0.5 g, and round(0.5 × 10) /
    /// 10 = 0.5 prints as "0.5".
    /// </summary>
    [Fact]
    public void FractionalHarmonicNumberIsReadUnderEnUs()
    {
        // 3.6 x 25 Hz is the 90 Hz tone of 0.5 g
        Assert.Equal("0.5", UnderEnUs(() => RunRules("Math.round($A_3.6_O_1_V_1_У$ * 10) / 10")));
    }

    /// <summary>
    /// Each token is malformed in one field: a non-numeric multiplier x, Q in the third field,
    /// channel 5 of a two-channel sample, and Ж in the last field.
    /// </summary>
    [Theory]
    [InlineData("$S_x_O_1_V_1_У$", "ОшибкаПарсингаЗначения")]
    [InlineData("$S_1_O_1_Q_1_У$", "НекорректноеЗначениеНаправления")]
    [InlineData("$S_1_O_5_V_1_У$", "СигналНеНайден")]
    [InlineData("$S_1_O_1_V_1_Ж$", "НекорректныйТипВибропараметра")]
    public void RuleErrorsCarryTheirResourceMessage(string rules, string resource)
    {
        // GetString uses the current UI culture, so the expected text is whatever language the
        // thread has at that moment.
        Assert.Contains(ExpertMath.Properties.Resources.ResourceManager.GetString(resource), RunRules(rules));
    }

    // English is what Form3 offers besides Russian, and what any non-Russian system gets.
    static T UnderEnUs<T>(Func<T> run)
    {
        // Only CurrentCulture changes, and the finally block restores it even when run throws, so
        // later tests keep the original formatting.
        System.Globalization.CultureInfo c = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        try { return run(); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = c; }
    }

    [Fact]
    public void BearingLibraryIsReadFromShippedAndUserFilesUnderEnUs()
    {
        Directory.CreateDirectory(Dir);
        // BPFO is written with a decimal comma. The test still expects 4.5 under en-US, where a
        // comma is a group separator.
        string row = "<bearing><name>{0}</name><d>0</d><D>0</D><B>0</B><z>0</z><angle>0</angle><BPFO>4,5</BPFO><BPFI>0</BPFI><BSF>0</BSF><FTF>0</FTF></bearing>";
        File.WriteAllText(Dir + "user_bearings.xml", "<bearings>" + string.Format(row, "U1") + "</bearings>");
        List<BearingParam> lib = new List<BearingParam>();
        // The shipped library is read from the program folder and the user file from Dir.
        UnderEnUs(() => { CommonUtils.LoadBearingParam(lib, AppDomain.CurrentDomain.BaseDirectory, Dir); return 0; });
        // The three shipped bearings come first, in file order, and the user's entry follows them.
        Assert.Equal(new[] { "6205", "6308", "22220", "U1" }, lib.ConvertAll(b => b.name));
        Assert.Equal(3.585, lib[0].BPFO);
        Assert.Equal(4.5, lib[3].BPFO);
    }

    [Fact]
    public void PassportSavesLoadsAndFindsBearings()
    {
        string unit = Dir + "unit1";
        Directory.CreateDirectory(unit);
        // For a folder without a passport, the try-load returns null while the no-error load
        // returns an empty passport.
        Assert.Null(CommonUtils.tryLoadPassport_IfExist_NoError_FromAbsPath(Dir + "nounit"));
        Assert.Empty(CommonUtils.loadPassport_NoError_FromAbsPath(Dir + "nounit").bearing);
        CommonUtils.savePassport_ToAbsPath(MakePassport(), unit);
        Passport p = CommonUtils.tryLoadPassport_IfExist_NoError_FromAbsPath(unit);
        Assert.Equal(1500, p.F);
        Assert.Equal("6205", CommonUtils.GetPassportBearing_ByPointName(p, "P1").mark);
        // Lookup by point name gives P1's position in the bearing list, and -1 for a name that is
        // absent.
        Assert.Equal(1, CommonUtils.GetPassportBearingIndex_ByPointName(p, "P1"));
        Assert.Equal(-1, CommonUtils.GetPassportBearingIndex_ByPointName(p, "P9"));
    }

    [Fact]
    public void CatalogueSortsSamplesByDateWithAlarmsAndNames()
    {
        // A fresh folder name per run keeps leftover files from earlier runs out of the listings.
        string unit = "cat" + Guid.NewGuid().ToString("N") + "/";
        Directory.CreateDirectory(Dir + unit);
        // The catalogue calls take the unit folder relative to DBPath, so DBPath must be set
        // first.
        CommonUtils.DBPath = Dir;
        string late = CommonUtils.GetSampleFileNameWithoutExtensionFromSampleFileDt(new DateTime(2024, 1, 5, 10, 0, 0));
        string early = CommonUtils.GetSampleFileNameWithoutExtensionFromSampleFileDt(new DateTime(2023, 12, 31, 9, 30, 5));
        File.WriteAllText(Dir + unit + late + ".bin", "");
        File.WriteAllText(Dir + unit + early + ".bin", "");
        // The .frq file beside a sample holds "3". The alarm listing appends that text to the
        // sample name.
        File.WriteAllText(Dir + unit + late + ".frq", "3");
        // The name holds the date and time fields, day first, followed by one more field.
        Assert.Equal("05_01_2024_10_00_00_4", late);
        // The earlier sample's name starts with a larger day number, so a plain string sort would
        // put it second. The listing is ordered by date instead.
        Assert.Equal(new[] { early, late }, CommonUtils.GetSampleFilesNamesAt(unit));
        Assert.Equal(new[] { late + "3" }, CommonUtils.GetSampleFilesNamesWithAlarms(unit));
        // Unified names drop the trailing field.
        Assert.Equal(new[] { "31_12_2023_09_30_05", "05_01_2024_10_00_00" }, CommonUtils.GetUnifiedSamplesNamesAt(unit));
        Assert.Equal(Localization.Resources.Выборка + " 31.12.23 09:30:05", CommonUtils.SampleFilesNamesToReadibleNames(new[] { early })[0]);
        // Only the first three parts are checked: day, month and year.
        Assert.Equal(new[] { 5, 1, 2024 }, new ArraySegment<int>(CommonUtils.GetDatePartsDMYFromSampleFileName(late), 0, 3));
        // A name that does not hold date fields gives null.
        Assert.Null(CommonUtils.GetDatePartsDMYFromSampleFileName("x_y"));
    }

    [Fact]
    public void CsvIsWrittenQuotedAndSplitBack()
    {
        Directory.CreateDirectory(Dir);
        // The first index of the data array is the column, so "a;b" and "say \"hi\"" both land in
        // the first column. A semicolon inside a field and embedded quotes must survive the
        // quoting.
        CommonUtils.SaveDataTableAsCsv(new[] { "name", "value" }, new string[,] { { "a;b", "say \"hi\"" }, { "1,5", "2" } }, Dir + "t.csv");
        string[][] rows = CsvProcessor.New2ExplodeToStrings(File.ReadAllText(Dir + "t.csv").ToCharArray(), ';');
        Assert.Equal(new[] { "name", "value" }, rows[0]);
        Assert.Equal(new[] { "a;b", "1,5" }, rows[1]);
        Assert.Equal(new[] { "say \"hi\"", "2" }, rows[2]);
        // A quoted semicolon stays inside its field, and a trailing separator yields a final empty
        // field.
        Assert.Equal(new[] { "x", "y;z", "" }, CsvProcessor.SmartSplit("x;\"y;z\";", ';'));
        // A leading line break makes the first row a single empty field.
        Assert.Equal(new[] { "" }, CsvProcessor.New2ExplodeToStrings("\nx".ToCharArray(), ';')[0]);
    }

    [Fact]
    public void ReferenceCurvesRoundTrip()
    {
        Directory.CreateDirectory(Dir);
        ZedGraph.GraphObjList list = new ZedGraph.GraphObjList();
        list.Add(new ZedGraph.TextObj("limit", 10, 20));
        // The file stores a list of ZedGraph object lists, and a text object's content must come
        // back unchanged.
        CommonUtils.saveStandart(Dir + "std.bin", new List<ZedGraph.GraphObjList> { list });
        Assert.Equal("limit", ((ZedGraph.TextObj)CommonUtils.loadStandart(Dir + "std.bin")[0][0]).Text);
    }

    [Fact]
    public void InterfaceLanguageSwitchesTexts()
    {
        // Both cultures are saved, because Set_Selected_Culture_For_CurrentThread may change both,
        // and they are restored in finally.
        System.Globalization.CultureInfo ui = System.Threading.Thread.CurrentThread.CurrentUICulture, c = System.Threading.Thread.CurrentThread.CurrentCulture;
        try
        {
            // The language flag is stored first. Only the next call applies it to the thread.
            CommonUtils.InitValue_IsUsing_en_US_Culture(true);
            CommonUtils.Set_Selected_Culture_For_CurrentThread();
            Assert.Equal("axial", MathLib.DirectionToString(MathLib.Direction.Axial, false));
            CommonUtils.InitValue_IsUsing_en_US_Culture(false);
            CommonUtils.Set_Selected_Culture_For_CurrentThread();
            Assert.Equal("Вертикальный", MathLib.DirectionToString(MathLib.Direction.Vertical));
            Assert.Equal("Сигнал не найден", ExpertMath.Properties.Resources.СигналНеНайден);
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = ui;
            System.Threading.Thread.CurrentThread.CurrentCulture = c;
        }
    }

    [Fact]
    public void DataCollectorDriveIsNotFoundWithoutDevice()
    {
        // With no data collector attached, no drive is found and the result is null.
        Assert.Null(CommonUtils.TryConnectToPion_AndGetDriveLetter());
    }
}
