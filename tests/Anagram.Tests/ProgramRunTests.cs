/*
 * Runs the built program as a child process in a new temporary folder, captures its standard
 * output, and checks the console text, results CSV and log file that it leaves behind. ProgramRun
 * launches in its constructor, so each instance is one finished run. BenchRun is one five-sample
 * run on the 10V range, shared by several tests as a class fixture. Help text is matched against
 * Program.UserParameters by reflection, and ConsoleLog is exercised directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Anagram;
using Xunit;

// Starts meternoisefloor.dll as its users do, in a fresh working folder, against the
// VISA and meter stand-in compiled into it.
public class ProgramRun
{
    /// <summary>
    /// Started through dotnet; the log test also finds the log folder from this path.
    /// </summary>
    public static readonly string ProgramPath = typeof(Program).Assembly.Location;

    public readonly string Output;
    public readonly string Folder;

    public ProgramRun(params string[] args)
        : this(null, args)
    {
    }

    // lineFrequency, when given, is the mains frequency that the stand-in meter measures.
    public ProgramRun(string lineFrequency, string[] args)
    {
        // A fresh folder per run keeps CsvFiles from seeing results left by other runs.
        Folder = Directory.CreateTempSubdirectory("meternoisefloor").FullName;
        // Uses the host named by DOTNET_HOST_PATH when it is set, otherwise dotnet as found on the
        // path.
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true
        };
        // Without this variable the meter reports 50Hz mains.
        if (lineFrequency != null)
            start.Environment["VISA_STUB_LINE_FREQUENCY"] = lineFrequency;
        // ArgumentList passes each argument as one item, so no quoting is needed.
        start.ArgumentList.Add(ProgramPath);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);

        using (Process process = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave
            // both processes waiting.
            Output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
    }

    public string[] CsvFiles()
    {
        return Directory.GetFiles(Folder, "meter noise results - *.csv");
    }
}

public class BenchRun : ProgramRun
{
    /// <summary>
    /// NPLC100=FALSE leaves the four NPLC columns 0.01, 0.1, 1 and 10 that RunWritesTheResultsCsv
    /// expects.
    /// </summary>
    public BenchRun()
        : base("/SINGLERANGE=10", "/NPLC100=FALSE", "/MAXSAMPLES=5", "/MEAN=TRUE", "/TITLE=bench")
    {
    }
}

// All runs are in this one class so that they never overlap: the log file is named to the second.
public class ProgramRunTests : IClassFixture<BenchRun>
{
    private readonly BenchRun bench;

    public ProgramRunTests(BenchRun bench)
    {
        this.bench = bench;
    }

    [Fact]
    public void HelpListsEachParameterAndTheExamples()
    {
        ProgramRun help = new ProgramRun("/?");

        FieldInfo[] fields = typeof(Program.UserParameters).GetFields();
        string[] helpStrings = new Program.UserParameterHelp().helpStrings;
        // Pairs the fields with the help strings by index, so both must keep the same order.
        Assert.Equal(fields.Length, helpStrings.Length);
        for (int i = 0; i < fields.Length; i++)
            Assert.Contains(" " + fields[i].Name + " - " + helpStrings[i] + "\n", help.Output);
        Assert.Contains("Results are written out periodically as 'meter noise results - [date] [time].csv'", help.Output);
        Assert.DoesNotContain("Connection attempt", help.Output);

        // Every example, typed as shown, is taken: the "/?" after them is reached only when
        // the parser accepts each argument before it.
        string[] examples = help.Output.Split('\n').SkipWhile(line => line.EndsWith("Examples:") == false)
            .Select(line => line.Substring(Math.Min(line.Length, 9)).Trim()).Where(line => line.StartsWith("/")).ToArray();
        Assert.Equal(6, examples.Length);
        // The text before " - " on each example line is split on spaces to give its arguments.
        string[] exampleArguments = examples.SelectMany(line => line.Substring(0, line.IndexOf(" - ")).Split(' ')).ToArray();
        ProgramRun examplesRun = new ProgramRun(exampleArguments.Append("/?").ToArray());
        Assert.DoesNotContain("Exception", examplesRun.Output);
        Assert.Contains("Examples:", examplesRun.Output);
    }

    [Theory]
    [InlineData("MAXSAMPLES=5", "invalid argument 'MAXSAMPLES=5'")]
    [InlineData("/SAMPLES=5", "unknown parameter 'SAMPLES'")]
    [InlineData("/MAXSAMPLES=five", "invalid value 'FIVE' for argument 'MAXSAMPLES'")]
    public void BadArgumentsAreRefusedWithTheHelp(string argument, string message)
    {
        // The valid range argument comes first, so the refusal comes from the argument under test,
        // before any connection and before any CSV is written.
        ProgramRun run = new ProgramRun("/SINGLERANGE=10", argument);

        Assert.Contains("*** Exception - " + message + " ***", run.Output);
        Assert.Contains("Parameters:", run.Output);
        Assert.DoesNotContain("Connection attempt", run.Output);
        Assert.Empty(run.CsvFiles());
    }

    [Fact]
    public void RunWritesTheResultsCsv()
    {
        // The last two console lines must be the close and end markers, in that order.
        string[] ending = bench.Output.TrimEnd().Split('\n').TakeLast(2).ToArray();
        Assert.EndsWith("*** Connection closed ***", ending[0]);
        Assert.EndsWith("*** meter noise floor calculation ended ***", ending[1]);

        string csv = Assert.Single(bench.CsvFiles());
        string[] lines = File.ReadAllLines(csv);
        Assert.Equal("BENCH", lines[0]);
        foreach (string table in new[] { "mean (ppm)", "sd (ppm)" })
        {
            // Each table heading is followed by the NPLC header row and then one row per range.
            int at = Array.IndexOf(lines, table);
            Assert.Equal("nplc,0.01,0.1,1,10", lines[at + 1]);
            string[] cells = lines[at + 2].Split(',');
            Assert.Equal("10V", cells[0]);
            Assert.Equal(4, cells.Skip(1).Count(cell => double.TryParse(cell, out _)));
        }
    }

    [Fact]
    public void MaxSamplesWinsOverALongerMaxTime()
    {
        // Ten seconds would allow more samples, so a count of 3 shows that MAXSAMPLES stopped the
        // run.
        ProgramRun run = new ProgramRun("/SINGLENPLC=0.1", "/SINGLERANGE=10", "/MAXSAMPLES=3", "/MAXTIME=0:00:10");

        Assert.Contains("actual iterations,3", File.ReadAllLines(Assert.Single(run.CsvFiles())));
    }

    [Fact]
    public void SixtyHertzMainsAreTaken()
    {
        // 60.02 is passed as the measured mains frequency and must appear unchanged in the CSV.
        ProgramRun run = new ProgramRun("60.02", new[] { "/SINGLENPLC=0.1", "/SINGLERANGE=10", "/MAXSAMPLES=3" });

        Assert.Contains("max line frequency,60.02", File.ReadAllLines(Assert.Single(run.CsvFiles())));
    }

    [Fact]
    public void AutoRangeFiguresAreFinite()
    {
        ProgramRun run = new ProgramRun("/SINGLENPLC=0.1", "/SINGLERANGE=0", "/MAXSAMPLES=3", "/MEAN=TRUE");

        // Range 0 rows are labelled "0V"; with MEAN=TRUE there is one in the mean table and one in
        // the sd table, and Substring(3) drops the "0V," label.
        string[] rows = File.ReadAllLines(Assert.Single(run.CsvFiles())).Where(line => line.StartsWith("0V,")).ToArray();
        Assert.Equal(2, rows.Length);
        Assert.All(rows, row => Assert.True(double.TryParse(row.Substring(3), out double figure) && double.IsFinite(figure), row));
    }

    [Fact]
    public void LogWritesAgainAfterClose()
    {
        ConsoleLog log = new ConsoleLog();
        log.Write("before close");
        // Writing after Close must reopen the same file, so the later line is still recorded.
        log.Close();
        log.Write("after close");
        log.Close();

        Assert.EndsWith(" after close", File.ReadAllLines(log.FileName).Last());
        File.Delete(log.FileName);
    }

    [Fact]
    public void RunWritesItsLogBesideTheProgram()
    {
        // The log carries the same timestamp as the CSV, so the time is read from the CSV name.
        string time = Path.GetFileNameWithoutExtension(Assert.Single(bench.CsvFiles())).Substring("meter noise results - ".Length);
        string log = Path.Combine(Path.GetDirectoryName(ProgramRun.ProgramPath), "meternoisefloor - " + time + ".log");

        string[] lines = File.ReadAllLines(log);
        // The second log line records the arguments exactly as the bench run passed them.
        Assert.Contains("user parameters are '/SINGLERANGE=10 /NPLC100=FALSE /MAXSAMPLES=5 /MEAN=TRUE /TITLE=bench'", lines[1]);
        Assert.EndsWith("*** meter noise floor calculation ended ***", lines.Last());
        // Every log line must also have been printed to the console.
        foreach (string line in lines)
            Assert.Contains(line + "\n", bench.Output);
    }
}
