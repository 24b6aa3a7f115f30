/*
 * Runs a simulation through the managed prot_cs engine instead of a native library. The
 * constructor finds prot_cs.dll and fails if it is missing. The component methods build
 * TCMPCompDotNet objects into the inherited component list. beginProcessing creates one
 * prot_cs.TProcessGroup when first needed, creates or reuses a process id in FRunInstance, sets up
 * tracing and logging, and starts that process with an SDML script. getProcessingTime and
 * terminateProcessing then poll or stop the same process; when either sees the run end, it
 * destroys the process and resets FRunInstance to zero so the next beginProcessing creates a new
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CMPServices;

namespace PIEngineInt
{
    public class TCMPSimDotNet : TCMPSimBase
    {
        /// <summary>
        /// Created by the first beginProcessing call and kept across runs; getProcessingTime reads
        /// null as meaning no run has begun.
        /// </summary>
        protected prot_cs.TProcessGroup processGroup;
        /// <summary>
        /// Dispose clears the reference and calls base.Dispose only while this is false.
        /// </summary>
        private bool disposed = false;

        public TCMPSimDotNet()
            : base()
        {
            String slash = Path.DirectorySeparatorChar.ToString();
            // findPathTo searches from the application directory and gives an empty string when
            // prot_cs.dll is not found, which makes the constructor throw.
            String aPath = CMPServices.TOSInterface.findPathTo(CMPServices.TOSInterface.getAppDir(), "prot_cs.dll");
            if (aPath.Length > 0)
            {
                FDLLName = Path.Combine(aPath, "prot_cs.dll");
            }
            else
            {
                throw new ApplicationException("Unable to find prot_cs.dll");
            }
            processGroup = null;
        }

        protected override void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                processGroup = null;
                base.Dispose(disposing);
            }
        }

        protected override TCMPCompBase newComponent(String executable, TCMPCompBase parent)
        {
            // Components built by the inherited code are TCMPCompDotNet objects with an empty
            // context file and text and with model expansion on.
            return (new TCMPCompDotNet(executable, parent, "", "", true));
        }

        /// <summary>
        /// Copies depth first: each child of parent in bluePrintSim is cloned, attached to
        /// newParent and added, and then its own children are copied beneath the clone, so the new
        /// tree has the blueprint's shape.
        /// </summary>
        override public void copyComponents(TCMPCompBase parent, TCMPSimBase bluePrintSim, TCMPCompBase newParent)
        {
            List<TCMPCompBase> ccs = new List<TCMPCompBase>();
            bluePrintSim.getChildComponents(parent, ccs);

            for (int iCC = 0; iCC <= ccs.Count - 1; iCC++)
            {
                TCMPCompBase bpcc = ccs[iCC];
                TCMPCompBase ccNew = new TCMPCompDotNet();
                ccNew.copyFrom(bpcc);
                ccNew.setParent(newParent);
                addComp(ccNew);
                // copy the (recursive) structure of the child components of bpcc
                copyComponents(bpcc, bluePrintSim, ccNew);
            }
        }

        override public TCMPCompBase addNewComponent(String executable, TCMPCompBase parent,
            String contextFile, String contextText, bool expandModel)
        {
            // An empty executable returns null and adds nothing to compList.
            TCMPCompBase result = null;
            if (executable.Length > 0)
            {
                // 1. check the description file for the component, e.g. as
                // quinn_v12_upper.des is the descr file for quinn_v12.dll.
                String descr = getMatchingCompDescr(executable, contextFile, contextText);

                if (descr.Length > 0)
                {
                    // When a matching description exists, the component is built from it, and an
                    // empty string is passed in place of the executable name.
                    result = new TCMPCompDotNet(parent, contextFile);
                    result.buildFromDescription(descr, "", expandModel);
                }
                else
                    result = new TCMPCompDotNet(executable, parent, contextFile, contextText, expandModel);
                // Added straight to compList rather than through addComp.
                compList.Add(result);
            }
            return result;
        }

        override public Boolean beginProcessing(Boolean saveSDML)
        {
            // Returns false and leaves the current run alone when one is already running; the SDML
            // is still generated before that check.
            Boolean Result = false;

            String sdmlScript;
            sdmlScript = writeToSDML(false, true, true, true);

            if (processGroup == null)
                processGroup = new prot_cs.TProcessGroup();

            if (!FRunning)
            {
                FRunning = true;
                // A nonzero FRunInstance is reused; only the end-of-run paths in
                // terminateProcessing and getProcessingTime reset it to zero.
                if (FRunInstance == 0)
         	        FRunInstance = processGroup.createProcess();

                processGroup.traceConfig(FRunInstance, this.FTraceFileName, this.FTraceOn, this.FTraceUseNames,
    		                              this.FTraceFullMsgs, this.FTraceConnections, this.FTraceTimes,
                                          this.FTraceStart, this.FTraceEnd);
                processGroup.logConfig(FRunInstance, this.FErrorLogName, this.FErrorLog);

                if (saveSDML)
                {
                    // The script goes to script.xml in the current working directory, replacing
                    // any earlier copy, before the run begins.
                    using (StreamWriter sw = new StreamWriter("script.xml"))
                    {
                        sw.Write(sdmlScript);
                        sw.Close();
                    }
                }

                processGroup.beginProcess(FRunInstance, sdmlScript);

                Result = true;
            }
            return Result;
        }


        /// <summary>
        /// Follows the same steps as the other overload, but uses the caller's script instead of
        /// writeToSDML output.
        /// </summary>
        override public Boolean beginProcessing(String script, Boolean saveSDML)
        {
            Boolean Result = false;

            if (processGroup == null)
                processGroup = new prot_cs.TProcessGroup();

            if (!FRunning)
            {
                FRunning = true;
                if (FRunInstance == 0)
                    FRunInstance = processGroup.createProcess();

                processGroup.traceConfig(FRunInstance, this.FTraceFileName, this.FTraceOn, this.FTraceUseNames,
                    this.FTraceFullMsgs, this.FTraceConnections, this.FTraceTimes,
                    this.FTraceStart, this.FTraceEnd);
                processGroup.logConfig(FRunInstance, this.FErrorLogName, this.FErrorLog);

                if (saveSDML)
                {
                    using (StreamWriter sw = new StreamWriter("script.xml"))
                    {
                        sw.Write(script);
                        sw.Close();
                    }
                }

                processGroup.beginProcess(FRunInstance, script);

                Result = true;
            }
            return Result;
        }

        override public Boolean terminateProcessing()
        {
            Boolean Result = false;
            if (FRunning)
            {
                // Asks the process to stop, then polls its status up to 50 times at 100 ms each,
                // about 5 seconds, waiting for SIMTERM. It returns true only if SIMTERM was seen,
                // but it destroys the process and resets the state either way.
                processGroup.terminateProcess(FRunInstance);
                Double rdTD = 0;
                prot_cs.TSimulation.TSimStatus status;
                int count = 0;
                while (count < 50)
                {
                    status = processGroup.getToday(FRunInstance, ref rdTD);
                    if (status == prot_cs.TSimulation.TSimStatus.SIMTERM)
                    {
                        Result = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(100); // milliseconds
                    count++;
                }

                processGroup.destroyProcess(FRunInstance);
                FRunInstance = 0;
                FRunning = false;
            }
            return Result;
        }

        override public int getProcessingTime(ref DateTime runDate)
        {
            Double rdTD = 0;
            // No run has ever begun while processGroup is still null.
            if (processGroup == null)
                return NOTSTARTED;
            // getToday returns the engine status, which is cast to int for the caller, and writes
            // the current Julian day into rdTD.
            int result = (int)processGroup.getToday(FRunInstance, ref rdTD);
            if (FRunning)
            {
                // A Julian day of zero leaves runDate as the caller passed it.
                if (rdTD > 0)
                    runDate = CMPServices.TTimeValue.JDToDateTime(rdTD);
                // Each of these three end states means the run is over, so the process is
                // destroyed here and FRunInstance is reset to zero.
                if (result == (int)prot_cs.TSimulation.TSimStatus.SIMERROR
                    || result == (int)prot_cs.TSimulation.TSimStatus.SIMFINISHED
                    || result == (int)prot_cs.TSimulation.TSimStatus.SIMTERM
                    )
                {
                    FRunning = false;
                    processGroup.destroyProcess(FRunInstance);
                    FRunInstance = 0;
                }
            }
            return result;
        }
    }
}
