// Stand-in for the VISA library's C# binding and for the HP 3458A multimeter on the bus.
// There is no VISA library, GPIB interface or meter here, and no package registry serves
// one, so this class plays both: it takes the program's commands and answers its queries
// as a 3458A at GPIB address 22 with a shorted input would. On a bench with a real VISA
// library the vendor's binding takes the place of this file.
using System;
using System.Globalization;
using System.Text;

public static class visa32
{
    // A shorted input reads this offset plus Gaussian noise of this standard deviation (volts).
    public const double ShortedInputOffsetVolts = 0.5e-6;
    public const double ShortedInputNoiseVolts = 1e-6;

    // The mains frequency the meter measures: 50Hz, or the VISA_STUB_LINE_FREQUENCY variable's value.
    private static readonly double lineFrequency = double.Parse(Environment.GetEnvironmentVariable("VISA_STUB_LINE_FREQUENCY") ?? "50", CultureInfo.InvariantCulture);

    private const string MeterResource = "GPIB0::22::INSTR";
    private const int ErrorResourceNotFound = -1;

    private static int lastSession = 0;
    private static int meterSession = 0;
    private static string pendingAnswer = null;
    private static Random random = new Random();

    public static int viOpenDefaultRM(out int sesn)
    {
        sesn = ++lastSession;
        return 0;
    }

    public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
    {
        vi = ++lastSession;
        if (viDesc != MeterResource)
            return ErrorResourceNotFound;

        meterSession = vi;
        return 0;
    }

    public static int viPrintf(int vi, string writeFmt)
    {
        if (vi != meterSession)
            return 0;

        switch (writeFmt.TrimEnd('\n'))
        {
            case "ID?":
                pendingAnswer = "HP3458A";
                break;
            case "TEMP?":
                pendingAnswer = " 3.51000000E+01";
                break;
            case "LINE?":
                pendingAnswer = lineFrequency.ToString(" 0.00000000E+00", CultureInfo.InvariantCulture);
                break;
            case "REV?":
                pendingAnswer = "9,2";
                break;
            case "CALSTR?":
                pendingAnswer = "\"stand-in\"";
                break;
            case "CALNUM?":
                pendingAnswer = "1";
                break;
            case "OPT?":
                pendingAnswer = "0";
                break;
            case "ERRSTR?":
                pendingAnswer = "0,\"NO ERROR\"";
                break;
            case "TRIG AUTO":
                pendingAnswer = ShortedInputReading().ToString(" 0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);
                break;
        }
        return 0;
    }

    public static int viScanf(int vi, string readFmt, byte[] arg)
    {
        if (vi != meterSession || pendingAnswer == null)
            return 0;

        byte[] answer = Encoding.ASCII.GetBytes(pendingAnswer + "\n");
        Array.Copy(answer, arg, Math.Min(answer.Length, arg.Length));
        pendingAnswer = null;
        return 0;
    }

    public static int viClose(int vi)
    {
        if (vi == meterSession)
        {
            meterSession = 0;
            pendingAnswer = null;
        }
        return 0;
    }

    private static double ShortedInputReading()
    {
        // Box-Muller transform of two uniform samples into one standard normal sample.
        double u1 = 1.0 - random.NextDouble();
        double u2 = random.NextDouble();
        double normal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        return ShortedInputOffsetVolts + ShortedInputNoiseVolts * normal;
    }
}
