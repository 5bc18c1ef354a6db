using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExpertMath;
using Xunit;

public class ExpertMathTests
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "expertmath-tests") + "/";

    // Two channels of raw counts: a 25 Hz sine of 300 counts (1 g) plus a 90 Hz tone of 150 counts.
    static MathLib.Sample MakeSample()
    {
        MathLib.Sample sample = new MathLib.Sample { F = 1500, channel = new List<MathLib.Channel>() };
        for (int c = 0; c < 2; c++)
        {
            short[] v = new short[25000];
            for (int i = 0; i < v.Length; i++)
                v[i] = (short)(300 * Math.Sin(2 * Math.PI * 25 * i / 25000.0) + 150 * Math.Sin(2 * Math.PI * 90 * i / 25000.0));
            sample.channel.Add(new MathLib.Channel { name = "P" + c, v_value = v });
        }
        return sample;
    }

    static Passport MakePassport()
    {
        Passport p = new Passport { F = 1500, RF = 2, CF = 1, NKF = 3 };
        p.bearing.Add(new Bearing { name = "P0", mark = "" });
        p.bearing.Add(new Bearing { name = "P1", mark = "" });
        return p;
    }

    static MathLib.CalculatedSampleData LoadSample()
    {
        Directory.CreateDirectory(Dir);
        CommonUtils.saveSample(MakeSample(), Dir + "s.bin");
        return MathLib.LoadSample(Dir + "s.bin");
    }

    [Fact]
    public void SampleRoundTripGivesRmsAmplitudeAndShaftFrequency()
    {
        MathLib.CalculatedSampleData data = LoadSample();
        Assert.Equal(2, data.channels.Length);
        Passport p = MakePassport();
        List<BearingParam> lib = new List<BearingParam>();
        double rms = MathLib.calcValue(data, lib, p, "S", 1, "O", 1, "V", 1, "У", 0, null);
        Assert.InRange(rms, 0.78, 0.80); // sqrt((1 + 0.25) / 2)
        Assert.InRange(MathLib.calcValue(data, lib, p, "A", 1, "O", 1, "V", 1, "У", 0, null), 0.95, 1.05);
        Assert.Equal(25, MathLib.calcValue(data, lib, p, "F", 1, "O", 1, "V", 1, "У", 0, null), 6);
    }
}
