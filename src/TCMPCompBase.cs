using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml.Linq;
using CMPServices;

namespace PIEngineInt
{
    /// <summary>
    /// A model component of a simulation: its class, executable and init values, and the
    /// properties and events of the description it was built from.
    /// </summary>
    public abstract class TCMPCompBase : IDisposable
    {
        protected string FName;
        protected string FCompClass;
        protected string FExecutable;
        protected string FVersion;
        protected string FContextFile;
        protected string FInitText;
        protected string FDescription;
        protected TCMPCompBase FParent;
        protected List<TCompProperty> FProperties;
        protected List<TCompEvent> FEvents;
        public bool isActive;
        public bool isSystem;

        protected TCMPCompBase(TCMPCompBase parent, string contextFile)
        {
            FName = "";
            FCompClass = "";
            FExecutable = "";
            FVersion = "";
            FContextFile = contextFile;
            FInitText = "";
            FDescription = "";
            FParent = parent;
            FProperties = new List<TCompProperty>();
            FEvents = new List<TCompEvent>();
            isActive = true;
            isSystem = false;
        }

        public virtual void Dispose()
        {
            FProperties.Clear();
            FEvents.Clear();
        }

        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        public string CompClass
        {
            get { return FCompClass; }
            set { FCompClass = value; }
        }

        public string Executable
        {
            get { return FExecutable; }
            set { FExecutable = value; }
        }

        public string Version
        {
            get { return FVersion; }
            set { FVersion = value; }
        }

        public string ContextFile
        {
            get { return FContextFile; }
            set { FContextFile = value; }
        }

        /// <summary>
        /// With init properties, the &lt;initsection&gt; built from their current values, one
        /// &lt;val&gt; a line; without them, the text that was given.
        /// </summary>
        public string InitText
        {
            get
            {
                List<TCompProperty> inits = FProperties.FindAll(p => p.bInit);
                if (inits.Count == 0)
                    return FInitText;
                StringBuilder Result = new StringBuilder("<initsection>\n");
                foreach (TCompProperty prop in inits)
                    Result.Append("<init name=\"" + SecurityElement.Escape(prop.Name) + "\">\n" + prop.InitValue.asSDML() + "</init>\n");
                Result.Append("</initsection>");
                return Result.ToString();
            }
            set { FInitText = value; }
        }

        public TCMPCompBase getParent()
        {
            return FParent;
        }

        public void setParent(TCMPCompBase parent)
        {
            FParent = parent;
        }

        /// <summary>
        /// Takes class, version, properties and events from a &lt;describecomp&gt;. The
        /// executable is the given path, or the description's own where none is given.
        /// </summary>
        public void buildFromDescription(string descr, string executable, bool expandModel)
        {
            XElement describeComp = XElement.Parse(descr);
            FDescription = descr;
            FCompClass = (string)describeComp.Element("class") ?? "";
            FVersion = (string)describeComp.Element("version") ?? "";
            FExecutable = (executable.Length > 0) ? executable : ((string)describeComp.Element("executable") ?? "");
            FProperties.Clear();
            foreach (XElement property in describeComp.Elements("property"))
                FProperties.Add(new TCompProperty(property));
            FEvents.Clear();
            foreach (XElement ev in describeComp.Elements("event"))
                FEvents.Add(new TCompEvent(ev));
        }

        public string getComponentDescription()
        {
            return FDescription;
        }

        public int getPropertyCount()
        {
            return FProperties.Count;
        }

        public TCompProperty getPropertyByName(string name)
        {
            return FProperties.Find(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The init property of that name, or null.
        /// </summary>
        public TCompProperty getInitByName(string name)
        {
            return FProperties.Find(p => p.bInit && String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The event at a 1-based index, null past the last.
        /// </summary>
        public TCompEvent getEvent(int index)
        {
            return ((index >= 1) && (index <= FEvents.Count)) ? FEvents[index - 1] : null;
        }

        public TCompEvent getEventByName(string name)
        {
            return FEvents.Find(e => String.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Name, version and init values from the component's SDML. The class stays as the
        /// description gave it.
        /// </summary>
        public void initComponent(TCompParser sdml)
        {
            FName = sdml.InstanceName;
            FVersion = sdml.Version;
            initFromInitSection(sdml.initData());
        }

        /// <summary>
        /// Keeps the text, and gives each init property the value of its matching &lt;init&gt;.
        /// </summary>
        public void initFromInitSection(string text)
        {
            FInitText = text;
            if (FProperties.Exists(p => p.bInit) && (text.Trim().Length > 0))
            {
                foreach (XElement init in XElement.Parse(text).Descendants("init"))
                {
                    TCompProperty prop = getInitByName((string)init.Attribute("name") ?? "");
                    if (prop != null)
                        prop.InitValue.readFromSDML(init);
                }
            }
        }

        /// <summary>
        /// The component's element with its init data, then the children's text. An indent of -1
        /// writes no indentation and no line breaks.
        /// </summary>
        public virtual string writeToSDML(string childText, int indent, int indentIncr, bool nativeInitFormat, bool inclSubEvents, bool expandModel)
        {
            string indentTxt = "";
            string initIndentTxt = "";
            string lnEnding = "";
            if (indent > -1)
            {
                indentTxt = new string(' ', indent);
                initIndentTxt = new string(' ', indent + indentIncr);
                lnEnding = "\n";
            }
            string tag = ((childText.Length > 0) || isSystem) ? "system" : "component";
            string initData = InitText;
            if (!initData.Contains("<initdata>"))
                initData = "<initdata><![CDATA[" + initData + "]]></initdata>";

            StringBuilder Result = new StringBuilder();
            Result.Append(indentTxt + "<" + tag + " name=\"" + SecurityElement.Escape(FName) + "\" executable=\"" + SecurityElement.Escape(FExecutable)
                + "\" class=\"" + SecurityElement.Escape(FCompClass) + "\">" + lnEnding);
            Result.Append(initIndentTxt + initData + lnEnding);
            Result.Append(childText);
            Result.Append(indentTxt + "</" + tag + ">" + lnEnding);
            return Result.ToString();
        }

        /// <summary>
        /// Copies all but the parent: the description, init values and each event's sequencing.
        /// </summary>
        public virtual void copyFrom(TCMPCompBase other)
        {
            if (other.FDescription.Length > 0)
                buildFromDescription(other.FDescription, other.FExecutable, true);
            FName = other.FName;
            FCompClass = other.FCompClass;
            FExecutable = other.FExecutable;
            FVersion = other.FVersion;
            FContextFile = other.FContextFile;
            isActive = other.isActive;
            isSystem = other.isSystem;
            initFromInitSection(other.InitText);
            for (int i = 0; i < FEvents.Count; i++)
            {
                FEvents[i].bIncSequence = other.FEvents[i].bIncSequence;
                FEvents[i].order = other.FEvents[i].order;
            }
        }
    }
}
