/*
 * Runs one set of checks against a simulation engine through the shared TCMPSimBase calls, once on
 * the managed engine and once on the native one, so both must give the same statuses, dates and
 * file output. runToFinishAndTerminate builds the demo simulation and sets up a temporary log and
 * trace file. It runs the simulation to FINISHED while pollToEnd gathers the reported dates. It
 * then starts again from the written script.xml and terminates mid-run, and last starts a script
 * with no time server, which must fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PIEngineInt;
using Xunit;

namespace PIEngineInt.Tests
{
    /// <summary>
    /// Runs on the managed and the native engine.
    /// </summary>
    public class TEngineTests
    {
        /// <summary>
        /// Polls the run to its end and gives each date it reported.
        /// </summary>
        private static List<DateTime> pollToEnd(TCMPSimBase sim, ref int status)
        {
            List<DateTime> Result = new List<DateTime>();
            DateTime today = DateTime.MinValue;
            // The first call comes before the loop, and the date from the call that ends it
            // (status no longer STARTED) is not added.
            status = sim.getProcessingTime(ref today);
            while (status == TCMPSimBase.STARTED)
            {
                Result.Add(today);
                status = sim.getProcessingTime(ref today);
            }
            return Result;
        }

        private static void runToFinishAndTerminate(TCMPSimBase sim)
        {
            string log = Path.GetTempFileName();
            string trace = Path.GetTempFileName();
            // script.xml is removed first so the later read sees only what this run wrote.
            File.Delete("script.xml");
            DateTime today = DateTime.MinValue;
            Assert.Equal(TCMPSimBase.NOTSTARTED, sim.getProcessingTime(ref today));
            sim.createFromSDML(TSimulationTests.DemoSDML(), true);
            sim.configLog(log, true);
            sim.configTracing(trace, true, false, false, false, false, 0, 0);

            Assert.True(sim.beginProcessing(true));
            // A second begin while the first run is going must be refused.
            Assert.False(sim.beginProcessing(false));
            int status = -1;
            List<DateTime> dates = pollToEnd(sim, ref status);
            Assert.Equal(TCMPSimBase.FINISHED, status);
            Assert.NotEqual(TCMPSimBase.STARTED, sim.getProcessingTime(ref today));
            // The demo runs 2000/1/5 to 2000/1/9 with both ends included, so five dates are
            // reported.
            Assert.Equal(5, dates.Count);
            Assert.Equal(new DateTime(2000, 1, 5), dates[0]);
            Assert.Equal(new DateTime(2000, 1, 9), dates[4]);
            Assert.False(sim.Running);
            Assert.Contains("<component name=\"time server\"", File.ReadAllText("script.xml"));
            Assert.Equal(2, File.ReadAllLines(log).Length);
            Assert.Equal(5, File.ReadAllLines(trace).Length);

            // a given script, terminated mid-run
            Assert.True(sim.beginProcessing(File.ReadAllText("script.xml"), false));
            Assert.Equal(TCMPSimBase.STARTED, sim.getProcessingTime(ref today));
            Assert.True(sim.terminateProcessing());
            Assert.False(sim.Running);
            Assert.False(sim.terminateProcessing());
            // Beginning and terminating this second run adds two more log lines to the two from
            // the first.
            Assert.Equal(4, File.ReadAllLines(log).Length);

            // a script without a time server
            sim.beginProcessing("<simulation name=\"empty\"></simulation>", false);
            Assert.Equal(TCMPSimBase.FATALERROR, sim.getProcessingTime(ref today));
            Assert.False(sim.Running);
            File.Delete(log);
            File.Delete(trace);
        }

        [Fact]
        public void RunOnManagedEngine()
        {
            runToFinishAndTerminate(new TCMPSimDotNet());
        }

        [Fact]
        public void RunOnNativeEngine()
        {
            runToFinishAndTerminate(new TCMPSimulation());
        }
    }
}
