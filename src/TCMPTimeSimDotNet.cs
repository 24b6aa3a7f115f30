/*
 * Extends the prot_cs simulation with setup for a SetWaterCastModel configuration and with helpers
 * that edit the time server and output components. The constructor makes sure a native
 * XercesLib.dll is loaded from the folder of a loaded time assembly or, failing that, this
 * assembly. createFromSDML builds the component tree through the base class and then calls
 * SetWaterCastModel on the sequencer and text-output assemblies. Each Update method finds the
 * first component of a given class and rewrites its init text or one of its properties. The start
 * and finish helpers also set FStartTime and FFinishTime. When no matching component exists, no
 * component value changes.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using CMPServices;

namespace PIEngineInt
{
    public class TCMPTimeSimDotNet : TCMPSimDotNet
    {
        // Calling the System functions
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(String dllname);

        public TCMPTimeSimDotNet()
            : base()
        {
            // need to check whether the xercesLib.dll is being loaded.
            AppDomain loAppDomain = AppDomain.CurrentDomain;
            Assembly[] aoAssemblys = loAppDomain.GetAssemblies();
            Boolean xercesLoaded = false;
            Assembly timeAssembly = null;
            // Module names are compared in lower case, so any casing of the two file names
            // matches; if several time assemblies match, the last one found is kept.
            foreach (Assembly loAssembly in aoAssemblys)
            {
                if (loAssembly.ManifestModule.Name.ToLower().Equals("xerceslib.dll"))
                {
                    xercesLoaded = true;
                }
                if (loAssembly.ManifestModule.Name.ToLower().Equals("ausfarmtime.dll"))
                {
                    timeAssembly = loAssembly;
                }
            }
            if (!xercesLoaded)
            {
                // If no time assembly is loaded, the folder of this executing assembly is used
                // instead.
                if (timeAssembly == null)
                {
                    timeAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                }
                // CodeBase is a file URI, so the "file:\" prefix left after GetDirectoryName is
                // removed before the folder is joined to the file name with a backslash.
                String path = Path.GetDirectoryName(timeAssembly.GetName().CodeBase);
                path = path.Replace("file:\\", "");
                LoadLibrary(path + "\\XercesLib.dll");
            }
        }

        /// <summary>
        /// Builds the simulation from SDML and then switches the .net sequencer and
        /// text output components to the WaterCast model.
        /// </summary>
        /// <param name="sdml"> sdml text</param>
        public override void createFromSDML(String sdml, Boolean queryDescr)
        {
            TCMPCompBase seqer = null;
            // The base class builds every component first; the lookups below depend on those
            // components.
            base.createFromSDML(sdml, queryDescr);
            try
            {
                // If there is no sequencer, seqer is null and the next line throws. The catch logs
                // the error and carries on, so a failure here does not stop the text-output step
                // or createFromSDML itself.
                seqer = getFirstCompByClassName("sequencer");
                // Loads the sequencer's executable as a managed assembly. A native DLL throws, and
                // so does a type that GetType cannot find, because it returns null.
                Assembly asm = System.Reflection.Assembly.LoadFrom(seqer.Executable);
                Type dotNetSeqer = asm.GetType("sequencer.TSequencer");
                // SetWaterCastModel is invoked by name on the type, with no arguments and no
                // component instance.
                dotNetSeqer.InvokeMember("SetWaterCastModel",
                                                                          BindingFlags.InvokeMethod,
                                                                          null,
                                                                          0,
                                                                          null);

            }
            catch (Exception ex)
            {
                // A non-null seqer shows that the failure came after the component was found, so
                // the message can name its file.
                if (seqer != null)
                {
                    Console.WriteLine("Error in cmpsimtimebase:createFromSDML: Please ensure the sequencer dll [" + seqer.Executable + "] is the .net version\n" + ex.Message);
                }
                else
                {
                    Console.WriteLine("Error in cmpsimtimebase:createFromSDML: Please ensure the sequencer dll is the .net version\n" + ex.Message);
                }
            }
            TCMPCompBase textOut = null;
            try
            {
                // Repeats the same steps for the first TextOut component and the
                // output.TextOutInstance type, with its own catch.
                textOut = getFirstCompByClassName("TextOut");
                Assembly asm = System.Reflection.Assembly.LoadFrom(textOut.Executable);
                Type dotNetTextOut = asm.GetType("output.TextOutInstance");
                dotNetTextOut.InvokeMember("SetWaterCastModel",
                                                                          BindingFlags.InvokeMethod,
                                                                          null,
                                                                          0,
                                                                          null);
            }
            catch (Exception ex)
            {
                if (textOut != null)
                {
                    Console.WriteLine("Error in cmpsimtimebase:createFromSDML: Please ensure the textout dll [" + textOut.Executable + "] is the .net version\n" + ex.Message);
                }
                else
                {
                    Console.WriteLine("Error in cmpsimtimebase:createFromSDML: Please ensure the textout dll is the .net version\n" + ex.Message);
                }
            }

        }
        
        public void UpdateSimStartEnd(System.DateTime start,
                                                            System.DateTime end,
                                                            String sTimeUnit, int iTimeStep)
        {
            // Rewrites the time server's init text line by line and reloads the server from it.
            // With no time server, only a console message is written, and FStartTime and
            // FFinishTime stay unchanged.
            TCMPCompBase timer = getFirstCompByClassName("time server");
            if (timer == null)
            {
                Console.WriteLine("Time server class is null");
            }
            else
            {
                String text = timer.InitText;
                // Lines are split on '\n' only. A '\r' stays on lines that are kept but is lost on
                // replaced lines, and every piece gets '\n' appended, so the result always ends
                // with a newline.
                String[] lines = text.Split(new Char[] { '\n' });
                Boolean readyToSetStart = false;
                Boolean readyToSetFinish = false;
                Boolean readyToSetTimeStep = false;
                Boolean readyToSetUnit = false;

                StringBuilder buffer = new StringBuilder();
                foreach (String line in lines)
                {
                    // A property is found by its quoted name, in any case, anywhere in a line. Its
                    // flag stays set until that line or a later one holds both <val> and </val>,
                    // and that whole line is then replaced, losing its indentation.
                    if (line.ToLower().Contains("\"start\""))
                    {
                        readyToSetStart = true;
                    }
                    if (line.ToLower().Contains("\"finish\""))
                    {
                        readyToSetFinish = true;
                    }
                    if (line.ToLower().Contains("\"timestep\""))
                    {
                        readyToSetTimeStep = true;
                    }
                    if (line.ToLower().Contains("\"timeunit\""))
                    {
                        readyToSetUnit = true;
                    }
                    // Start and finish share this branch and are handled before unit and timestep.
                    // The finish date is used whenever its flag is set, and one replaced value
                    // clears both flags.
                    if (readyToSetStart ||
                        readyToSetFinish)
                    {
                        if (line.ToLower().Contains("<val>") 
                            && line.ToLower().Contains("</val>"))
                        {
                            System.DateTime date;
                            if (readyToSetFinish)
                            {
                                date = end;
                            }
                            else
                            {
                                date = start;
                            }

                            // Dates are written as year/month/day without zero padding: 5 March
                            // 2020 becomes <val>2020/3/5</val>.
                            buffer.Append("<val>");
                            buffer.Append(date.Year);
                            buffer.Append("/");
                            buffer.Append(date.Month);
                            buffer.Append("/");
                            buffer.Append(date.Day);
                            buffer.Append("</val>");
                            readyToSetStart = false;
                            readyToSetFinish = false;
                        }
                        else
                        {
                            buffer.Append(line);
                        }
                    }
                    else if (readyToSetUnit)
                    {
                        // A pending unit is handled only when no start or finish value is pending,
                        // and a pending timestep only after that.
                        if (line.ToLower().Contains("<val>")
                            && line.ToLower().Contains("</val>"))
                        {
                            buffer.Append("<val>");
                            buffer.Append(sTimeUnit);
                            buffer.Append("</val>");
                            readyToSetUnit = false;
                        }
                        else
                        {
                            buffer.Append(line);
                        }
                    }
                    else if (readyToSetTimeStep)
                    {
                        if (line.ToLower().Contains("<val>")
                            && line.ToLower().Contains("</val>"))
                        {
                            buffer.Append("<val>");
                            buffer.Append(iTimeStep.ToString());
                            buffer.Append("</val>");
                            readyToSetTimeStep = false;
                        }
                        else
                        {
                            buffer.Append(line);
                        }
                    }
                    else
                    {
                        buffer.Append(line);
                    }
                    buffer.Append("\n");
                }
                // Reinitialises the time server from the rebuilt text; the simulation's dates are
                // set afterwards.
                timer.initFromInitSection(buffer.ToString());
                // writeToSDML stores the simulation's dates into the time server, so they change
                // too.
                FStartTime = start;
                FFinishTime = end;
            }
        }
        /// <summary>
        /// FStartTime is updated even when the time server or its property is absent.
        /// </summary>
        public void UpdateTimeStartValue(System.DateTime start)
        {
            TCMPCompBase timer = getFirstCompByClassName("time server");
            TCompProperty prop = null;
            // With no time server or no start property, no component changes.
            prop = timer?.getPropertyByName("start");
            if (prop != null)
            {
                // ToShortDateString formats the date by the current culture, unlike the
                // year/month/day form written by UpdateSimStartEnd.
                prop.InitValue.setValue(start.ToShortDateString());
            }
            FStartTime = start;
        }
        /// <summary>
        /// FFinishTime is always updated, even when the time server is absent.
        /// </summary>
        public void UpdateTimeFinishValue(System.DateTime finish)
        {
            TCMPCompBase timer = getFirstCompByClassName("time server");
            TCompProperty prop = null;
            prop = timer?.getPropertyByName("finish");
            if (prop != null)
            {
                // Uses the same culture-dependent date format as UpdateTimeStartValue.
                prop.InitValue.setValue(finish.ToShortDateString());
            }
            FFinishTime = finish;
        }
        /// <summary>
        /// Changes only the time server's timeunit property and no simulation field; a missing
        /// property is skipped without a message.
        /// </summary>
        public void UpdateTimeUnit(String unit)
        {
            TCMPCompBase timer = getFirstCompByClassName("time server");
            TCompProperty prop = null;
            if (timer == null)
            {
                Console.WriteLine("Time server class is null");
            }
            else
            {
                prop = timer.getPropertyByName("timeunit");
                if (prop != null)
                {
                    prop.InitValue.setValue(unit);
                }
            }
        }
        /// <summary>
        /// Works like UpdateTimeUnit, but setValue receives the int step directly.
        /// </summary>
        public void UpdateTimeStep(int step)
        {
            TCMPCompBase timer = getFirstCompByClassName("time server");
            TCompProperty prop = null;
            if (timer == null)
            {
                Console.WriteLine("Time server class is null");
            }
            else
            {
                prop = timer.getPropertyByName("timestep");
                if (prop != null)
                {
                    prop.InitValue.setValue(step);
                }
            }
        }
        /// <summary>
        /// Tries filename and dbname on the first output and the first textout component, four
        /// updates in all; any missing component or property is skipped.
        /// </summary>
        public void UpdateOutputFile(String catchment)
        {
            UpdateOutputFile(catchment, "output");
            UpdateOutputFile(catchment, "textout");
        }
        public void UpdateOutputFile(String catchment, String sClassName)
        {
            UpdateOutputFile(catchment, sClassName, "filename");
            UpdateOutputFile(catchment, sClassName, "dbname");
        }
        /// <summary>
        /// Inserts "_" plus the catchment before the first dot of the file name. For example,
        /// "run.out" with catchment "c1" becomes "run_c1.out", "a.b.c" becomes "a_c1.b.c", and a
        /// dotted folder stays as it is. Each call appends again; it does not replace an earlier
        /// suffix.
        /// </summary>
        public void UpdateOutputFile(String catchment, String sClassName, String sProperty)
        {
            TCMPCompBase output = getFirstCompByClassName(sClassName);
            TCompProperty prop = null;
            if (output != null)
            {
                prop = output.getPropertyByName(sProperty);
                if (prop != null)
                {
                    String value = prop.InitValue.asString();
                    // More than one part means the value contains a dot somewhere, possibly only
                    // in a folder name.
                    String[] result = value.Split(new Char[]{'.'});
                    String newValue = "";
                    if (result.Length >= 2)
                    {
                        // The search starts where the file name begins, so only dots inside the
                        // file name count. For "out.d/run" it starts at index 6, finds no dot, and
                        // the result becomes "out.d/run_c1".
                        int dot = value.IndexOf('.', value.Length - Path.GetFileName(value).Length);
                        newValue = (dot < 0) ? value + "_" + catchment : value.Insert(dot, "_" + catchment);
                    }
                    else if (result.Length == 1)
                    {
                        // With no dot at all, the suffix is appended; an empty value with
                        // catchment "c1" becomes "_c1".
                        newValue = result[0] + "_" + catchment;
                    }
                    prop.InitValue.setValue(newValue);
                }
            }
        }
    }
}
