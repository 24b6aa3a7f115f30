// Replacement of the services library's SDML parsers (CMPServices): TCompParser reads a
// <component> or <system> element, TSimulationParser a <simulation>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CMPServices
{
    /// <summary>
    /// Reads an SDML element and hands out its child components in document order.
    /// </summary>
    public class TSDMLParser
    {
        protected XElement FRoot;
        private IEnumerator<XElement> FChildComps;

        public TSDMLParser(string sdml)
        {
            FRoot = XElement.Parse(sdml);
        }

        public string InstanceName
        {
            get { return (string)FRoot.Attribute("name") ?? ""; }
        }

        /// <summary>
        /// The XML of the first child &lt;component&gt; or &lt;system&gt;, "" when there is none.
        /// </summary>
        public string firstChildComp()
        {
            FChildComps = FRoot.Elements().Where(e => e.Name == "component" || e.Name == "system").GetEnumerator();
            return nextSiblingComp();
        }

        /// <summary>
        /// The XML of the next child component, "" when there are no more.
        /// </summary>
        public string nextSiblingComp()
        {
            if (FChildComps.MoveNext())
                return FChildComps.Current.ToString(SaveOptions.DisableFormatting);
            return "";
        }
    }

    public class TSimulationParser : TSDMLParser
    {
        public TSimulationParser(string sdml)
            : base(sdml)
        {
        }

        public string Version
        {
            get { return (string)FRoot.Element("sdmlversion") ?? ""; }
        }
    }

    public class TCompParser : TSDMLParser
    {
        public TCompParser(string sdml)
            : base(sdml)
        {
        }

        public string Executable
        {
            get { return (string)FRoot.Attribute("executable") ?? ""; }
        }

        public string CompClass
        {
            get { return (string)FRoot.Attribute("class") ?? ""; }
        }

        public string Version
        {
            get { return (string)FRoot.Attribute("version") ?? ""; }
        }

        /// <summary>
        /// True when the init data is given as plain XML child elements, not as CDATA.
        /// </summary>
        public bool IsAPSRU()
        {
            XElement initData = FRoot.Element("initdata");
            return (initData != null) && initData.HasElements;
        }

        /// <summary>
        /// The init data without the &lt;initdata&gt; tags.
        /// </summary>
        public string InitDataText
        {
            get
            {
                XElement initData = FRoot.Element("initdata");
                if (initData == null)
                    return "";
                if (IsAPSRU())
                    return String.Concat(initData.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
                return initData.Value;
            }
        }

        /// <summary>
        /// The CDATA text of &lt;initdata&gt;, or, where the init data is plain XML, the whole
        /// &lt;initdata&gt; element.
        /// </summary>
        public string initData()
        {
            if (IsAPSRU())
                return FRoot.Element("initdata").ToString(SaveOptions.DisableFormatting);
            return InitDataText;
        }
    }
}
