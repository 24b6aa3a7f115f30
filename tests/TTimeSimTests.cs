/*
 * Checks the time-simulation helpers that set the time server's start, finish, step and unit and
 * rename the output file, reading the results back from the written SDML. They work on described
 * inits when descriptions are loaded and rewrite the raw init text line by line when they are not.
 * When the simulation has no time server they change nothing.
 */
using System;
using PIEngineInt;
using Xunit;

namespace PIEngineInt.Tests
{
    public class TTimeSimTests
    {
        [Fact]
        public void WaterCastSwitchAndUpdates()
        {
            TCMPTimeSimDotNet sim = new TCMPTimeSimDotNet();
            sim.createFromSDML(TSimulationTests.DemoSDML(), true);
            // Loading the demo sets the static WaterCast flag on both the sequencer and TextOut
            // types.
            Assert.True(sequencer.TSequencer.IsWaterCastModel);
            Assert.True(output.TextOutInstance.IsWaterCastModel);

            sim.UpdateSimStartEnd(new DateTime(2010, 3, 5), new DateTime(2010, 4, 6), "month", 2);
            // The suffix c1 turns run.out into run_c1.out.
            sim.UpdateOutputFile("c1");
            string sdml = sim.writeToSDML(true, false, false, false);
            Assert.Contains("<init name=\"start\">\n<val>2010/3/5</val>", sdml);
            Assert.Contains("<init name=\"finish\">\n<val>2010/4/6</val>", sdml);
            Assert.Contains("<init name=\"timestep\">\n<val>2</val>", sdml);
            Assert.Contains("<init name=\"timeunit\">\n<val>month</val>", sdml);
            Assert.Contains("<val>run_c1.out</val>", sdml);

            // The single-value updates change the same four inits one at a time.
            sim.UpdateTimeStartValue(new DateTime(2011, 1, 2));
            sim.UpdateTimeFinishValue(new DateTime(2011, 1, 3));
            sim.UpdateTimeUnit("year");
            sim.UpdateTimeStep(3);
            sdml = sim.writeToSDML(false, false, false, false);
            Assert.Contains("<init name=\"start\">\n<val>2011/1/2</val>", sdml);
            Assert.Contains("<init name=\"finish\">\n<val>2011/1/3</val>", sdml);
            Assert.Contains("<init name=\"timestep\">\n<val>3</val>", sdml);
            Assert.Contains("<init name=\"timeunit\">\n<val>year</val>", sdml);
        }

        /// <summary>
        /// The line-by-line rewrite of a time server's raw init text.
        /// </summary>
        [Fact]
        public void StartFinishRewriteOfInitText()
        {
            TCMPTimeSimDotNet sim = new TCMPTimeSimDotNet();
            sim.createFromSDML(TSimulationTests.DemoSDML(), false);
            sim.UpdateSimStartEnd(new DateTime(2010, 3, 5), new DateTime(2010, 4, 6), "day", 1);
            // The raw text has no timestep or timeunit lines, so only start and finish change;
            // step and unit are not added.
            Assert.Equal("<initdata><![CDATA[<initsection>\n<init name=\"start\">\n<val>2010/3/5</val>\n</init>\n<init name=\"finish\">\n<val>2010/4/6</val>\n</init>\n</initsection>]]></initdata>\n",
                sim.getFirstCompByClassName("time server").InitText);
        }

        [Fact]
        public void WithoutTimeServer()
        {
            TCMPTimeSimDotNet sim = new TCMPTimeSimDotNet();
            sim.createFromSDML("<simulation name=\"s\"><sdmlversion>1.0</sdmlversion></simulation>", true);
            sim.UpdateSimStartEnd(new DateTime(2010, 3, 5), new DateTime(2010, 4, 6), "day", 1);
            sim.UpdateTimeUnit("day");
            sim.UpdateTimeStep(1);
            sim.UpdateTimeStartValue(new DateTime(2010, 3, 5));
            sim.UpdateTimeFinishValue(new DateTime(2010, 4, 6));
            // With no time server every update leaves the written SDML exactly as read.
            Assert.Equal("<simulation name=\"s\"><sdmlversion>1.0</sdmlversion></simulation>", sim.writeToSDML(false, false, false, false));
        }
    }
}
