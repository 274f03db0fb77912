/*
 * Measures the noise floor of a digital multimeter over GPIB through VISA calls, reporting the
 * standard deviation (and optionally the mean) of repeated DC voltage readings in ppm of range for
 * every range and NPLC combination. Main first fills the static UserParameters object from
 * /NAME=VALUE arguments by reflection and applies derived settings; CalcNoise reads those settings
 * and runs only after parsing succeeds. CalcNoise identifies the meter, builds sorted NPLC and
 * range sets, derives a per-combination sample count, and hands each combination to MeasureNoise,
 * which accumulates readings into a NoiseResult kept in the shared noiseResults dictionary.
 * WriteResults rebuilds one CSV from that dictionary and the shared temperature, line-frequency
 * and timing fields after each combination and roughly every five minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;

namespace Anagram
{
    class Program
    {
        /// <summary>
        /// Each public field is one command-line parameter. Main matches the upper-cased text
        /// between '/' and '=' against the field name, so names must stay upper case. ListCommands
        /// pairs fields with UserParameterHelp.helpStrings by position in GetFields order, so
        /// adding, removing or reordering a field needs the same change there.
        /// </summary>
        public class UserParameters
        {
            /// <summary>
            /// Never set by parsing: any argument whose name part is HELP or ? shows the help and
            /// exits before the field lookup. It is kept for the help listing and skipped when
            /// values are printed.
            /// </summary>
            public bool HELP = false;

            public int GPIB = 22;

            /// <summary>
            /// Null means no count limit. If this and MAXTIME are both null, Main sets MAXTIME to
            /// ten minutes.
            /// </summary>
            public int? MAXSAMPLES = null;

            /// <summary>
            /// On by default, which raises the top NPLC decade from 10 to 100. NPLC1000 takes
            /// precedence when both are set.
            /// </summary>
            public bool NPLC100 = true;
            public bool NPLC1000 = false;
            public bool NPLC0DOT001 = false;
            /// <summary>
            /// Main forces NPLC5S on whenever this is on, so the 2 variations always come with the
            /// 5 variations.
            /// </summary>
            public bool NPLC2S = false;
            public bool NPLC5S = false;

            /// <summary>
            /// When false, the meter gets DISP OFF with a blank message for the whole run.
            /// </summary>
            public bool DISP = true;

            /// <summary>
            /// Written as the first CSV line. When null or empty, the run start time is used
            /// instead. Argument parsing upper-cases it like every other value.
            /// </summary>
            public string TITLE = null;

            public TimeSpan? MAXTIME = null;

            public bool AUTOZERO = false;

            /// <summary>
            /// Every time estimate is multiplied by (1 + value/100), so the default 10 gives a
            /// factor of 1.1 on the total run time and on each reading's wait.
            /// </summary>
            public double METERRESPONSEALLOWANCEPERCENT = 10;

            /// <summary>
            /// When set, Main clears all NPLC flags, so this single value is the only NPLC
            /// measured.
            /// </summary>
            public double? SINGLENPLC = null;
            public double? SINGLERANGE = null;

            /// <summary>
            /// Sets every NPLC flag. Main applies it before SINGLENPLC, so SINGLENPLC still wins.
            /// </summary>
            public bool ALLNPLC = false;

            /// <summary>
            /// When true, the CSV gets a mean table before the standard deviation table.
            /// </summary>
            public bool MEAN = false;
        }

        public class UserParameterHelp
        {
            /// <summary>
            /// Needs at least one entry per UserParameters field, in field order, because
            /// ListCommands indexes this array with the field's position.
            /// </summary>
            public string[] helpStrings = {
            "(this help)",
            "GPIB address of meter (default 22)",
            "chosen number of samples per test",
            "include NPLC=100 (default true)",
            "include NPLC=1,000 (default false)",
            "include NPLC=0.001 (default false)",
            "include NPLC=2 variations (default false, also includes NPLC=5 variations)",
            "include NPLC=5 variations (default false)",
            "meter display on or off during run (default true)",
            "title entry for results csv",
            "chosen run time (format is hh:mm:ss, default is 10 minutes)",
            "set meter auto zero during run (default false)",
            "percent slack for meter response (default 10%)",
            @"one NPLC value only (format e.g. 0.1 or 5",
            @"one range only (format e.g. 0.1 or 10, the special value 0 means auto range)",
            "select all NPLC variations from 0.001 to 1,000 including 2 and 5 variations",
            "calculate mean as well as sd (i.e. noise) (default false)"
            };
        }

        /// <summary>
        /// Latest LINE? reply in Hz. It converts NPLC counts to seconds for every timing estimate
        /// and is re-read between measurement chunks.
        /// </summary>
        private static double lineFrequency;
        private static double temperature;

        /// <summary>
        /// Besides writing messages, its FileOpenTime supplies the timestamp in the CSV file name
        /// and the default title.
        /// </summary>
        private static ConsoleLog log = new ConsoleLog();

        private static DateTime samplingStartTime;
        private static DateTime samplingEndTime;
        /// <summary>
        /// Set after each finished combination. It stays zero if the run stops before any
        /// combination completes, and then the summary and CSV show zero.
        /// </summary>
        private static TimeSpan elapsedSamplingTime;

        /// <summary>
        /// Planned readings per range/NPLC combination. CalcNoise sets it from MAXSAMPLES and
        /// MAXTIME before sampling, and WriteResults reports it.
        /// </summary>
        private static int targetNoOfSamples;

        /// <summary>
        /// Incremented by Query for each read attempt that returned nothing. It is reported at the
        /// end of the run.
        /// </summary>
        private static int noOfDelayedWaits = 0;

        private static double maxTemp = 0;
        /// <summary>
        /// The start values 0 and 100 mean the first temperature reading between 0 and 100 replaces
        /// both extremes.
        /// </summary>
        private static double minTemp = 100;

        private static double maxLineFrequency = 0;
        /// <summary>
        /// Same seeding as the temperature extremes. Any line frequency that passes the 40Hz to
        /// 70Hz check replaces both on the first reading.
        /// </summary>
        private static double minLineFrequency = 100;

        private static UserParameters userParameters = new UserParameters();
        private static UserParameterHelp userParameterHelp = new UserParameterHelp();

        /// <summary>
        /// Marks expected failures. Main prints only the message for these, with no stack trace,
        /// and during argument parsing it also lists the commands.
        /// </summary>
        public class AnagramException : Exception
        {
            public AnagramException(string thisMessage)
                : base(thisMessage)
            {
            }
        }

        /// <summary>
        /// Running totals for one range/NPLC combination. As a value type it is passed by ref into
        /// MeasureNoise so readings reach the caller's copy. The dictionary holds separate copies,
        /// so CalcNoise writes it back after every chunk.
        /// </summary>
        public struct NoiseResult
        {
            public double range;
            public double nplc;

            public int actualCount;
            public double sum;
            /// <summary>
            /// Only the count, sum and sum of squares are kept, so memory does not grow with the
            /// number of readings.
            /// </summary>
            public double sumOfSquares;

            public void AddResult(double value)
            {
                actualCount++;
                sum += value;
                sumOfSquares += (value * value);
            }

            /// <summary>
            /// With no readings this is 0.0 / 0, which gives NaN.
            /// </summary>
            public double Mean()
            {
                return sum / actualCount;
            }

            public double MeanInPPM()
            {
                double mean = Mean();
                // Expresses the value relative to the nominal range. For example, 1µV on the 10V
                // range is 0.1ppm. With range 0 (auto range), it is relative to 1V, i.e. in µV.
                return (mean * 1000000) / (range == 0 ? 1 : range);
            }

            /// <summary>
            /// Example on the 10V range: readings 1.0 and 1.0002 give mean 1.0001 and variance
            /// 1e-8. That is an sd of 100µV, which is 10ppm after scaling by 1e6/10. An empty
            /// result reports 0 rather than NaN.
            /// </summary>
            public double StandardDeviationInPPM()
            {
                if (actualCount == 0)
                    return 0;

                double mean = Mean();
                // Population variance is computed as E[x²] - mean². With many near-equal readings,
                // rounding can make this slightly negative, so it is taken as no less than 0.
                double sd = Math.Sqrt(Math.Max(0, (sumOfSquares / actualCount) - (mean * mean)));
                return (sd * 1000000) / (range == 0 ? 1 : range);
            }

            public void Log(ConsoleLog log)
            {
                log.Write("*** results for " + range + "V range / " + nplc + " nplc ***");
                log.Write("no of readings " + actualCount);
                log.Write("mean " + string.Format("{0:0.00}", MeanInPPM()) + "ppm");
                log.Write("standard deviation " + string.Format("{0:0.00}", StandardDeviationInPPM()) + "ppm");
            }

            /// <summary>
            /// One CSV-style line: range with a V suffix, NPLC, reading count, then mean and sd in
            /// ppm to three decimals.
            /// </summary>
            public override string ToString()
            {
                StringBuilder resultString = new StringBuilder();
                resultString.Append(range + "V");
                resultString.Append(",");
                resultString.Append(nplc);
                resultString.Append(",");
                resultString.Append(actualCount);
                resultString.Append(",");
                resultString.Append(string.Format("{0:0.000}", MeanInPPM()));
                resultString.Append(",");
                resultString.Append(string.Format("{0:0.000}", StandardDeviationInPPM()));

                return resultString.ToString();
            }

            /// <summary>
            /// The key rounds the NPLC to three decimals, so it must match the "0.###" formatting
            /// used for FormatStats lookups and for the meter's NPLC command. Every NPLC setting
            /// down to 0.001 gets a key of its own.
            /// </summary>
            public string Key()
            {
                return string.Format("{0:0.##}", range) + "/" + string.Format("{0:0.###}", nplc);
            }

            /// <summary>
            /// Must build exactly the same string as the instance Key so FormatStats can find
            /// stored results. Example: range 0.1 and NPLC 0.001 give "0.1/0.001", and range 10
            /// gives "10/…".
            /// </summary>
            public static string Key(double range, double nplc)
            {
                return string.Format("{0:0.##}", range) + "/" + string.Format("{0:0.###}", nplc);
            }
        }

        /// <summary>
        /// Shared by CalcNoise, WriteResults and MinNoise. Each entry is a copy of a combination's
        /// latest running totals under its Key(), so partly measured combinations appear in
        /// periodic saves.
        /// </summary>
        public static Dictionary<string, NoiseResult> noiseResults = new Dictionary<string, NoiseResult>();

        /// <summary>
        /// Parameter errors stop the program before the meter is touched. During the run,
        /// AnagramException returns without the closing log line, while other exceptions are
        /// printed in full and then fall through to it.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                log.Write("*** meter noise floor calculation v0.1 ***");

                log.Write("user parameters are '" + String.Join(" ", args) + "'");

                // Example: "/MAXTIME=1:00:00" splits into "", "MAXTIME" and "1:00:00". The leading
                // empty string is why a valid argument has exactly three tokens. A value
                // containing '/' or '=' produces more tokens and is rejected.
                char[] additionalSeparators = new char[] { '/', '=' };

                Type userParametersType = userParameters.GetType(); // get UserParameters type info...
                FieldInfo[] fieldInfo = userParametersType.GetFields(); // get fields from that type info...

                // set up a dictionary so that we can easily identify fields by name...
                Dictionary<string, FieldInfo> fieldDictionary = new Dictionary<string, FieldInfo>();
                Array.ForEach<FieldInfo>(fieldInfo, (field) => fieldDictionary.Add(field.Name, field));

                foreach (string commandLineToken in args)
                {
                    // Upper-casing makes names case-insensitive, lets "true" parse as a boolean,
                    // and also upper-cases TITLE.
                    string upperCaseToken = commandLineToken.ToUpper().Trim();

                    string[] tokens = upperCaseToken.Split(additionalSeparators);

                    // Runs before validation, so "/?" or "/HELP=x" anywhere shows the help and
                    // exits. Arguments after it are never examined.
                    if (tokens.Length > 1 && (tokens[1] == "?" || tokens[1] == "HELP"))
                    {
                        ListCommands();
                        return;
                    }

                    if (tokens.Length != 3 || upperCaseToken.StartsWith("/") == false || upperCaseToken.Contains("=") == false)
                        throw new AnagramException("invalid argument '" + upperCaseToken + "'");

                    if (fieldDictionary.ContainsKey(tokens[1]) == false)
                        throw new AnagramException("unknown parameter '" + tokens[1] + "'");

                    FieldInfo tokenFieldInfo = fieldDictionary[tokens[1]];
                    Type tokenFieldType = tokenFieldInfo.FieldType;

                    try
                    {
                        // Nullable fields are parsed as their underlying type. Reflection's
                        // SetValue then stores the boxed value into the nullable field.
                        if (tokenFieldType.IsGenericType && tokenFieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            tokenFieldType = tokenFieldType.GetGenericArguments()[0];
                        }

                        // TimeSpan and Double get their own parsers because the default branch
                        // relies on Convert.ChangeType, which covers Int32, Boolean and String.
                        // Double.Parse and TimeSpan.Parse follow the current culture.
                        switch (tokenFieldType.Name)
                        {
                            case "TimeSpan":
                                tokenFieldInfo.SetValue(userParameters, TimeSpan.Parse(tokens[2]));
                                break;
                            case "Double":
                                tokenFieldInfo.SetValue(userParameters, Double.Parse(tokens[2]));
                                break;
                            default:
                                {
                                    object parsedParameter = Convert.ChangeType(tokens[2], tokenFieldType);
                                    tokenFieldInfo.SetValue(userParameters, parsedParameter);
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // Any parse or conversion failure becomes an AnagramException so Main
                        // prints this message and the help instead of a stack trace.
                        throw new AnagramException("invalid value '" + tokens[2] + "' for argument '" + tokens[1] + "'");
                    }
                }

                // The ten-minute default applies only when neither limit was given. With
                // MAXSAMPLES alone, there is no time cap.
                if (userParameters.MAXSAMPLES == null && userParameters.MAXTIME == null)
                    userParameters.MAXTIME = new TimeSpan(0, 10, 0);

                // ok, got all the parameters, set any derived ones and log them out...
                if (userParameters.ALLNPLC == true)
                {
                    // The derivation order matters: ALLNPLC sets every flag, SINGLENPLC then
                    // clears them all, and only then does NPLC2S pull in NPLC5S.
                    userParameters.NPLC0DOT001 = true;
                    userParameters.NPLC100 = true;
                    userParameters.NPLC1000 = true;
                    userParameters.NPLC2S = true;
                    userParameters.NPLC5S = true;
                }
                if (userParameters.SINGLENPLC != null)
                {
                    userParameters.NPLC0DOT001 = false;
                    userParameters.NPLC100 = false;
                    userParameters.NPLC1000 = false;
                    userParameters.NPLC2S = false;
                    userParameters.NPLC5S = false;
                }
                if (userParameters.NPLC2S == true)
                    userParameters.NPLC5S = true;

                // Printed after derivation, so the listing shows the flags actually used, not just
                // the ones typed.
                Console.WriteLine("param values are-");
                foreach (FieldInfo tokenFieldInfo in fieldInfo)
                {
                    if (tokenFieldInfo.Name != "HELP")
                    {
                        object tokenValue = tokenFieldInfo.GetValue(userParameters);

                        // Nullable fields that are null print as "(not set)". A null TITLE, being
                        // a plain reference, prints as an empty value.
                        if (tokenFieldInfo.FieldType.IsGenericType && tokenFieldInfo.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>) && tokenFieldInfo.GetValue(userParameters) == null)
                            Console.WriteLine("  " + tokenFieldInfo.Name + "=(not set)");
                        else
                            Console.WriteLine("  " + tokenFieldInfo.Name + "=" + tokenValue);
                    }
                }
            }
            catch (AnagramException ae)
            {
                // Any parsing error, expected or not, ends the program here, so CalcNoise never
                // runs with half-applied parameters.
                Console.WriteLine("*** Exception - " + ae.Message + " ***");
                ListCommands();
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("*** Unexpected Exception - " + e + " ***");
                ListCommands();
                return;
            }

            try
            {
                CalcNoise();
            }
            catch (AnagramException ae)
            {
                Console.WriteLine("*** Exception - " + ae.Message + " ***");
                return;
            }
            catch (Exception e)
            {
                // No return here, so the closing "ended" line is still logged after an unexpected
                // failure. CalcNoise's finally block has already closed the VISA sessions.
                Console.WriteLine("*** Exception reported - " + e + " ***");
            }

            log.Write("*** meter noise floor calculation ended ***");
        }

        /// <summary>
        /// Lists every UserParameters field with the help string at the same position, then fixed
        /// usage examples.
        /// </summary>
        private static void ListCommands()
        {
            log.Write("");
            log.Write("Calculates a DMM noise floor");
            log.Write("");
            log.Write("Parameters:");
            log.Write("");

            Type userParametersType = userParameters.GetType(); // get UserParameters type info...
            FieldInfo[] fieldInfo = userParametersType.GetFields(); // get fields from that type info...

            int helpIndex = 0;
            foreach (FieldInfo tokenFieldInfo in fieldInfo)
            {
                string fieldHelp = tokenFieldInfo.Name + " - " + userParameterHelp.helpStrings[helpIndex];
                log.Write(" " + fieldHelp);
                helpIndex++;
            }

            log.Write("");
            log.Write("Examples:");
            log.Write("   (no parameters) - runs for 10 minutes total with NPLCs from 0.01 to 100");
            log.Write("   /MAXSAMPLES=100 - runs 100 samples per range/nplc combination");
            log.Write("   /MAXTIME=1:00:00 - runs for 1 hour target time");
            log.Write("   /ALLNPLC=TRUE - runs all NPLC combinations from 0.001 to 1,000");
            log.Write("   /NPLC5S=TRUE - includes NPLC combinations 0.05, 0.5, 5 etc");
            log.Write("   /NPLC2S=TRUE - includes NPLC combinations 0.02, 0.05, 0.2, 0.5, 2, 5 etc");
            log.Write("   /SINGLENPLC=1 /SINGLERANGE=10 - runs for one range/NPLC combination only");
            log.Write("");
            log.Write("   Calculations will run for a fixed number of samples per range/nplc combination or");
            log.Write("   for a specified target time (whichever is the shorter).");
            log.Write("   A log file is produced in the same directory as this executable and named");
            log.Write("   'meternoisefloor - [date] [time].log'");
            log.Write("   Results are written out periodically as 'meter noise results - [date] [time].csv'");
            log.Write("");
        }

        private static void CalcNoise()
        {
            int rm = 0;
            // VISA session handles. They stay 0 if opening fails, and the finally block still uses
            // them to send RESET and close.
            int DMM = 0;

            string resultString = String.Empty;

            try
            {
                log.Write("*** Connection attempt on GPIB '" + userParameters.GPIB + "'... ***");

                // find DMM...
                visa32.viOpenDefaultRM(out rm);
                // Resource string "GPIB0::<address>::INSTR" with a 20000 ms open timeout.
                visa32.viOpen(rm, "GPIB0::" + userParameters.GPIB + "::INSTR", 0, 20000, out DMM);

                visa32.viPrintf(DMM, "END ALWAYS\n");

                bool gotGoodResult = false;
                // Up to 99 attempts. Each tries "ID?" and then "*IDN?", and on no answer waits 5
                // seconds and sends ABORT 7 and CLEAR 7 before the next try. Each Query makes up
                // to 10 reads of its own.
                for (int retryCount = 0; retryCount < 99 && !gotGoodResult; retryCount++)
                {
                    resultString = Query(DMM, "ID?");
                    gotGoodResult = resultString.Trim().Length > 0;
                    if (!gotGoodResult)
                    {
                        log.Write("(no answer)");

                        resultString = Query(DMM, "*IDN?");
                        gotGoodResult = resultString.Trim().Length > 0;
                    }
                    if (!gotGoodResult)
                    {
                        log.Write("(no answer)");

                        log.Write("Waiting 5 seconds and then retrying");
                        Thread.Sleep(5000); // wait 5 seconds

                        // stop meter from whatever it was doing (hopefully nothing!)...
                        Command(DMM, "ABORT 7");
                        // clear status registers...
                        Command(DMM, "CLEAR 7");
                    }
                    else
                        log.Write("Found instrument '" + resultString + "' on GPIB address '" + userParameters.GPIB + "'");
                }

                // An identity reply without the expected model number also ends the run. The
                // finally block still resets the meter and closes the sessions.
                if (!gotGoodResult || (gotGoodResult && resultString.Contains("3458") == false))
                {
                    log.Write("*** Couldn't communicate with 3458A on GPIB address '" + userParameters.GPIB + "' ***");
                    return;
                }

                Command(DMM, "RESET");
                Command(DMM, "END ALWAYS");

                // These first readings seed the min/max fields and set lineFrequency, which the
                // range check and every timing estimate depend on.
                ReadTemperature(DMM);
                ReadLineFrequency(DMM);

                // The line frequency feeds every timing calculation above, so a reading outside
                // 40Hz to 70Hz (50Hz or 60Hz mains and their drift) stops the run before any
                // measurement is made.
                if (lineFrequency > 70 || lineFrequency < 40)
                    throw new AnagramException("invalid line frequency '" + lineFrequency + "'");

                // Sent only so the replies are logged for the run record. The returned strings are
                // not used.
                Query(DMM, "REV?");
                Query(DMM, "CALSTR?");
                Query(DMM, "CALNUM?");
                Query(DMM, "OPT?");
                // dump error string just in case it contains something...
                Query(DMM, "ERRSTR?");

                // Triggering is held between readings. MeasureNoise switches to TRIG AUTO for each
                // reading and back to TRIG HOLD after it.
                Command(DMM, "TRIG HOLD");
                Command(DMM, "INBUF ON");
                // ASCII output is what lets MeasureNoise parse each reply with Double.TryParse.
                Command(DMM, "OFORMAT ASCII");
                if (userParameters.DISP == true)
                    Command(DMM, "DISP ON");
                else
                    Command(DMM, "DISP OFF,' '");

                // set up NPLC options...
                int minNPLCIndex = (userParameters.NPLC0DOT001 == true) ? -3 : -2; // either 0.001 or 0.01
                // NPLC decades run from 10^min to 10^max. By default min is -2 and NPLC100 raises
                // max to 2, giving 0.01, 0.1, 1, 10 and 100. NPLC0DOT001 lowers min to -3, and
                // NPLC1000 raises max to 3.
                int maxNPLCIndex = 1;
                int rangeMin = -1; // -1 is 0.1v range
                int rangeMax = 3; // 3 is 100v range

                if (userParameters.NPLC1000)
                {
                    maxNPLCIndex = 3;
                }
                else if (userParameters.NPLC100)
                {
                    maxNPLCIndex = 2;
                }

                // The sorted set removes duplicates and orders values ascending. That order drives
                // both the measurement sequence and the CSV columns.
                SortedSet<double> nplcOptions = new SortedSet<double>();
                if (userParameters.SINGLENPLC != null)
                {
                    nplcOptions.Add((double)userParameters.SINGLENPLC);
                }
                else
                {
                    for (int nplcIndex = minNPLCIndex; nplcIndex <= maxNPLCIndex; nplcIndex++)
                    {
                        nplcOptions.Add(Math.Pow(10, nplcIndex));
                    }

                    if (userParameters.NPLC5S == true)
                    {
                        // Starts one decade above the minimum, so 10^min/2 is never added. With
                        // min -2 and max 2 this adds 0.05, 0.5, 5 and 50.
                        for (int nplcIndex = minNPLCIndex + 1; nplcIndex <= maxNPLCIndex; nplcIndex++)
                        {
                            nplcOptions.Add(Math.Pow(10, nplcIndex) / 2);
                        }
                    }

                    if (userParameters.NPLC2S == true)
                    {
                        for (int nplcIndex = minNPLCIndex + 1; nplcIndex <= maxNPLCIndex; nplcIndex++)
                        {
                            // Same decade span as the 5 variations. With min -2 and max 2 this
                            // adds 0.02, 0.2, 2 and 20.
                            nplcOptions.Add(Math.Pow(10, nplcIndex) / 5);
                        }
                    }
                }
                
                // and corresponding ranges...
                SortedSet<double> rangeOptions = new SortedSet<double>();
                if (userParameters.SINGLERANGE != null)
                {   // special case of 0 means auto range...
                    // Kept as given. A value of 0 reaches MeasureNoise, which selects auto range,
                    // and the ppm figures are then relative to 1V.
                    rangeOptions.Add((double)userParameters.SINGLERANGE);
                }
                else
                {
                    // Powers of ten from 10^-1 to 10^3 give five ranges: 0.1, 1, 10, 100 and 1000.
                    for (int rangeIndex = rangeMin; rangeIndex <= rangeMax; rangeIndex++)
                    {
                        rangeOptions.Add(Math.Pow(10, rangeIndex));
                    }
                }

                // estimate time per cycle based on cycles per second and no of nplc setting (because they're quicker than a second)...
                double waitTimePerInstanceInSenconds = 0;
                // Sums one reading's integration time at every NPLC setting, i.e. one pass on one
                // range. Example at 50Hz with the default set: (0.01+0.1+1+10+100)/50 = 2.2222 s.
                foreach (double nplc in nplcOptions)
                {
                    double waitTimeInSeconds = nplc / lineFrequency;
                    waitTimePerInstanceInSenconds = waitTimePerInstanceInSenconds + waitTimeInSeconds;
                }

                log.Write("time per iteration is " + string.Format("{0:0.0}", waitTimePerInstanceInSenconds) + "s (total for all nplc settings)");
                log.Write("no of ranges is " + rangeOptions.Count);
                log.Write("no of nplc settings is " + nplcOptions.Count);

                TimeSpan maxElapseTime = new TimeSpan();
                if (userParameters.MAXSAMPLES != null)
                {
                    // Whole seconds, rounded up. Example: 2.2222 s × 5 ranges × 100 samples × 1.1
                    // = 1222.2, giving 1223 s.
                    maxElapseTime = new TimeSpan(0, 0, (int)Math.Ceiling(waitTimePerInstanceInSenconds * rangeOptions.Count * (int)userParameters.MAXSAMPLES * (1 + (userParameters.METERRESPONSEALLOWANCEPERCENT / 100))));
                    log.Write("therefore total expected elapsed time is " + maxElapseTime.ToString(@"d\.hh\:mm\:ss"));
                    targetNoOfSamples = (int)userParameters.MAXSAMPLES;
                }

                // A MAXTIME of zero is ignored. If MAXSAMPLES is also unset, targetNoOfSamples
                // stays 0 and each combination is stored with no readings.
                if (userParameters.MAXTIME != null && userParameters.MAXTIME.Value.Ticks > 0)
                {
                    // Only a warning. The time-derived count below is what actually shortens the
                    // run.
                    if (maxElapseTime > userParameters.MAXTIME)
                        log.Write("this is greater than the user-specified allowed time of " + userParameters.MAXTIME);

                    // Derives the per-combination sample count from MAXTIME, and when both limits
                    // are set the smaller count wins. Example: 600s / (1.8s per nplc
                    // pass * 5 ranges * 1.1 slack) gives floor(60.6) = 60 samples per combination.
                    // If that floor comes out as 0, it is raised to 1 so every combination still
                    // gets measured.
                    int noOfIterationRequired = (int)Math.Floor(userParameters.MAXTIME.Value.TotalSeconds / (waitTimePerInstanceInSenconds * rangeOptions.Count * (1 + (userParameters.METERRESPONSEALLOWANCEPERCENT / 100))));
                    if (noOfIterationRequired == 0)
                        noOfIterationRequired = 1;

                    log.Write("MAXTIME of " + userParameters.MAXTIME + " implies " + noOfIterationRequired + " iterations");

                    if (userParameters.MAXSAMPLES == null || noOfIterationRequired < targetNoOfSamples)
                        targetNoOfSamples = noOfIterationRequired;
                }

                // Tracks the last CSV save so results, temperature and line frequency are
                // refreshed about every 300 seconds during long chunked runs.
                DateTime lastResultSaveTime = DateTime.Now;

                samplingStartTime = DateTime.Now;

                // NPLC is the outer loop, so each NPLC setting is measured across all ranges
                // before moving to the next.
                foreach (double nplc in nplcOptions)
                {
                    log.Write("*** nplc " + nplc + " ***");

                    // Wait before each read attempt for one reading. Example: NPLC 10 at 50Hz
                    // gives 10/50 × 1000 × 1.1 = 220 ms. It uses the line frequency current when
                    // this NPLC starts.
                    int waitTimeInMS = (int)Math.Ceiling(nplc / lineFrequency * 1000 * (1 + (userParameters.METERRESPONSEALLOWANCEPERCENT / 100)));
                    log.Write("wait time is " + waitTimeInMS + "ms");

                    foreach (double range in rangeOptions)
                    {
                        log.Write("*** nplc " + nplc + "/range " + range + "V ***");

                        // Each combination starts from zero totals and replaces any earlier
                        // dictionary entry under the same key.
                        NoiseResult thisResult = new NoiseResult();
                        thisResult.range = range;
                        thisResult.nplc = nplc;

                        // This value comes from seconds per pass times the sample count, so it is
                        // in seconds. Above 300 the samples are split into chunks
                        // of about five minutes, so results can be saved and temperature and line
                        // frequency re-read between chunks.
                        double estimatedTotalTimeInSeconds = Math.Ceiling(waitTimePerInstanceInSenconds * targetNoOfSamples);
                        int noOfReadingsPerIteration = targetNoOfSamples;
                        int noOfIterations = 1;
                        if (estimatedTotalTimeInSeconds > 300) // break down into 5 minute (300 second) iterations
                        {
                            noOfReadingsPerIteration = (int)Math.Floor(300 / waitTimePerInstanceInSenconds);
                            noOfIterations = (int)Math.Ceiling((double)targetNoOfSamples / noOfReadingsPerIteration);
                        }

                        for (int iterationCount = 0; iterationCount < noOfIterations; iterationCount++)
                        {
                            // Example: with a 2.2222 s pass and 200 samples, the estimate is 445
                            // s. Chunks hold floor(300/2.2222) = 135 readings, so there are 2
                            // chunks: 135, then 200 - 135 = 65.
                            int adjustedNoOfReadings = targetNoOfSamples - iterationCount * noOfReadingsPerIteration;
                            adjustedNoOfReadings = Math.Min(adjustedNoOfReadings, noOfReadingsPerIteration);

                            // MeasureNoise adds to thisResult in place, so totals carry across
                            // chunks.
                            MeasureNoise(DMM, waitTimeInMS, adjustedNoOfReadings, ref thisResult);

                            // Stored after every chunk so a periodic save includes partly finished
                            // combinations.
                            if (noiseResults.ContainsKey(thisResult.Key()))
                                noiseResults[thisResult.Key()] = thisResult;
                            else
                                noiseResults.Add(thisResult.Key(), thisResult);

                            // now save results and temperature/linefreq every five mins...
                            TimeSpan timeSinceLastSaveInSeconds = DateTime.Now - lastResultSaveTime;
                            // Checked only between chunks, so the actual gap can exceed 300
                            // seconds by up to one chunk. The refreshed line frequency does not
                            // change waitTimePerInstanceInSenconds.
                            if (timeSinceLastSaveInSeconds.TotalSeconds > 300)
                            {
                                WriteResults(nplcOptions, rangeOptions, noiseResults);
                                lastResultSaveTime = DateTime.Now;

                                ReadTemperature(DMM);
                                ReadLineFrequency(DMM);
                            }
                        }

                        log.Write("mean " + string.Format("{0:0.###}", thisResult.MeanInPPM()));
                        log.Write("sd " + string.Format("{0:0.###}", thisResult.StandardDeviationInPPM()));

                        // Updated after every combination so each CSV rewrite carries the running
                        // total.
                        samplingEndTime = DateTime.Now;
                        elapsedSamplingTime = samplingEndTime - samplingStartTime;

                        // The CSV is rebuilt after every combination, so the file on disk always
                        // reflects all combinations finished so far.
                        WriteResults(nplcOptions, rangeOptions, noiseResults);
                    }
                }
            }
            finally
            {
                // This runs even after a failure, so the summary reflects whatever results were
                // gathered. With range 0, the ppm values are relative to 1V.
                log.Write("run time is " + elapsedSamplingTime.ToString(@"d\.hh\:mm\:ss"));

                NoiseResult? logMinNoise = MinNoise();
                if (logMinNoise != null)
                    log.Write("min noise is " + string.Format("{0:0.###}", logMinNoise.Value.StandardDeviationInPPM()) + "ppm at nplc " + logMinNoise.Value.nplc + "/range " + logMinNoise.Value.range + "V");

                log.Write("min temperature " + minTemp);
                log.Write("max temperature " + maxTemp);
                log.Write("min line frequency " + minLineFrequency);
                log.Write("max line frequency " + maxLineFrequency);

                log.Write("no of delayed waits was " + noOfDelayedWaits);

                // After reset, the meter is released to the front panel, and the VISA handles are
                // closed last.
                Command(DMM, "RESET");
                Command(DMM, "LOCK OFF"); // release front panel and switch meter to local mode.
                Command(DMM, "LOCAL 7"); // and switch meter to local mode.
                visa32.viClose(DMM);
                visa32.viClose(rm);

                log.Write("*** Connection closed ***");
            }
        }

        /// <summary>
        /// The reply goes through QueryAsDouble, so an empty or unparsable reply reads as 0 and is
        /// recorded as the minimum.
        /// </summary>
        private static void ReadTemperature(int DMM)
        {
            temperature = QueryAsDouble(DMM, "TEMP?");
            temperature = Math.Abs(temperature); // because the meter randomly sends back 0 degrees as -0, sigh!
            if (temperature > maxTemp)
                maxTemp = temperature;
            if (temperature < minTemp)
                minTemp = temperature;
        }

        /// <summary>
        /// Queried without Query's own logging so exactly one line with six decimals is logged. The
        /// value also updates the run's min/max.
        /// </summary>
        private static void ReadLineFrequency(int DMM)
        {
            lineFrequency = QueryAsDouble(DMM, "LINE?", false);
            log.Write("LINE? " + string.Format("{0:0.000000}", lineFrequency));

            if (lineFrequency > maxLineFrequency)
                maxLineFrequency = lineFrequency;
            if (lineFrequency < minLineFrequency)
                minLineFrequency = lineFrequency;
        }

        /// <summary>
        /// Returns the result with the lowest sd in ppm, or null when nothing is stored. On a tie,
        /// the first one met in dictionary order is kept. Combinations with no readings report 0
        /// ppm and so count as the lowest.
        /// </summary>
        private static NoiseResult? MinNoise()
        {
            NoiseResult? minNoise = null;

            foreach (NoiseResult thisResult in noiseResults.Values)
            {
                if (minNoise == null)
                    minNoise = thisResult;
                else if (thisResult.StandardDeviationInPPM() < minNoise.Value.StandardDeviationInPPM())
                    minNoise = thisResult;
            }

            return minNoise;
        }

        /// <summary>
        /// The file name comes from the log's open time, so every call during a run overwrites the
        /// same CSV in the current directory. It is deleted first and followed by a one-second
        /// pause before being recreated.
        /// </summary>
        private static void WriteResults(SortedSet<double> nplcOptions, SortedSet<double> rangeOptions, Dictionary<string, NoiseResult> noiseResults)
        {
            string FILENAME = "meter noise results - " + log.FileOpenTime.ToString("yyyy-MM-dd HH-mm-ss") + ".csv";

            if (File.Exists(FILENAME) == true)
            {
                File.Delete(FILENAME);
                Thread.Sleep(1000);
            }

            StreamWriter file = File.CreateText(FILENAME);

            file.WriteLine(string.IsNullOrEmpty(userParameters.TITLE) ? "run at " + log.FileOpenTime.ToString("yyyy-MM-dd HH-mm-ss") : userParameters.TITLE);

            // An unset MAXSAMPLES concatenates as an empty cell.
            file.WriteLine("target iterations," + userParameters.MAXSAMPLES);
            file.WriteLine("target run time," + ((userParameters.MAXTIME != null) ? userParameters.MAXTIME.Value.ToString(@"d\.hh\:mm\:ss") : "(not set)"));

            // Holds targetNoOfSamples, the planned readings per combination, rather than a count
            // of readings taken.
            file.WriteLine("actual iterations," + targetNoOfSamples);
            file.WriteLine("actual run time," + elapsedSamplingTime.ToString(@"d\.hh\:mm\:ss"));

            file.WriteLine("min temperature," + minTemp);
            file.WriteLine("max temperature," + maxTemp);
            file.WriteLine("min line frequency," + minLineFrequency);
            file.WriteLine("max line frequency," + maxLineFrequency);
            file.WriteLine("auto zero," + userParameters.AUTOZERO);

            NoiseResult? resultsMinNoise = MinNoise();
            if (resultsMinNoise != null)
                file.WriteLine("min noise is," + string.Format("{0:0.###}", resultsMinNoise.Value.StandardDeviationInPPM()) + ",ppm at nplc " + resultsMinNoise.Value.nplc + "/range " + resultsMinNoise.Value.range + "V");

            if (userParameters.MEAN == true)
                FormatStats(file, nplcOptions, rangeOptions, noiseResults, true);

            FormatStats(file, nplcOptions, rangeOptions, noiseResults, false);

            file.Close();
            file.Dispose();

            log.Write(FILENAME + " written");
        }

        /// <summary>
        /// Writes one table: a heading row of NPLC values, then one row per range. Cells stay empty
        /// for combinations not yet measured, which matters because this runs periodically mid-run.
        /// </summary>
        private static void FormatStats(StreamWriter file, SortedSet<double> nplcOptions, SortedSet<double> rangeOptions, Dictionary<string, NoiseResult> noiseResults, bool isMean)
        {
            file.WriteLine("");
            file.WriteLine((isMean ? "mean" : "sd") + " (ppm)");

            StringBuilder headings = new StringBuilder();
            headings.Append("nplc");

            foreach (double nplc in nplcOptions)
            {
                headings.Append("," + nplc);
            }
            file.WriteLine(headings);

            foreach (double range in rangeOptions)
            {
                StringBuilder resultsRow = new StringBuilder();
                resultsRow.Append(string.Format("{0:0.##}V", range));

                foreach (double nplc in nplcOptions)
                {
                    // Looked up with the same "0.##" and "0.###" formatting used when storing. For
                    // example, row 0.1V and column 0.001 use key "0.1/0.001".
                    string key = NoiseResult.Key(range, nplc);
                    if (noiseResults.ContainsKey(key))
                    {
                        NoiseResult result = noiseResults[key];
                        resultsRow.Append("," + string.Format("{0:0.###}", isMean ? result.MeanInPPM() : result.StandardDeviationInPPM()));
                    }
                    else
                        resultsRow.Append(",");
                }
                file.WriteLine(resultsRow);
            }
        }

        /// <summary>
        /// Range, NPLC, auto zero and reading count are re-sent on every call, i.e. once per chunk.
        /// Each reading is then one TRIG AUTO query followed by TRIG HOLD.
        /// </summary>
        private static void MeasureNoise(int DMM, int waitTimeInMS, int noOfReadings, ref NoiseResult thisResult)
        {
            // SINGLERANGE=0 selects auto range on the meter. The ppm figures are then relative
            // to 1V.
            if (userParameters.SINGLERANGE != null && userParameters.SINGLERANGE.Value == 0)
                Command(DMM, "DCV AUTO", false);
            else
                Command(DMM, "DCV " + String.Format("{0:0.##}", thisResult.range), false);

            // The "0.###" format must match NoiseResult.Key so the setting sent and the stored key
            // agree down to 0.001.
            Command(DMM, "NPLC " + String.Format("{0:0.###}", thisResult.nplc), false);
            Command(DMM, "AZERO " + (userParameters.AUTOZERO == true ? "ON" : "OFF"), false);
            Command(DMM, "NRDGS 1,LINE", false);

            int timeStart = 0;
            for (int readingCount = 1; readingCount <= noOfReadings; readingCount++)
            {
                // Spaces are removed and "--" is collapsed to "-" so Double.TryParse accepts the
                // reply.
                string resultString = Query(DMM, "TRIG AUTO", false, waitTimeInMS).Replace(" ", "").Replace("--", "-");
                Command(DMM, "TRIG HOLD", false);

                double result = 0;
                // An unparsable reading ends the whole run. CalcNoise's finally block still writes
                // the summary and closes the meter.
                if (Double.TryParse(resultString, out result) == false)
                    throw new AnagramException("Invalid voltage reading made '" + resultString + "'");

                thisResult.AddResult(result);

                // Progress is logged once the summed waits reach 5000 ms. At 220 ms per reading
                // that is every 23 readings, since 23 × 220 = 5060.
                timeStart = timeStart + waitTimeInMS;
                if (timeStart >= 5000)
                {
                    log.Write(thisResult.actualCount + " readings");
                    timeStart = 0;
                }
            }
        }

        /// <summary>
        /// An unparsable or empty reply returns 0, because TryParse leaves the result at 0 on
        /// failure.
        /// </summary>
        private static double QueryAsDouble(int DMM, string query, bool shouldLog=true, int waitTimeInMS=0)
        {
            string resultString = Query(DMM, query, shouldLog, waitTimeInMS);

            double result = 0;
            Double.TryParse(resultString, out result);

            return result;
        }

        /// <summary>
        /// Sends the query once, then makes up to 10 read attempts. Each attempt sleeps
        /// waitTimeInMS first when it is positive. After 10 empty reads it returns the empty string
        /// without logging the query.
        /// </summary>
        private static string Query(int DMM, string query, bool shouldLog = true, int waitTimeInMS = 0 )
        {
            string resultString = string.Empty;

            visa32.viPrintf(DMM, query + "\n");

            int retryCount = 10;
            while (string.IsNullOrEmpty(resultString) && retryCount > 0)
            {
                if (waitTimeInMS > 0)
                    Thread.Sleep(waitTimeInMS);

                // A fresh 100-byte buffer for each attempt, so unfilled bytes are NUL and are
                // trimmed below.
                byte[] buf = new byte[100];
                visa32.viScanf(DMM, "%t", buf);
                resultString = System.Text.Encoding.ASCII.GetString(buf);
                // NULs are trimmed first so the newline becomes the last character and can then be
                // trimmed. Example: "x\n\0\0" becomes "x\n", then "x".
                resultString = resultString.Trim('\0').Trim('\n').Trim();

                if (string.IsNullOrEmpty(resultString))
                {
                    retryCount--;
                    noOfDelayedWaits++;

                    // Logged once per query, on the third consecutive empty read, as retryCount
                    // drops from 10 to 7.
                    if (retryCount == 7)
                        log.Write("delay retrieving results from meter");

                    if (retryCount == 0)
                        return resultString;
                }
            }
            if (shouldLog == true)
                log.Write(query + " " + resultString);
            return resultString;
        }

        /// <summary>
        /// Writes a line without reading any reply. MeasureNoise turns logging off so per-reading
        /// commands do not flood the log.
        /// </summary>
        private static void Command(int DMM, string command, bool shouldLog=true)
        {
            visa32.viPrintf(DMM, command + "\n");
            if (shouldLog == true)
                log.Write(command + " sent");
        }
    }
}
