/*
 * Parses the command line and either prints the SDML of a new simulation that has the default
 * components and the given start and finish dates, or loads an SDML file into a .NET or native
 * simulation and prints each date it reaches. The run keeps calling getProcessingTime while it
 * reports STARTED. The exit code is 0 when the run ends FINISHED, 1 for any other final status and
 * 2 for arguments it doesn't recognise.
 */
using System;
using System.Globalization;
using System.IO;
using PIEngineInt;

namespace PIEngineExample
{
    /// <summary>
    /// new START FINISH: prints the SDML of a simulation with the default components.
    /// run dotnet|native FILE: runs the simulation of an SDML file and prints each date.
    /// </summary>
    public class TProgram
    {
        public static int Main(string[] args)
        {
            if ((args.Length == 3) && (args[0] == "new"))
            {
                TCMPSimDotNet sim = new TCMPSimDotNet();
                sim.Name = "demo";
                sim.installDefaultComponents();
                // ParseExact throws a FormatException for any date not written as yyyy-MM-dd
                // (2020-1-5 fails, for example), and nothing here catches it.
                sim.Start = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                sim.Finish = DateTime.ParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                Console.WriteLine(sim.writeToSDML(true, true, true, true));
                return 0;
            }
            if ((args.Length == 3) && (args[0] == "run") && ((args[1] == "dotnet") || (args[1] == "native")))
            {
                // Only "native" chooses TCMPSimulation. "dotnet" gives TCMPSimDotNet, the same
                // class the new command writes its SDML with.
                TCMPSimBase sim = (args[1] == "native") ? new TCMPSimulation() : new TCMPSimDotNet();
                sim.createFromSDML(File.ReadAllText(args[2]), true);
                sim.beginProcessing(true);
                DateTime today = sim.Start;
                // The first call comes before the loop, so a run that stops at once prints no
                // date, only its status line.
                int status = sim.getProcessingTime(ref today);
                while (status == TCMPSimBase.STARTED)
                {
                    Console.WriteLine(today.ToString("yyyy-MM-dd"));
                    status = sim.getProcessingTime(ref today);
                }
                Console.WriteLine("status " + status + ((status == TCMPSimBase.FINISHED) ? " (finished)" : ""));
                return (status == TCMPSimBase.FINISHED) ? 0 : 1;
            }
            Console.WriteLine("usage: new START FINISH (yyyy-mm-dd) | run dotnet|native FILE");
            return 2;
        }
    }
}
