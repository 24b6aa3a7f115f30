// Replacement of the services library's component property and event (CMPServices), each built
// from its element in a component description.
using System;
using System.Linq;
using System.Xml.Linq;

namespace CMPServices
{
    /// <summary>
    /// A &lt;property&gt; of a component description.
    /// </summary>
    public class TCompProperty
    {
        public string Name;
        public bool bInit;
        public TTypedValue InitValue;

        public TCompProperty(XElement propertyDef)
        {
            Name = (string)propertyDef.Attribute("name") ?? "";
            bInit = (string)propertyDef.Attribute("init") == "T";
            InitValue = new TTypedValue(propertyDef.Element("type"));
        }
    }

    /// <summary>
    /// An &lt;event&gt; of a component description, and whether it is sequenced and in which
    /// order.
    /// </summary>
    public class TCompEvent
    {
        public string Name;
        public string sKind;
        public bool isEmpty;
        public bool bIncSequence;
        public uint order;

        public TCompEvent(XElement eventDef)
        {
            Name = (string)eventDef.Attribute("name") ?? "";
            sKind = (string)eventDef.Attribute("kind") ?? "published";
            isEmpty = !eventDef.Elements("field").Any();
            bIncSequence = false;
            order = 0;
        }
    }
}
