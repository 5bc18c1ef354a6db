using System;
using System.Collections.Generic;
using System.IO;
using ExpertMath;

// The caller's part: records a sample and a passport into a database folder, as the data collector
// would, then diagnoses the unit's samples with the rules shipped beside this program and writes
// the verdicts to a CSV file.
static class Program
{
    static void Main()
    {
        string startupPath = AppDomain.CurrentDomain.BaseDirectory;
        CommonUtils.DBPath = Path.Combine(Path.GetTempPath(), "expertmath-example", "Data") + Path.DirectorySeparatorChar;
        string unit = "Pump1" + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(CommonUtils.DBPath + unit);

        // 1500 rpm: a 25 Hz shaft-speed sine on both channels, and on channel P1 an outer-race
        // tone of bearing 6205 (3.585 x 25 Hz). 300 counts of the ADC are 1 g.
        MathLib.Sample sample = new MathLib.Sample { F = 1500, channel = new List<MathLib.Channel>() };
        foreach (string name in new[] { "P0", "P1" })
        {
            short[] counts = new short[25000];
            for (int i = 0; i < counts.Length; i++)
                counts[i] = (short)(150 * Math.Sin(2 * Math.PI * 25 * i / 25000.0)
                    + (name == "P1" ? 120 * Math.Sin(2 * Math.PI * 3.585 * 25 * i / 25000.0) : 0));
            sample.channel.Add(new MathLib.Channel { name = name, v_exists = true, v_value = counts });
        }
        string sampleName = CommonUtils.GetSampleFileNameWithoutExtensionFromSampleFileDt(DateTime.Now);
        CommonUtils.saveSample(sample, CommonUtils.DBPath + unit + sampleName + ".bin");

        Passport passport = new Passport { F = 1500 };
        passport.bearing.Add(new Bearing { name = "P0" });
        passport.bearing.Add(new Bearing { name = "P1", mark = "6205" });
        CommonUtils.savePassport_ToAbsPath(passport, CommonUtils.DBPath + unit);

        List<BearingParam> bearingLib = new List<BearingParam>();
        CommonUtils.LoadBearingParam(bearingLib, startupPath, CommonUtils.DBPath);
        Diagnose.loadRules(startupPath);
        Passport unitPassport = CommonUtils.loadPassport_FromAbsPath(CommonUtils.DBPath + unit);

        string[] samples = CommonUtils.GetSampleFilesNamesAt(unit);
        string[] names = CommonUtils.SampleFilesNamesToReadibleNames(samples);
        string[,] verdicts = new string[2, samples.Length];
        for (int i = 0; i < samples.Length; i++)
        {
            MathLib.CalculatedSampleData data = MathLib.LoadSample(CommonUtils.DBPath + unit + samples[i] + ".bin");
            string verdict;
            Diagnose.doRules(data, bearingLib, unitPassport, out verdict);
            Console.WriteLine(names[i] + ":\n" + verdict);
            verdicts[0, i] = names[i];
            verdicts[1, i] = verdict;
        }

        string csvPath = CommonUtils.DBPath + unit + "verdicts.csv";
        CommonUtils.SaveDataTableAsCsv(new[] { "Sample", "Verdict" }, verdicts, csvPath);
        Console.WriteLine("Verdicts written to " + csvPath);
    }
}
