/*
 * Holds a simulation as one flat list of components, where nesting is expressed only through each
 * component's parent link. createFromSDML parses SDML into that list, and writeToSDML rebuilds
 * nested SDML by grouping the list by parent. The sequencer's "sequence" init value and the
 * components' event flags carry the same information in both directions: initComponentEvents
 * copies the list onto the events after loading, and storeDefaultComponentSettings rebuilds the
 * list from the events before saving. Subclasses supply how components are created, copied and
 * run, while this base class stores tracing and error-log settings and does name and date
 * conversions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using CMPServices;

namespace PIEngineInt
{
    public abstract partial class TCMPSimBase: IDisposable
    {
        public const string TIMESERVERCLASSNAME = "time server";
        public const string TIMESVRNAME = "time server";
        public const string TIMESERVER_DLLFILENAME = "timesvr.dll";
        public const string SEQUENCERCLASSNAME = "sequencer";
        public const string SEQUENCERNAME = "sequencer";
        public const string SEQUENCER_DLLFILENAME = "sequencer.dll";
        private const string MANAGERCLASSNAME = "manager";
        private const string MANAGERDLLFILENAME = "manager.dll";
        private const string DBOUTCLASSNAME = "output";
        private const string DBOUTDLLFILENAME = "output.dll";
        //
        public const string MISSINGDLLNAME = "none";
        /// <summary>
        /// Run states as plain integers, ranging from -1 for not started to 5 for terminating.
        /// </summary>
        public const int NOTSTARTED = -1;
        public const int STARTED = 0;
        public const int FINISHED = 1;
        public const int TERMINATED = 2;
        public const int FATALERROR = 3;
        public const int PAUSED = 4;
        public const int TERMINATING = 5;
        protected bool FTraceOn;
        protected bool FTraceUseNames;
        protected bool FTraceFullMsgs;
        protected bool FTraceConnections;
        protected bool FTraceTimes;
        protected bool FErrorLog;
        protected string FTraceFileName;
        protected string FErrorLogName;
        protected uint FRunInstance;
        protected string FDLLName;
        /// <summary>
        /// Every component of the simulation, at every nesting level. The list order decides which
        /// match the first-match lookups return and the order of siblings in written SDML.
        /// </summary>
        protected List<TCMPCompBase> compList;
        /// <summary>
        /// Trace window bounds, set only by configTracing and carried over by copyFrom.
        /// </summary>
        protected double FTraceStart = 0;
        protected double FTraceEnd = 0;

        protected string FName;
        protected string FVersion;
        protected DateTime FStartTime;
        protected DateTime FFinishTime;
        protected bool FRunning;
        protected bool FIsGenericSDML;

        public TCMPSimBase()
        {
            compList = new List<TCMPCompBase>();
            FRunInstance = 0;
            //config some default options...
            FTraceOn = false;
            FTraceUseNames = false;
            FTraceFullMsgs = false;
            FTraceConnections = false;
            FTraceTimes = false;
            FErrorLog = false;
            FTraceFileName = "";
            FErrorLogName = "";

            FIsGenericSDML = false;
        }

        //IDisposable implementation...

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern. When disposing is false (the finalizer path), the components
        /// are left alone. The disposed flag turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (compList != null)
                    {
                        for (int i = 0; i < compList.Count; i++)
                        {
                            compList[i].Dispose();
                        }
                    }
                }
                disposed = true;
            }
        }

        ~TCMPSimBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the tracing and logging settings and the component list are reset, so Name, Start,
        /// Finish and version survive. The components are removed from the list but not disposed
        /// here.
        /// </summary>
        public virtual void Clear()
        {
            //basic configuration reset...

            FTraceOn = false;
            FTraceUseNames = false;
            FTraceFullMsgs = false;
            FTraceConnections = false;
            FTraceTimes = false;
            FErrorLog = false;
            FTraceFileName = "";
            FErrorLogName = "";

            compList.Clear();
        }

        /// <summary>
        /// The order matters here. Name, dates and version are copied first because Clear does not
        /// touch them. Clear then empties the list before copyComponents fills it from the
        /// blueprint. Tracing settings are copied last because Clear would reset them. FRunInstance
        /// and FRunning are not copied.
        /// </summary>
        public void copyFrom(TCMPSimBase bluePrintSim)
        {
            this.Name = bluePrintSim.Name;
            this.Start = bluePrintSim.Start;
            this.Finish = bluePrintSim.Finish;
            this.FVersion = bluePrintSim.FVersion;
            Clear();
            copyComponents(null, bluePrintSim, null);

            FTraceOn = bluePrintSim.FTraceOn;
            FTraceUseNames = bluePrintSim.FTraceUseNames;
            FTraceFullMsgs = bluePrintSim.FTraceFullMsgs;
            FTraceConnections = bluePrintSim.FTraceConnections;
            FTraceTimes = bluePrintSim.FTraceTimes;
            FErrorLog = bluePrintSim.FErrorLog;
            FTraceFileName = bluePrintSim.FTraceFileName;
            FErrorLogName = bluePrintSim.FErrorLogName;
            FTraceStart = bluePrintSim.FTraceStart;
            FTraceEnd = bluePrintSim.FTraceEnd;

            FIsGenericSDML = bluePrintSim.IsGenericSDML;
        }

        public abstract void copyComponents(TCMPCompBase parent, TCMPSimBase bluePrintSim, TCMPCompBase newParent);

        public abstract TCMPCompBase addNewComponent(string executable, TCMPCompBase parent, string contextFile, string contextText, bool expandModel);

        protected abstract TCMPCompBase newComponent(string executable, TCMPCompBase parent);

        /// <summary>
        /// Pushes the simulation's own state into the time server and sequencer init values before
        /// saving. Dates are written without zero padding so that Str2Date can read them back, for
        /// example 7 March 2005 becomes "2005/3/7". The step is skipped when there is no time
        /// server or it has no properties.
        /// </summary>
        protected virtual void storeDefaultComponentSettings()
        {
            TCMPCompBase timeCtl = getFirstCompByClassName("time server");
            if ((timeCtl != null) && (timeCtl.getPropertyCount() > 0))
            {
                timeCtl.getInitByName("start").InitValue.setValue(FStartTime.Year + "/" + FStartTime.Month + "/" + FStartTime.Day);
                timeCtl.getInitByName("finish").InitValue.setValue(FFinishTime.Year + "/" + FFinishTime.Month + "/" + FFinishTime.Day);
            }

            TCMPCompBase sequencer = getFirstCompByClassName("sequencer");
            if (sequencer != null)
            {
                TCompProperty seqEvs = sequencer.getInitByName("sequence");
                if (seqEvs != null)
                {
                    // The sequence list is rebuilt from scratch each time, so an entry is kept
                    // only if its event still has bIncSequence set.
                    seqEvs.InitValue.setElementCount(0);

                    for (int i = 0; i <= compList.Count - 1; i++)
                    {
                        TCMPCompBase cmpc = compList[i];
                        string FQNofCmpc = getFQNofComp(cmpc);
                        // Events are numbered from 1, and the walk stops at the first index where
                        // getEvent returns null.
                        int j = 1;
                        TCompEvent evc = cmpc.getEvent(j);
                        while (evc != null)
                        {
                            // Only subscribed events that are flagged for the sequence and report
                            // isEmpty are listed.
                            if ((evc.bIncSequence && (evc.sKind == "subscribed") && evc.isEmpty))
                            {
                                // The list grows by one and the new last element, at 1-based index
                                // count(), is filled in. For example, event "sow" of component
                                // "wheat" under "paddock" gives entry event "paddock.wheat.sow"
                                // with its order.
                                seqEvs.InitValue.setElementCount(seqEvs.InitValue.count() + 1);
                                seqEvs.InitValue.item(seqEvs.InitValue.count()).member("event").setValue(FQNofCmpc + '.' + evc.Name);
                                seqEvs.InitValue.item(seqEvs.InitValue.count()).member("order").setValue(evc.order);
                            }
                            evc = cmpc.getEvent(++j);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With formatting, nesting starts at an indent of 2 and lines end in "\n". Without it,
        /// indent -1 tells componentToSDML to add no indentation at all.
        /// </summary>
        public virtual string writeToSDML(bool formatted, bool nativeInitFormat, bool inclSubEvents, bool expandModel)
        {
            int indent;
            string indentTxt = "";
            string lnEnding = "";
            StringBuilder SB = new StringBuilder();

            if (formatted)
            {
                indent = 2;
                indentTxt = "  "; //begin xml 1 level in
                lnEnding = "\n";
            }
            else
                indent = -1;

            // The name goes into a double-quoted attribute, which XMLEscape handles because it
            // escapes the double quote.
            SB.Append("<simulation name=\"" + XMLEscape(FName) + "\">" + lnEnding);
            SB.Append(indentTxt + "<sdmlversion>1.0</sdmlversion>" + lnEnding);

            // This runs before serialization so that the written sequencer init reflects the
            // current event flags and dates.
            storeDefaultComponentSettings();

            SB.Append(componentToSDML(null, indent, nativeInitFormat, inclSubEvents, expandModel));
            SB.Append("</simulation>");

            return SB.ToString();
        }

        /// <summary>
        /// Recursive writer. A null comp means the root: its children are emitted at the unchanged
        /// indent and concatenated with no wrapper. For a real comp, the children's SDML is built
        /// first, one level deeper, and handed to comp.writeToSDML to be placed inside its own
        /// element. For example, with formatting, top-level components get indent 2 and their
        /// children indent 4.
        /// </summary>
        public string componentToSDML(TCMPCompBase comp, int indent, bool nativeInitFormat, bool inclSubEvents, bool expandModel)
        {
            List<TCMPCompBase> childComps = new List<TCMPCompBase>();
            int j;
            TCMPCompBase c2;
            int indentIncr;

            StringBuilder tmp = new StringBuilder();
            StringBuilder Rvalue = new StringBuilder();

            indentIncr = 0;
            if (indent > -1)
            {
                indentIncr = 2; //2 spaces per lvl as per default formatting in comp editor
            }

            // Children are found by scanning the whole list for matching parent links, so they
            // appear in compList order.
            childComps = getChildComponents(comp, childComps);

            if (comp == null)
            {
                j = indent; //don't change initial indentation
            }
            else
                j = indent + indentIncr;

            //if we have subcomponents then write them inside the comp string...
            for (int i = 0; i < childComps.Count; i++)
            {
                c2 = childComps[i];

                tmp.Append(componentToSDML(c2, j, nativeInitFormat, inclSubEvents, expandModel));
            }

            if (comp != null)
            {
                Rvalue.Append(comp.writeToSDML(tmp.ToString(), indent, indentIncr, nativeInitFormat, inclSubEvents, expandModel));
            }
            else
                Rvalue.Append(tmp);

            return Rvalue.ToString();
        }

        /// <summary>
        /// The sequencer DLL is looked for only in the application directory. If the file is
        /// missing, a message is printed to the console, nothing is added and callers get no error.
        /// </summary>
        protected void addSequencerComp()
        {
            TCMPCompBase newComp;

            string AppPath = TOSInterface.getApplicationPath();

            string DLLPath = System.IO.Path.Combine(AppPath, SEQUENCER_DLLFILENAME);
            if (TOSInterface.fileExists(DLLPath))
            {
                newComp = newComponent(DLLPath, null);
                newComp.Name = SEQUENCERNAME;
                compList.Add(newComp);
            }
            else
            {
                string msg = "Failed to add Sequencer component.\r\n\r\nFile doesn't exist:\r\n" + DLLPath;
                System.Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Returns the new time server, or null when its DLL is not in the application directory.
        /// Its "update_time" event is put in the sequence with order 1.
        /// </summary>
        protected TCMPCompBase addTimeServerComp()
        {
            TCMPCompBase newComp = null;
            TCompEvent ev;
            string AppPath = TOSInterface.getApplicationPath();

            string DLLPath = System.IO.Path.Combine(AppPath, TIMESERVER_DLLFILENAME);

            if (TOSInterface.fileExists(DLLPath))
            {
                newComp = newComponent(DLLPath, null);
                newComp.Name = TIMESVRNAME;
                compList.Add(newComp);

                ev = newComp.getEventByName("update_time");
                ev.bIncSequence = true;
                ev.order = 1;
            }
            else
            {
                string msg = "Failed to add Time Server component.\r\n\r\nFile doesn't exist:\r\n" + DLLPath;
                System.Console.WriteLine(msg);
            }
            return newComp;
        }

        /// <summary>
        /// Inverse of the sequence rebuild in storeDefaultComponentSettings: it reads each sequence
        /// entry and flags the named event with its order. It must run after all components exist,
        /// because entries can name any component.
        /// </summary>
        protected void initComponentEvents()
        {
            //set events order and isinuse values
            TCMPCompBase sequencer = getFirstCompByClassName("sequencer");

            if (sequencer != null)
            {
                TCompProperty seqEvs = sequencer.getInitByName("sequence");
                if (seqEvs != null)
                {
                    string FQName;
                    UInt32 ordervalue;
                    TCMPCompBase comp;
                    for (UInt32 i = 1; i <= seqEvs.InitValue.count(); i++)
                    {
                        FQName = seqEvs.InitValue.item(i).member("event").asStr();
                        ordervalue = (UInt32)seqEvs.InitValue.item(i).member("order").asInt();
                        // A qualified entry is split at its last dot. For example,
                        // "paddock.wheat.sow" looks up component "paddock.wheat"
                        // (case-insensitive) and its event "sow". Entries whose component or event
                        // is not found are skipped.
                        if (FQName.IndexOf('.') > -1)
                        {
                            comp = getCompByFQName(qualifiedOwnerName(FQName));
                            if (comp != null)
                            {
                                TCompEvent ev = comp.getEventByName(unQualifiedName(FQName));
                                if (ev != null)
                                {
                                    ev.bIncSequence = true;
                                    ev.order = ordervalue;
                                }
                            }
                        }
                        else  //try all components
                        {
                            // An unqualified event name is applied to every component that has an
                            // event of that name, not just the first one.
                            for (UInt32 j = 0; j <= compList.Count - 1; j++)
                            {
                                TCompEvent ev = compList[(int)j].getEventByName(FQName);
                                if (ev != null)
                                {
                                    ev.bIncSequence = true;
                                    ev.order = ordervalue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an executable name before it is used. A return value of "none" or an empty string
        /// makes addNewComponent skip the component. The base version returns the name unchanged.
        /// </summary>
        protected virtual string determineAltName(string fileName, string sVersion)
        {
            //no alt name by default...
            return fileName;
        }

        /// <summary>
        /// Returns the context file of the first component with the same class (exact match) and
        /// executable (case-insensitive), or an empty string. Setting i to Count ends the loop
        /// after the first match.
        /// </summary>
        protected virtual string getContextFile(string compClass, string dllName)
        {
            string Rvalue;

            Rvalue = "";
            //try and find an existing context file...
            for (int i = 0; i < compList.Count; i++)
            {
                if ((compList[i].CompClass == compClass && compList[i].Executable.ToLower() == dllName.ToLower()))
                {
                    Rvalue = compList[i].ContextFile;
                    i = compList.Count;
                }
            }

            return Rvalue;
        }

        /// <summary>
        /// Returns an empty string when no matching component exists.
        /// </summary>
        protected string getMatchingCompDescr(string dllName, string contextFile, string contextText)
        {
            //value to return...
            TCMPCompBase existingComp;
            string Rvalue = "";

            existingComp = getMatchingComp(dllName, contextFile, contextText);
            if (existingComp != null)
                Rvalue = existingComp.getComponentDescription();

            return Rvalue;
        }

        /// <summary>
        /// First component in list order whose executable and context file match, ignoring case.
        /// Nothing matches when contextText is non-empty, so a component with inline context never
        /// reuses an existing one.
        /// </summary>
        protected TCMPCompBase getMatchingComp(string dllName, string contextFilename, string contextText)
        {
            //see if there's a matching component - if so, that will be the default used to fench out the description...

            TCMPCompBase Rvalue = null;
            int i = 0;
            while ((Rvalue == null) && (i <= compList.Count - 1))
            {
                if ((compList[i].Executable.ToLower() == dllName.ToLower())
                    && (compList[i].ContextFile.ToLower() == contextFilename.ToLower())
                    && (contextText == ""))
                    Rvalue = compList[i];
                i++;
            }
            return Rvalue;
        }

        /// <summary>
        /// The class name is compared ignoring case, and the first match in list order is returned,
        /// or null if there is none.
        /// </summary>
        public TCMPCompBase getFirstCompByClassName(string ClassName)
        {
            TCMPCompBase Rvalue = null;
            int i = 0;
            while ((Rvalue == null) && (i <= compList.Count - 1))
            {
                if (compList[i].CompClass.ToLower() == ClassName.ToLower())
                    Rvalue = compList[i];
                i++;
            }
            return Rvalue;
        }

        /// <summary>
        /// Builds each component's fully qualified name in turn and compares it ignoring case, so
        /// the cost grows with list size times nesting depth.
        /// </summary>
        public TCMPCompBase getCompByFQName(string FQName)
        {
            TCMPCompBase Rvalue = null;
            int i = 0;
            while ((Rvalue == null) && (i <= compList.Count - 1))
            {
                if (getFQNofComp(compList[i]).ToLower() == FQName.ToLower())
                    Rvalue = compList[i];
                i++;
            }
            return Rvalue;
        }

        /// <summary>
        /// Walks up the parent chain and joins the names with dots. For example, "wheat" under
        /// "paddock" gives "paddock.wheat".
        /// </summary>
        public string getFQNofComp(TCMPCompBase comp)
        {
            string Rvalue = comp.Name;
            if (comp.getParent() != null)
                Rvalue = getFQNofComp(comp.getParent()) + '.' + Rvalue;
            return Rvalue;
        }

        /// <summary>
        /// Fills and returns the list the caller passes in, so one list can be reused across calls.
        /// A null comp collects the top-level components.
        /// </summary>
        public List<TCMPCompBase> getChildComponents(TCMPCompBase comp, List<TCMPCompBase> childList)
        {
            //clear b/c list retained values from previous call
            childList.Clear();
            for (int i = 0; i <= compList.Count - 1; i++)
            {
                if (compList[i].getParent() == comp)
                    childList.Add(compList[i]);
            }

            return childList;
        }

        /// <summary>
        /// Text after the last dot, or the whole string when there is no dot. For example, "a.b.c"
        /// gives "c".
        /// </summary>
        public string unQualifiedName(string FQName)
        {
            int i;
            string Rvalue = "";

            i = FQName.LastIndexOf('.');
            if (i > -1)
                Rvalue = FQName.Substring(i + 1);
            else
                Rvalue = FQName;

            return Rvalue;
        }

        /// <summary>
        /// Text before the last dot, or an empty string when there is no dot. For example, "a.b.c"
        /// gives "a.b".
        /// </summary>
        public string qualifiedOwnerName(string FQName)
        {
            int i;
            string Rvalue = "";

            i = FQName.LastIndexOf('.');
            if (i > -1)
                Rvalue = FQName.Substring(0, i);

            return Rvalue;
        }

        /// <summary>
        /// Creates a component and its whole subtree from one SDML component element. The
        /// executable is first passed through determineAltName. If the result is "none" (any case)
        /// or empty, nothing is created, and the children are dropped too because they are only
        /// added under a non-null result.
        /// </summary>
        public virtual TCMPCompBase addNewComponent(string sdml, TCMPCompBase parent)
        {
            TCompParser ap;
            string s;
            string firstChildComp;

            TCMPCompBase Rvalue = null;
            ap = new TCompParser(sdml);

            s = determineAltName(ap.Executable, ap.Version);

            if (!(s.ToLower().Equals(MISSINGDLLNAME.ToLower())))
            {
                if (s.Length > 0)
                {

                    string listContext;
                    string contextText;

                    listContext = getContextFile(ap.CompClass, s);

                    // For an APSRU-style component, the init data is wrapped in a component
                    // element and passed as inline context text, and its class from the SDML
                    // overrides the one set by creation.
                    if (ap.IsAPSRU())
                        contextText = "<component name=\"" + ap.CompClass + "\" executable=\"" + ap.Executable + "\">" + ap.InitDataText + "</component>";
                    else
                        contextText = "";

                    Rvalue = addNewComponent(s, parent, listContext, contextText, true);
                    if (ap.IsAPSRU())
                    {
                        Rvalue.CompClass = ap.CompClass;
                    }
                }
            }

            if (Rvalue != null)
            {
                //added info to new comp
                Rvalue.initComponent(ap);

                // Loading a time server also sets the simulation's start and finish dates, which
                // storeDefaultComponentSettings later writes back. A timestep below 1 is forced to
                // 1, and an empty timeunit becomes "day".
                if (Rvalue.CompClass.ToLower() == "time server")
                {
                    string sTmp = Rvalue.getInitByName("start").InitValue.asStr();
                    FStartTime = Str2Date(sTmp);
                    sTmp = Rvalue.getInitByName("finish").InitValue.asStr();
                    FFinishTime = Str2Date(sTmp);
                    //force this if not set...
                    if (Rvalue.getInitByName("timestep").InitValue.asInt() < 1)
                        Rvalue.getInitByName("timestep").InitValue.setValue(1);
                    if (Rvalue.getInitByName("timeunit").InitValue.asStr().Length < 1)
                        Rvalue.getInitByName("timeunit").InitValue.setValue("day");
                }

                firstChildComp = "";
                firstChildComp = ap.firstChildComp();
                // Children are added after their parent so that they can name it as their parent.
                // The parser yields an empty string when there are no more siblings.
                while (firstChildComp.Length > 0)
                {
                    addNewComponent(firstChildComp, Rvalue);
                    firstChildComp = ap.nextSiblingComp();
                }
            }
            return Rvalue;
        }

        /// <summary>
        /// The sequencer is added before the time server, so in list order the sequencer comes
        /// first. The timestep and timeunit defaults are set only when the time server DLL was
        /// found.
        /// </summary>
        public virtual void installDefaultComponents()
        {
            TCMPCompBase timeSvr;

            addSequencerComp();
            timeSvr = addTimeServerComp();
            if (timeSvr != null)
            {
                timeSvr.getInitByName("timestep").InitValue.setValue(1);
                timeSvr.getInitByName("timeunit").InitValue.setValue("day");
            }

        }

        /// <summary>
        /// Builds a generic component straight from the SDML text, without determineAltName or
        /// executable lookup. Here the "none" check is an exact, case-sensitive comparison. The
        /// parent is added to compList before its children.
        /// </summary>
        public TCMPComponent createSimpleSDMLComponent(string sdml, TCMPComponent parent)
        {
            TCompParser ap;
            string s;
            string firstChildComp;

            TCMPComponent Rvalue = null;
            ap = new TCompParser(sdml);

            s = ap.Executable;

            if (s != TCMPSimBase.MISSINGDLLNAME)
            {
                if (s.Length > 0)
                {
                    Rvalue = new TCMPComponent(parent, "");
                    compList.Add(Rvalue);
                }
            }

            if (Rvalue != null)
            {
                //added info to new comp

                Rvalue.Name = ap.InstanceName;
                Rvalue.InitText = ap.initData();
                // Init text that has no initdata tag is wrapped in CDATA. For example, empty text
                // becomes "<initdata><![CDATA[<initsection/>]]></initdata>".
                if (Rvalue.InitText.Contains("<initdata>") || Rvalue.InitText.Contains("</initdata>"))
                {
                    //do nothing...
                }
                else
                {
                    if (Rvalue.InitText == "")
                        Rvalue.InitText = "<initsection/>";
                    Rvalue.InitText = "<initdata><![CDATA[" + Rvalue.InitText + "]]></initdata>";
                }
                Rvalue.Version = ap.Version;
                Rvalue.CompClass = ap.CompClass;
                Rvalue.Executable = s;
                Rvalue.isActive = true;

                firstChildComp = "";
                firstChildComp = ap.firstChildComp();
                while (firstChildComp.Length > 0)
                {
                    createSimpleSDMLComponent(firstChildComp, Rvalue);
                    // Any component that has at least one child is marked as system.
                    Rvalue.isSystem = true; //prevents any user changes
                    firstChildComp = ap.nextSiblingComp();
                }
            }
            return Rvalue;
        }

        /// <summary>
        /// Components are appended to whatever compList already holds, since nothing is cleared
        /// first. When queryDescr is true, each top-level component goes through addNewComponent;
        /// otherwise it is built generically and the simulation is marked as generic SDML.
        /// </summary>
        public virtual void createFromSDML(string sdml, bool queryDescr)
        {
            TSimulationParser ap = new TSimulationParser(sdml);
                       
            FName = ap.InstanceName;
            FVersion = ap.Version;
            string firstChildComp = ap.firstChildComp();
            while (firstChildComp.Length > 0)
            {
                if (queryDescr)
                {
                    addNewComponent(firstChildComp, null);
                }
                else
                {
                    createSimpleSDMLComponent(firstChildComp, null);
                }
                firstChildComp = ap.nextSiblingComp();
            }

            IsGenericSDML = !queryDescr;

            // This runs last, because sequence entries may refer to components that appear later
            // in the file.
            initComponentEvents();
        }

        public virtual bool addComp(TCMPCompBase comp)
        {
            compList.Add(comp);
            return true;
        }

        /// <summary>
        /// Deletes the component and, recursively, all its descendants, going through the children
        /// in reverse list order. The components are not disposed. Returns false only when comp is
        /// not in the list.
        /// </summary>
        public virtual bool delComp(TCMPCompBase comp)
        {
            int index, j, count;
            TCMPCompBase c;
            List<TCMPCompBase> childlist;
            bool Rvalue = false;

            index = compList.IndexOf(comp);
            if (index >= 0)
            {
                //first get all of its children and delete those first
                childlist = new List<TCMPCompBase>();
                getChildComponents(comp, childlist);
                count = childlist.Count;
                for (j = count - 1; j >= 0; j = j - 1)
                {
                    c = childlist[j];
                    //call recursively to delete c's children as well
                    delComp(c);
                }

                //remove it from the list of components
                index = compList.IndexOf(comp);
                if (index >= 0)
                    compList.RemoveAt(index);

                Rvalue = true;
            }
            return Rvalue;
        }

        /// <summary>
        /// Removes src and then inserts it at dest's old index, so the result depends on direction.
        /// For [A,B,C], moving A to C gives [B,C,A] (after dest), while moving C to A gives [C,A,B]
        /// (before dest). Returns false if either component is missing or both are the same.
        /// </summary>
        public bool moveComp(TCMPCompBase srcComp, TCMPCompBase destComp)
        {
            int i, j;
            bool Rvalue = false;

            i = compList.IndexOf(srcComp);
            j = compList.IndexOf(destComp);
            if ((i >= 0) && (j >= 0) && i != j)
            {
                compList.RemoveAt(i);
                compList.Insert(j, srcComp);
                Rvalue = true;
            }
            return Rvalue;
        }
        /// <summary>
        /// Returns the live list, not a copy, so callers' changes affect this simulation directly.
        /// </summary>
        public List<TCMPCompBase> getAllComps()
        {
            return this.compList;
        }

        /// <summary>
        /// Only the parent link changes, and the list position stays the same. Because written SDML
        /// groups components by parent, the component will be written inside its new parent.
        /// </summary>
        public bool changeCompParent(TCMPCompBase comp, TCMPCompBase newParent)
        {
            comp.setParent(newParent);
            return true;
        }

        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        public DateTime Start
        {
            get { return FStartTime; }
            set { FStartTime = value; }
        }

        public DateTime Finish
        {
            get { return FFinishTime; }
            set { FFinishTime = value; }
        }

        public bool Running
        {
            get { return FRunning; }
        }

        public bool IsGenericSDML
        {
            get { return FIsGenericSDML; }
            set { FIsGenericSDML = value; }
        }
        public abstract bool beginProcessing(bool saveSDML);

        //allow an SDML script to be specified as well
        public abstract bool beginProcessing(string script, bool saveSDML);

        public abstract bool terminateProcessing();

        public abstract int getProcessingTime(ref DateTime runDate);

        /// <summary>
        /// Only stores the settings; copyFrom carries all of them, including the trace start and
        /// end, to a copy.
        /// </summary>
        public void configTracing(string sFile, bool isOn, bool useNames, bool fullMsgs, bool connections, bool showTimes, double startTrace, double endTrace)
        {
            FTraceFileName = sFile;
            FTraceOn = isOn;
            FTraceUseNames = useNames;
            FTraceFullMsgs = fullMsgs;
            FTraceConnections = connections;
            FTraceTimes = showTimes;
            FTraceStart = startTrace;
            FTraceEnd = endTrace;
        }
        public void configLog(string sFile, bool isOn)
        {
            FErrorLogName = sFile;
            FErrorLog = isOn;
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and the double quote, and leaves apostrophes unchanged. For
        /// example, A&amp;"B" becomes A&amp;amp;&amp;quot;B&amp;quot;.
        /// </summary>
        public string XMLEscape(string text)
        {
            int i;
            StringBuilder Result = new StringBuilder("");

            for (i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '&': Result.Append("&amp;");
                        break;
                    case '<': Result.Append("&lt;");
                        break;
                    case '>': Result.Append("&gt;");
                        break;
                    case '"': Result.Append("&quot;");
                        break;
                    default: Result.Append(text[i]);
                        break;
                }
            }

            return Result.ToString();
        }

        //convert TTimeValue (Julian Date represents units of DAYS) to DateTime:
        private double zeroInt(double val)
        {
            // Truncates toward zero. For example, 9.7 gives 9 and -2.5 gives -2.
            if (val > 0)
                return (System.Math.Floor(val));
            else
                return (System.Math.Ceiling(val));
        }
        public DateTime JDToDateTime(double JD)
        {
            // pass var's to fxn:
            int year = 0;
            uint month = 0, day = 0, hour = 0, minute = 0;
            double second = 0;
            TTimeValue.JDToDateTime(ref year, ref month, ref day, ref hour, ref minute, ref second, JD);

            //remove trailing decimals on  second+millisec fields else the integer conversion
            //fxn given will reduce any second values like 9.9999999999.. to 9 and not carry them
            //over to minute , etc. properly.  Ultimate effect - bad conversion.
            int seconds = (int)zeroInt(second);
            // The fractional seconds become whole milliseconds, truncated. For example, second =
            // 12.3456 gives 12 seconds and 345 ms.
            int millisec = (int)zeroInt(((second - seconds) * 1000));

            return new DateTime(year, (int)month, (int)day, (int)hour, (int)minute, seconds, millisec);
        }

        /// <summary>
        /// Reads a date as the time server stores it, "yyyy/m/d".
        /// </summary>
        public DateTime Str2Date(string sDate)
        {
            // Surrounding whitespace is trimmed, and single- or double-digit month and day are
            // both accepted, so "2005/3/7" and "2005/03/07" both parse. Other text makes
            // ParseExact throw a FormatException.
            return DateTime.ParseExact(sDate.Trim(), "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
        }

        //convert DateTime to TTimeValue
        public double DateTimeToJD(DateTime dateTime)
        {
            // Inverse of JDToDateTime, going through TTimeValue.
            TTimeValue Rvalue;
            Rvalue = new TTimeValue();
            Rvalue.setFromDateTime(dateTime);

            return Rvalue.asJulianDate();
        }

        /// <summary>
        /// A component is recognised by its class name (ignoring case) or by its file name, either
        /// "output.dll" or the ".so" form "output.so". The same three-way test is used in
        /// IsManager, IsSequencer and IsTimeServer.
        /// </summary>
        public static bool IsDBOut(TCMPCompBase comp)
        {
            return (comp.CompClass.ToLower() == DBOUTCLASSNAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == DBOUTDLLFILENAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == System.IO.Path.ChangeExtension(DBOUTDLLFILENAME, "so"));
        }

        /// <summary>
        /// Matches class "manager", or file "manager.dll" or "manager.so", ignoring case.
        /// </summary>
        public static bool IsManager(TCMPCompBase comp)
        {
            return (comp.CompClass.ToLower() == MANAGERCLASSNAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == MANAGERDLLFILENAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == System.IO.Path.ChangeExtension(MANAGERDLLFILENAME, "so"));
        }

        /// <summary>
        /// Matches class "sequencer", or file "sequencer.dll" or "sequencer.so", ignoring case.
        /// </summary>
        public static bool IsSequencer(TCMPCompBase comp)
        {
            return (comp.CompClass.ToLower() == SEQUENCERCLASSNAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == SEQUENCER_DLLFILENAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == System.IO.Path.ChangeExtension(SEQUENCER_DLLFILENAME, "so"));
        }

        /// <summary>
        /// Matches class "time server", or file "timesvr.dll" or "timesvr.so", ignoring case.
        /// </summary>
        public static bool IsTimeServer(TCMPCompBase comp)
        {
            return (comp.CompClass.ToLower() == TIMESERVERCLASSNAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == TIMESERVER_DLLFILENAME) ||
                (System.IO.Path.GetFileName(comp.Executable).ToLower() == System.IO.Path.ChangeExtension(TIMESERVER_DLLFILENAME, "so"));
        }

    }
}
