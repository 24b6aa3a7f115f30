// Replacement of the services library's typed value (CMPServices): a value built from a DDML
// <type>, read from and written as the SDML <init> form.
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace CMPServices
{
    /// <summary>
    /// A scalar (string, integer4, double, boolean), an array (array="T" with an &lt;element&gt;
    /// type) or a record (&lt;field&gt;s).
    /// </summary>
    public class TTypedValue
    {
        private string FName;
        private XElement FElementType;
        private List<TTypedValue> FMembers;
        private string FValue;

        public TTypedValue(XElement typeDef)
        {
            FName = (string)typeDef.Attribute("name") ?? "";
            FMembers = new List<TTypedValue>();
            FValue = "";
            if ((string)typeDef.Attribute("array") == "T")
                FElementType = typeDef.Element("element");
            else
            {
                foreach (XElement field in typeDef.Elements("field"))
                    FMembers.Add(new TTypedValue(field));
            }
        }

        public void setValue(string value)
        {
            FValue = value;
        }

        public void setValue(int value)
        {
            FValue = value.ToString();
        }

        public void setValue(uint value)
        {
            FValue = value.ToString();
        }

        public string asStr()
        {
            return FValue;
        }

        public string asString()
        {
            return FValue;
        }

        public int asInt()
        {
            int Rvalue;
            int.TryParse(FValue, out Rvalue);
            return Rvalue;
        }

        /// <summary>
        /// The number of array items.
        /// </summary>
        public uint count()
        {
            return (uint)FMembers.Count;
        }

        public void setElementCount(uint count)
        {
            while (FMembers.Count > count)
                FMembers.RemoveAt(FMembers.Count - 1);
            while (FMembers.Count < count)
                FMembers.Add(new TTypedValue(FElementType));
        }

        /// <summary>
        /// The array item at a 1-based index.
        /// </summary>
        public TTypedValue item(uint index)
        {
            return FMembers[(int)index - 1];
        }

        /// <summary>
        /// The record member of that name, or null.
        /// </summary>
        public TTypedValue member(string name)
        {
            return FMembers.Find(m => String.Equals(m.FName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the value from an SDML &lt;init&gt;, &lt;element&gt; or &lt;field&gt; element.
        /// </summary>
        public void readFromSDML(XElement init)
        {
            if (FElementType != null)
            {
                FMembers.Clear();
                foreach (XElement element in init.Elements("element"))
                {
                    TTypedValue newItem = new TTypedValue(FElementType);
                    newItem.readFromSDML(element);
                    FMembers.Add(newItem);
                }
            }
            else if (FMembers.Count > 0)
            {
                foreach (XElement field in init.Elements("field"))
                {
                    TTypedValue fieldValue = member((string)field.Attribute("name") ?? "");
                    if (fieldValue != null)
                        fieldValue.readFromSDML(field);
                }
            }
            else
                FValue = (string)init.Element("val") ?? "";
        }

        /// <summary>
        /// The value's SDML lines: each scalar in a &lt;val&gt; line of its own, an
        /// &lt;element&gt; per array item, a &lt;field name="…"&gt; per record member.
        /// </summary>
        public string asSDML()
        {
            StringBuilder Result = new StringBuilder();
            if (FElementType != null)
            {
                foreach (TTypedValue arrayItem in FMembers)
                    Result.Append("<element>\n" + arrayItem.asSDML() + "</element>\n");
            }
            else if (FMembers.Count > 0)
            {
                foreach (TTypedValue field in FMembers)
                    Result.Append("<field name=\"" + SecurityElement.Escape(field.FName) + "\">\n" + field.asSDML() + "</field>\n");
            }
            else
                Result.Append("<val>" + SecurityElement.Escape(FValue) + "</val>\n");
            return Result.ToString();
        }
    }
}
