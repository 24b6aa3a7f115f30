/*
 * Runs a simulation in a native engine library, libprot.so or prot.dll, which is loaded at run
 * time and called through delegates. The constructor only locates the file. loadEngine opens the
 * library and binds seven exported entry points to delegate fields. beginProcessing calls
 * loadEngine, creates or reuses a process id, sets up trace and error logging, and starts the run
 * with an SDML script. getProcessingTime polls the engine; on a finished, failed or terminated
 * status it destroys the process and unloads the library, as terminateProcessing also does, so the
 * next run loads it again. LibLoad, LibGetAddr and LibUnload choose between the Windows and Unix
 * loader calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PIEngineInt
{
    public class TCMPSimulation : TCMPSimBase
    {
        /// <summary>
        /// Each delegate matches one native export using the cdecl convention, and string arguments
        /// are marshalled as ANSI C strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PProtBeginRun(uint instance, [MarshalAs(UnmanagedType.LPStr)] string sdmlScript);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint PProtCreateProcess();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PProtDestroy(uint instance);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PProtEndRun(uint instance);

        /// <summary>
        /// Returns the engine status as an int and writes the current Julian day into currentDate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int PProtGetToday(uint instance, ref double currentDate);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PProtLogConfig(uint instance, [MarshalAs(UnmanagedType.LPStr)] string sFile, bool on);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PProtTraceConfig(uint instance, [MarshalAs(UnmanagedType.LPStr)] string sFile,
            bool on, bool useNames, bool fullMsgs, bool connections, bool showTimes, double startTrace, double endTrace);

        /// <summary>
        /// Handle of the native library; IntPtr.Zero means not loaded, which both loadEngine and
        /// getProcessingTime test.
        /// </summary>
        private IntPtr FDLLHandle;

        /// <summary>
        /// FreeDllLibrary leaves these delegate fields set; loadEngine rebinds each one whose
        /// export it finds when it reloads the library.
        /// </summary>
        internal PProtBeginRun fpProtBeginRun;

        internal PProtCreateProcess fpProtCreateProcess;

        internal PProtDestroy fpProtDestroy;

        internal PProtEndRun fpProtEndRun;

        internal PProtGetToday fpProtGetToday;

        internal PProtLogConfig fpProtLogConfig;

        internal PProtTraceConfig fpProtTraceConfig;

        public TCMPSimulation()
        {
            String slash = Path.DirectorySeparatorChar.ToString();
            // Path.VolumeSeparatorChar is '/' on Unix-like systems, so this picks the
            // shared-object name there and the DLL name on Windows; the same test chooses the
            // loader calls further down.
            String scr = (Path.VolumeSeparatorChar == '/') ? "libprot.so" : "prot.dll";
            FDLLName=Path.Combine(CMPServices.TOSInterface.getAppDir(), scr);
            // The application directory is tried first, then a cmp folder under the common files
            // directory; if neither holds the library, construction fails and the message names
            // the last path tried.
            if (!CMPServices.TOSInterface.fileExists(FDLLName))
            {
                FDLLName = Path.Combine(CMPServices.TOSInterface.getCommonFilesDir(), "ausfarm" + slash + "cmp" + slash + scr);
                if (!CMPServices.TOSInterface.fileExists(FDLLName))
                {
                    throw new ApplicationException("Unable to find " + FDLLName);
                }
            }
            // Nothing is loaded yet; loadEngine opens the library on the first beginProcessing
            // call.
            FDLLHandle = IntPtr.Zero;
        }

        protected void loadEngine()
        {
            // Does nothing while the library is open, so repeated beginProcessing calls reuse the
            // same bindings.
            if (FDLLHandle.Equals(IntPtr.Zero))
            {
                FDLLHandle = LibLoad(FDLLName);
                // If the load fails, only a console message is written; FDLLHandle stays zero and
                // the delegate fields keep whatever they held before.
                if (!FDLLHandle.Equals(IntPtr.Zero))
                {
                    // Each export is looked up by its underscore-prefixed name; if one is not
                    // found, its delegate field is left unchanged and no error is raised here.
                    IntPtr fpProtCreateProcessAddr = LibGetAddr(FDLLHandle, "_protCreateProcess");
                    if (!fpProtCreateProcessAddr.Equals(IntPtr.Zero))
                        fpProtCreateProcess =
                            (PProtCreateProcess) (Marshal.GetDelegateForFunctionPointer(fpProtCreateProcessAddr,
                                typeof (PProtCreateProcess)));

                    IntPtr fpProtTraceConfigAddr = LibGetAddr(FDLLHandle, "_protTraceConfig");
                    if (!fpProtTraceConfigAddr.Equals(IntPtr.Zero))
                        fpProtTraceConfig =
                            (PProtTraceConfig) Marshal.GetDelegateForFunctionPointer(fpProtTraceConfigAddr,
                                typeof (PProtTraceConfig));

                    IntPtr fpProtLogConfigAddr = LibGetAddr(FDLLHandle, "_protLogConfig");
                    if (!fpProtLogConfigAddr.Equals(IntPtr.Zero))
                        fpProtLogConfig =
                            (PProtLogConfig) Marshal.GetDelegateForFunctionPointer(fpProtLogConfigAddr,
                                typeof (PProtLogConfig));

                    IntPtr fpProtBeginRunAddr = LibGetAddr(FDLLHandle, "_protBeginRun");
                    if (!fpProtBeginRunAddr.Equals(IntPtr.Zero))
                        fpProtBeginRun =
                            (PProtBeginRun) Marshal.GetDelegateForFunctionPointer(fpProtBeginRunAddr,
                                typeof (PProtBeginRun));

                    IntPtr fpProtEndRunAddr = LibGetAddr(FDLLHandle, "_protEndRun");
                    if (!fpProtEndRunAddr.Equals(IntPtr.Zero))
                        fpProtEndRun =
                            (PProtEndRun) Marshal.GetDelegateForFunctionPointer(fpProtEndRunAddr,
                                typeof (PProtEndRun));

                    IntPtr fpProtDestroyAddr = LibGetAddr(FDLLHandle, "_protDestroy");
                    if (!fpProtDestroyAddr.Equals(IntPtr.Zero))
                        fpProtDestroy =
                            (PProtDestroy) Marshal.GetDelegateForFunctionPointer(fpProtDestroyAddr,
                                typeof (PProtDestroy));

                    IntPtr fpProtGetTodayAddr = LibGetAddr(FDLLHandle, "_protGetToday");
                    if (!fpProtGetTodayAddr.Equals(IntPtr.Zero))
                        fpProtGetToday =
                            (PProtGetToday) Marshal.GetDelegateForFunctionPointer(fpProtGetTodayAddr,
                                typeof (PProtGetToday));
                }
                else
                    Console.WriteLine("Cannot load " + FDLLName + " library in loadEngine()");
            }
        }

        /// <summary>
        /// Unloads the library if it is open and always clears the handle. After that,
        /// getProcessingTime returns NOTSTARTED and the next loadEngine reopens the file.
        /// </summary>
        protected void FreeDllLibrary()
        {
            if (!FDLLHandle.Equals(IntPtr.Zero))
                LibUnload(FDLLHandle);
            FDLLHandle = IntPtr.Zero;
        }

        protected override TCMPCompBase newComponent(String executable, TCMPCompBase parent)
        {
            return (new TCMPCompDotNet(executable, parent, "", "", true));
        }

        /// <summary>
        /// Uses the same depth-first cloning as the prot_cs variant: each blueprint child becomes a
        /// TCMPCompDotNet under newParent and then receives copies of its own children.
        /// </summary>
        override public void copyComponents(TCMPCompBase parent, TCMPSimBase bluePrintSim, TCMPCompBase newParent)
        {
            List<TCMPCompBase> ccs = new List<TCMPCompBase>();
            bluePrintSim.getChildComponents(parent, ccs);
            TCMPCompBase ccNew, bpcc;
            for (int iCC = 0; iCC <= ccs.Count - 1; iCC++)
            {
                bpcc = ccs[iCC];
                ccNew = new TCMPCompDotNet();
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
            // An empty executable returns null and leaves compList unchanged.
            TCMPCompBase result = null;
            if (executable.Length > 0)
            {
                // 1. check the description file for the component, e.g. as
                // quinn_v12_upper.des is the descr file for quinn_v12.dll.
                String descr = getMatchingCompDescr(executable, contextFile, contextText);

                if (descr.Length > 0)
                {
                    result = new TCMPCompDotNet(parent, contextFile);
                    // Unlike the prot_cs variant, this passes the executable name to
                    // buildFromDescription.
                    result.buildFromDescription(descr, executable, expandModel);
                }
                else
                    result = new TCMPCompDotNet(executable, parent, contextFile, contextText, expandModel);
                compList.Add(result);
            }
            return result;
        }

        override public Boolean beginProcessing(Boolean saveSDML)
        {
            Boolean Result = false;

            String sdmlScript;
            // The script is generated before the running check, so a call made during a run still
            // builds it and then returns false.
            sdmlScript = writeToSDML(true, true, true, true);

            // Loads the library and binds the entry points if needed; this must happen before the
            // delegate calls below.
            loadEngine();

            if (!FRunning)
            {
                // FRunning is set after the engine calls, so if any of them throws (no library, a
                // missing export), the object is not left marked as running.
                // A nonzero FRunInstance is reused rather than recreated. terminateProcessing and
                // the finishing branch of getProcessingTime reset it to zero.
                if (FRunInstance == 0)
                {
    	            FRunInstance = fpProtCreateProcess();
                }

                fpProtTraceConfig(FRunInstance, this.FTraceFileName, this.FTraceOn, this.FTraceUseNames,
    		                              this.FTraceFullMsgs, this.FTraceConnections, this.FTraceTimes,
                                      this.FTraceStart, this.FTraceEnd);
                fpProtLogConfig(FRunInstance, this.FErrorLogName, this.FErrorLog);

                if (saveSDML)
                {
                    // Saves the script to script.xml in the current directory, overwriting any
                    // earlier copy, before the engine receives it.
                    using (StreamWriter sw = new StreamWriter("script.xml"))
                    {
                        sw.Write(sdmlScript);
                        sw.Close();
                    }
                }

                fpProtBeginRun(FRunInstance, sdmlScript);

                FRunning = true;
                Result = true;
            }
            return Result;
        }

        /// <summary>
        /// Follows the same steps as the other overload, with the caller's script in place of
        /// writeToSDML output.
        /// </summary>
        override public Boolean beginProcessing(String script, Boolean saveSDML)
        {
            Boolean Result = false;

            loadEngine();

            if (!FRunning)
            {
                if (FRunInstance == 0)
                {
                    FRunInstance = fpProtCreateProcess();
                }

                fpProtTraceConfig(FRunInstance, this.FTraceFileName, this.FTraceOn, this.FTraceUseNames,
                    this.FTraceFullMsgs, this.FTraceConnections, this.FTraceTimes,
                    this.FTraceStart, this.FTraceEnd);
                fpProtLogConfig(FRunInstance, this.FErrorLogName, this.FErrorLog);

                if (saveSDML)
                {
                    using (StreamWriter sw = new StreamWriter("script.xml"))
                    {
                        sw.Write(script);
                        sw.Close();
                    }
                }

                fpProtBeginRun(FRunInstance, script);

                FRunning = true;
                Result = true;
            }
            return Result;
        }

        override public Boolean terminateProcessing()
        {
            Boolean Result = false;
            if (FRunning)
            {
                // Ends the run, destroys the process and unloads the library, in that order. It
                // returns true whenever a run was active, without waiting for the engine to report
                // termination.
                fpProtEndRun(FRunInstance);
                fpProtDestroy(FRunInstance);
                FreeDllLibrary();
                FRunInstance = 0;
                FRunning = false;
                Result = true;
            }
            return Result;
        }

        /// <summary>
        /// The engine is queried even when FRunning is false, as long as the library is loaded;
        /// before any run and after a finish or termination has freed it, NOTSTARTED is returned.
        /// Julian day 0 or less leaves runDate unchanged.
        /// </summary>
        override public int getProcessingTime(ref DateTime runDate)
        {
            Double rdTD = 0;
            if (FDLLHandle.Equals(IntPtr.Zero))
                return NOTSTARTED;
            // The native int status is compared directly with the integer values of the prot_cs
            // status enum below.
            int result = fpProtGetToday(FRunInstance, ref rdTD);
            if (FRunning)
            {
                if (rdTD > 0)
                    runDate = CMPServices.TTimeValue.JDToDateTime(rdTD);
                // On error, finish or termination, the process is destroyed and the library
                // unloaded, without calling _protEndRun, so later calls return NOTSTARTED until a
                // new run starts.
                if (result == (int)prot_cs.TSimulation.TSimStatus.SIMERROR
                    || result == (int)prot_cs.TSimulation.TSimStatus.SIMFINISHED
                    || result == (int)prot_cs.TSimulation.TSimStatus.SIMTERM
                    )
                {
                    FRunning = false;
                    fpProtDestroy(FRunInstance);
                    FreeDllLibrary();
                    FRunInstance = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the library with dlopen on Unix-like systems and LoadLibrary on Windows; a failed
        /// open gives IntPtr.Zero, which loadEngine checks.
        /// </summary>
        protected IntPtr LibLoad(String dllName)
        {
            if (Path.VolumeSeparatorChar == '/')
                return dlopen(dllName, 1);
            else
                return LoadLibrary(dllName);
        }

        /// <summary>
        /// Resolves an exported symbol, giving IntPtr.Zero when it is absent.
        /// </summary>
        protected IntPtr LibGetAddr(IntPtr handle, String entry)
        {
            if (Path.VolumeSeparatorChar == '/')
                return dlsym(handle, entry);
            else
                return GetProcAddress(handle, entry);
        }

        /// <summary>
        /// Returns the platform result unchanged (dlclose gives 0 on success, FreeLibrary nonzero),
        /// and FreeDllLibrary does not look at it.
        /// </summary>
        protected int LibUnload(IntPtr handle)
        {
            if (Path.VolumeSeparatorChar == '/')
                return dlclose(handle);
            else
                return FreeLibrary(handle);
        }

        // Calling the System functions
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(String dllname);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, String procname);

        [DllImport("kernel32.dll")]
        internal static extern int FreeLibrary(IntPtr hModule);

        // Calling the Unix functions
        [DllImport("libdl")]
        internal static extern IntPtr dlopen(String dllname, int flag);

        /// <summary>
        /// P/Invoke resolves each import at its first call. LibLoad, LibGetAddr and LibUnload call
        /// only one set per platform, so the kernel32 imports are not resolved on Unix-like systems
        /// and the libdl imports are not resolved on Windows.
        /// </summary>
        [DllImport("libdl")]
        internal static extern IntPtr dlsym(IntPtr hModule, String procname);

        [DllImport("libdl")]
        internal static extern int dlclose(IntPtr hModule);
    }
}
