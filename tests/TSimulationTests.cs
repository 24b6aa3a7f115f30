/*
 * Builds the demo SDML text from small string helpers and checks how TCMPSimDotNet reads it with
 * and without component descriptions. The tests also write it back indented or flat, edit its
 * component tree, install the default components, copy one simulation from another, and convert
 * Julian days and escape XML. DemoSDML is public and static so the engine and time-simulation
 * tests run on the same four components: sequencer, time server, the paddock system and its clock.
 * The helpers insert their arguments as they are, without escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CMPServices;
using PIEngineInt;
using Xunit;

namespace PIEngineInt.Tests
{
    /// <summary>
    /// Building, editing, writing and copying a simulation.
    /// </summary>
    public class TSimulationTests
    {
        private static string init(string name, string value)
        {
            return "<init name=\"" + name + "\">\n<val>" + value + "</val>\n</init>\n";
        }

        /// <summary>
        /// One element of the sequencer's sequence array: the fully qualified event name and its
        /// order.
        /// </summary>
        private static string sequenceEntry(string ev, int order)
        {
            return "<element>\n<field name=\"event\">\n<val>" + ev + "</val>\n</field>\n<field name=\"order\">\n<val>" + order + "</val>\n</field>\n</element>\n";
        }

        private static string component(string tag, string name, string executable, string compClass, string initSection, string children)
        {
            // The init section is wrapped in CDATA inside initdata, and children go before the
            // closing tag, so a system element holds its subcomponents.
            return "<" + tag + " name=\"" + name + "\" executable=\"" + executable + "\" class=\"" + compClass + "\">\n"
                + "<initdata><![CDATA[" + initSection + "]]></initdata>\n" + children + "</" + tag + ">\n";
        }

        /// <summary>
        /// A sequencer, a time server, and a TextOut system "paddock" holding a second time
        /// server "clock"; both update_time events are sequenced.
        /// </summary>
        public static string DemoSDML()
        {
            string bin = AppContext.BaseDirectory;
            // Both time servers get this same text, so the clock also runs 2000/1/5 to 2000/1/9.
            string clockInit = "<initsection>\n" + init("start", "2000/1/5") + init("finish", "2000/1/9") + "</initsection>";
            // Tests index getAllComps by this order: sequencer first, time server second, then
            // paddock and its clock.
            return "<simulation name=\"demo\">\n<sdmlversion>1.0</sdmlversion>\n"
                + component("component", "sequencer", Path.Combine(bin, "sequencer.dll"), "sequencer",
                    "<initsection>\n<init name=\"sequence\">\n" + sequenceEntry("time server.update_time", 1) + sequenceEntry("paddock.clock.update_time", 2) + "</init>\n</initsection>", "")
                + component("component", "time server", Path.Combine(bin, "timesvr.dll"), "time server", clockInit, "")
                + component("system", "paddock", Path.Combine(bin, "output.dll"), "TextOut", "<initsection>\n" + init("filename", "run.out") + "</initsection>",
                    component("component", "clock", Path.Combine(bin, "timesvr.dll"), "time server", clockInit, ""))
                + "</simulation>";
        }

        [Fact]
        public void CreateFromSDMLWithDescriptions()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            // With descriptions on, the time server becomes a TCMPCompDotNet and gains timestep
            // and timeunit inits (1 and day) that the SDML never sets, and its update_time order 1
            // matches its entry in the sequencer's list.
            sim.createFromSDML(DemoSDML(), true);

            Assert.False(sim.IsGenericSDML);
            Assert.Equal(new DateTime(2000, 1, 5), sim.Start);
            Assert.Equal(new DateTime(2000, 1, 9), sim.Finish);
            TCMPCompBase timeSvr = sim.getCompByFQName("time server");
            Assert.IsType<TCMPCompDotNet>(timeSvr);
            Assert.Equal(1, timeSvr.getInitByName("timestep").InitValue.asInt());
            Assert.Equal("day", timeSvr.getInitByName("timeunit").InitValue.asStr());
            Assert.Equal(1u, timeSvr.getEventByName("update_time").order);
            Assert.True(timeSvr.getEventByName("update_time").bIncSequence);

            // The lower-case "textout" still finds class TextOut, so the class lookup ignores
            // case.
            TCMPCompBase paddock = sim.getFirstCompByClassName("textout");
            Assert.Equal("run.out", paddock.getInitByName("filename").InitValue.asStr());
            TCMPCompBase clock = sim.getCompByFQName("paddock.clock");
            Assert.Same(paddock, clock.getParent());
            Assert.Equal(2u, clock.getEventByName("update_time").order);
            Assert.Equal(2u, sim.getFirstCompByClassName("sequencer").getInitByName("sequence").InitValue.count());
        }

        [Fact]
        public void CreateFromSDMLWithoutDescriptions()
        {
            string sdml = DemoSDML().Replace("</simulation>",
                "<component name=\"skipped\" executable=\"none\" class=\"x\"><initdata></initdata></component>"
                + "<component name=\"plain\" executable=\"plain.dll\" class=\"plain\"><initdata><rate>2</rate></initdata></component></simulation>");
            TCMPSimDotNet sim = new TCMPSimDotNet();
            sim.createFromSDML(sdml, false);

            Assert.True(sim.IsGenericSDML);
            // Without descriptions the four demo components and "plain" give five; of the two
            // added ones only "plain" is kept, and each is a plain TCMPComponent with no
            // properties.
            Assert.Equal(5, sim.getAllComps().Count);
            Assert.All(sim.getAllComps(), c => Assert.IsType<TCMPComponent>(c));
            Assert.True(sim.getCompByFQName("paddock").isSystem);
            Assert.Equal(0, sim.getCompByFQName("time server").getPropertyCount());
            // The kept init text is the whole initdata element, CDATA wrapper included, not only
            // its contents.
            Assert.StartsWith("<initdata><![CDATA[<initsection>\n<init name=\"start\">", sim.getCompByFQName("time server").InitText);
            Assert.Equal("<initdata><rate>2</rate></initdata>", sim.getCompByFQName("plain").InitText);

            // the raw init text is written back once, not wrapped again
            string written = sim.writeToSDML(false, false, false, false);
            Assert.Contains("<component name=\"plain\" executable=\"plain.dll\" class=\"plain\"><initdata><rate>2</rate></initdata></component>", written);
            Assert.Contains("<initdata><![CDATA[<initsection>\n<init name=\"filename\">\n<val>run.out</val>", written);
        }

        /// <summary>
        /// The sequence lists each flagged event once with its own name and order, and reading the
        /// SDML back flags the same events.
        /// </summary>
        [Fact]
        public void WriteToSDMLAndReadBack()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            sim.createFromSDML(DemoSDML(), true);
            sim.Start = new DateTime(2001, 2, 3);
            // Passing true breaks lines and indents each nesting level by two spaces; the Start
            // set just before shows up in the time server's start init.
            string formatted = sim.writeToSDML(true, false, false, false);
            Assert.Contains("\n  <system name=\"paddock\"", formatted);
            Assert.Contains("\n    <component name=\"clock\"", formatted);
            Assert.Contains("<init name=\"start\">\n<val>2001/2/3</val>", formatted);

            string unformatted = sim.writeToSDML(false, false, false, false);
            // Flat output has no line breaks between elements, and it is this text that is read
            // back.
            Assert.StartsWith("<simulation name=\"demo\"><sdmlversion>1.0</sdmlversion><component name=\"sequencer\"", unformatted);
            TCMPSimDotNet readBack = new TCMPSimDotNet();
            readBack.createFromSDML(unformatted, true);
            // This reference to the sequence value is kept; the last step checks it again after
            // another write.
            TTypedValue sequence = readBack.getFirstCompByClassName("sequencer").getInitByName("sequence").InitValue;
            Assert.Equal(2u, sequence.count());
            Assert.Equal("time server.update_time", sequence.item(1).member("event").asStr());
            Assert.Equal(1, sequence.item(1).member("order").asInt());
            Assert.Equal("paddock.clock.update_time", sequence.item(2).member("event").asStr());
            Assert.Equal(2, sequence.item(2).member("order").asInt());
            Assert.Equal(2u, readBack.getCompByFQName("paddock.clock").getEventByName("update_time").order);
            Assert.Equal("2001/2/3", readBack.getCompByFQName("time server").getInitByName("start").InitValue.asStr());

            // an event that is no longer flagged drops out
            readBack.getCompByFQName("paddock.clock").getEventByName("update_time").bIncSequence = false;
            readBack.writeToSDML(false, false, false, false);
            // Writing rebuilds the sequencer's list from the flagged events, so the value held
            // above shrinks from two to one.
            Assert.Equal(1u, sequence.count());
        }

        [Fact]
        public void InstallDefaultComponents()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            sim.installDefaultComponents();

            // Only two components are installed: the sequencer, then the time server from
            // timesvr.dll next to the tests, with its described defaults and its update_time event
            // flagged as order 1.
            List<TCMPCompBase> comps = sim.getAllComps();
            Assert.Equal(2, comps.Count);
            Assert.True(TCMPSimBase.IsSequencer(comps[0]));
            Assert.True(TCMPSimBase.IsTimeServer(comps[1]));
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "timesvr.dll"), comps[1].Executable);
            Assert.Equal(1, comps[1].getInitByName("timestep").InitValue.asInt());
            Assert.Equal("day", comps[1].getInitByName("timeunit").InitValue.asStr());
            Assert.True(comps[1].getEventByName("update_time").bIncSequence);
            Assert.Equal(1u, comps[1].getEventByName("update_time").order);
        }

        /// <summary>
        /// An executable that is missing or is no .NET assembly gives a component without a
        /// description, which keeps its init text.
        /// </summary>
        [Fact]
        public void ComponentWithoutDescription()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            sim.createFromSDML("<simulation name=\"s\"><component name=\"a\" executable=\"/no/such.dll\" class=\"a\"><initdata><![CDATA[<initsection/>]]></initdata></component>"
                + "<component name=\"b\" executable=\"" + Path.Combine(AppContext.BaseDirectory, "libprot.so") + "\" class=\"b\"><initdata><![CDATA[<initsection/>]]></initdata></component></simulation>", true);

            // Neither executable yields any properties; the path is kept as given and the init
            // text is the CDATA contents alone.
            Assert.All(sim.getAllComps(), c => Assert.Equal(0, c.getPropertyCount()));
            Assert.Equal("/no/such.dll", sim.getCompByFQName("a").Executable);
            Assert.Equal("<initsection/>", sim.getCompByFQName("b").InitText);
        }

        [Fact]
        public void EditComponentTree()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            sim.createFromSDML(DemoSDML(), false);
            // This list is the simulation's own: the moves and deletes below change it, as the
            // later Same and Count checks show.
            List<TCMPCompBase> comps = sim.getAllComps();
            TCMPCompBase paddock = sim.getCompByFQName("paddock");
            // Created under paddock with an empty init text, so its FQN becomes paddock.field and
            // paddock now has two children, clock and field.
            TCMPComponent field = new TCMPComponent(paddock, "");
            field.Name = "field";
            Assert.True(sim.addComp(field));
            Assert.Equal("paddock.field", sim.getFQNofComp(field));
            Assert.Equal(2, sim.getChildComponents(paddock, new List<TCMPCompBase>()).Count);

            // moving the sequencer onto the time server puts it after it
            TCMPCompBase sequencer = comps[0];
            // Moving onto the time server places the sequencer after it, so index 1 now holds the
            // sequencer; moving a component onto itself is refused.
            Assert.True(sim.moveComp(sequencer, comps[1]));
            Assert.Same(sequencer, comps[1]);
            Assert.False(sim.moveComp(sequencer, sequencer));

            Assert.True(sim.changeCompParent(field, null));
            // A null parent lifts field to the top level, and the FQN lookup ignores case.
            Assert.Same(field, sim.getCompByFQName("FIELD"));

            // a whole subtree goes
            Assert.True(sim.delComp(paddock));
            Assert.Null(sim.getCompByFQName("paddock.clock"));
            Assert.False(sim.delComp(paddock));
            // Of the five components (sequencer, time server, paddock, clock, field), deleting
            // paddock takes clock with it and leaves three; deleting it again returns false.
            Assert.Equal(3, comps.Count);

            sim.Clear();
            Assert.Empty(sim.getAllComps());
        }

        [Fact]
        public void CopyFromBlueprint()
        {
            string log = Path.GetTempFileName();
            TCMPSimDotNet blueprint = new TCMPSimDotNet();
            blueprint.createFromSDML(DemoSDML(), true);
            blueprint.Name = "blueprint";
            blueprint.configLog(log, true);

            TCMPSimDotNet copy = new TCMPSimDotNet();
            // copyFrom carries over the name, dates, component tree with parents, event order and
            // init values, and the log settings.
            copy.copyFrom(blueprint);

            Assert.Equal("blueprint", copy.Name);
            Assert.Equal(blueprint.Finish, copy.Finish);
            Assert.Equal(4, copy.getAllComps().Count);
            TCMPCompBase clock = copy.getCompByFQName("paddock.clock");
            Assert.Same(copy.getCompByFQName("paddock"), clock.getParent());
            Assert.Equal(2u, clock.getEventByName("update_time").order);
            Assert.Equal("run.out", copy.getCompByFQName("paddock").getInitByName("filename").InitValue.asStr());
            // Once every "blueprint" text is removed, both simulations must write the same flat
            // SDML.
            Assert.Equal(blueprint.writeToSDML(false, false, false, false).Replace("blueprint", ""), copy.writeToSDML(false, false, false, false).Replace("blueprint", ""));

            // the log settings reach the engine
            copy.beginProcessing(false);
            // The copy writes to the blueprint's log file once begun, showing that configLog's
            // settings were copied too.
            Assert.StartsWith("run begun", File.ReadAllText(log));
            copy.terminateProcessing();
            File.Delete(log);
        }

        [Fact]
        public void Helpers()
        {
            TCMPSimDotNet sim = new TCMPSimDotNet();
            // Julian days start at noon, so midnight of 2000/1/1 is 2451544.5.
            Assert.Equal(2451544.5, sim.DateTimeToJD(new DateTime(2000, 1, 1)));
            // 2451545.75 is 2000/1/2 06:00, and 9.75/86400 of a day adds 9.75 seconds, giving
            // 06:00:09.750.
            Assert.Equal(new DateTime(2000, 1, 2, 6, 0, 9, 750), sim.JDToDateTime(2451545.75 + 9.75 / 86400));
            // Converting noon to a Julian day and back gives the same time.
            Assert.Equal(new DateTime(1999, 12, 31, 12, 0, 0), sim.JDToDateTime(sim.DateTimeToJD(new DateTime(1999, 12, 31, 12, 0, 0))));
            Assert.Equal("a&lt;b&gt; &amp; &quot;c&quot;", sim.XMLEscape("a<b> & \"c\""));

            TCMPComponent comp = new TCMPComponent(null, "");
            comp.CompClass = "x";
            comp.Executable = "/lib/output.so";
            // With class "x", the output.so executable alone makes it a DBOut, while IsManager
            // goes by the class name Manager.
            Assert.True(TCMPSimBase.IsDBOut(comp));
            Assert.False(TCMPSimBase.IsManager(comp));
            comp.CompClass = "Manager";
            Assert.True(TCMPSimBase.IsManager(comp));
        }
    }
}
