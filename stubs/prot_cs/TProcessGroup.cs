// Stand-in for the managed simulation engine prot_cs.dll. It runs no model: it steps a clock
// from the time server's start to its finish, read from the script's init section, and writes
// the log and trace lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CMPServices;

namespace prot_cs
{
    /// <summary>
    /// One simulation instance of the engine.
    /// </summary>
    public class TSimulation
    {
        /// <summary>
        /// Follows TCMPSimBase's run-state constants.
        /// </summary>
        public enum TSimStatus
        {
            SIMRUNNING = 0,
            SIMFINISHED = 1,
            SIMTERM = 2,
            SIMERROR = 3
        }

        public string FTraceFile = "";
        public bool FTraceOn;
        public string FLogFile = "";
        public bool FLogOn;
        private double FToday;
        private double FFinish;
        private double FStep;
        private TSimStatus FStatus = TSimStatus.SIMERROR;

        /// <summary>
        /// Reads start, finish and timestep (days) from the time server's init section.
        /// </summary>
        public void beginRun(string script)
        {
            try
            {
                XElement timeServer = XElement.Parse(script).Descendants()
                    .First(e => String.Equals((string)e.Attribute("class"), "time server", StringComparison.OrdinalIgnoreCase));
                XElement initSection = XElement.Parse(timeServer.Element("initdata").Value);
                FToday = julianDate(initValue(initSection, "start"));
                FFinish = julianDate(initValue(initSection, "finish"));
                int step;
                int.TryParse(initValue(initSection, "timestep"), out step);
                FStep = Math.Max(step, 1);
                FStatus = TSimStatus.SIMRUNNING;
                writeLine(FLogOn, FLogFile, "run begun: start " + FToday + " finish " + FFinish);
            }
            catch (Exception)
            {
                FStatus = TSimStatus.SIMERROR;
            }
        }

        /// <summary>
        /// The current date and SIMRUNNING, stepping on by the timestep; SIMFINISHED once past the
        /// finish.
        /// </summary>
        public TSimStatus getToday(ref double today)
        {
            today = 0;
            if (FStatus == TSimStatus.SIMRUNNING)
            {
                if (FToday > FFinish)
                {
                    FStatus = TSimStatus.SIMFINISHED;
                    writeLine(FLogOn, FLogFile, "run finished");
                }
                else
                {
                    today = FToday;
                    writeLine(FTraceOn, FTraceFile, "today " + FToday);
                    FToday += FStep;
                }
            }
            return FStatus;
        }

        public void endRun()
        {
            FStatus = TSimStatus.SIMTERM;
            writeLine(FLogOn, FLogFile, "run terminated");
        }

        private static string initValue(XElement initSection, string name)
        {
            XElement init = initSection.Elements("init").FirstOrDefault(e => (string)e.Attribute("name") == name);
            return (init == null) ? "" : ((string)init.Element("val")).Trim();
        }

        private static double julianDate(string date)
        {
            TTimeValue Rvalue = new TTimeValue();
            Rvalue.setFromDateTime(DateTime.ParseExact(date, "yyyy/M/d", CultureInfo.InvariantCulture));
            return Rvalue.asJulianDate();
        }

        private static void writeLine(bool isOn, string fileName, string line)
        {
            if (isOn && fileName.Length > 0)
                File.AppendAllText(fileName, line + "\n");
        }
    }

    /// <summary>
    /// The engine's instances, each under the id that createProcess gave it.
    /// </summary>
    public class TProcessGroup
    {
        private Dictionary<uint, TSimulation> FProcesses = new Dictionary<uint, TSimulation>();
        private uint FLastId = 0;

        public uint createProcess()
        {
            FLastId++;
            FProcesses[FLastId] = new TSimulation();
            return FLastId;
        }

        public void traceConfig(uint instance, string sFile, bool isOn, bool useNames, bool fullMsgs, bool connections, bool showTimes, double startTrace, double endTrace)
        {
            FProcesses[instance].FTraceFile = sFile;
            FProcesses[instance].FTraceOn = isOn;
        }

        public void logConfig(uint instance, string sFile, bool isOn)
        {
            FProcesses[instance].FLogFile = sFile;
            FProcesses[instance].FLogOn = isOn;
        }

        public void beginProcess(uint instance, string script)
        {
            FProcesses[instance].beginRun(script);
        }

        /// <summary>
        /// An instance that doesn't exist gives SIMERROR.
        /// </summary>
        public TSimulation.TSimStatus getToday(uint instance, ref double today)
        {
            today = 0;
            TSimulation sim;
            if (!FProcesses.TryGetValue(instance, out sim))
                return TSimulation.TSimStatus.SIMERROR;
            return sim.getToday(ref today);
        }

        public void terminateProcess(uint instance)
        {
            FProcesses[instance].endRun();
        }

        public void destroyProcess(uint instance)
        {
            FProcesses.Remove(instance);
        }
    }
}
