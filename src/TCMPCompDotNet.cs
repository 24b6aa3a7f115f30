using System;
using System.IO;
using System.Reflection;

namespace PIEngineInt
{
    /// <summary>
    /// A component whose description comes from a .NET executable's static getDescription.
    /// </summary>
    public class TCMPCompDotNet : TCMPCompBase
    {
        public TCMPCompDotNet()
            : base(null, "")
        {
        }

        public TCMPCompDotNet(TCMPCompBase parent, string contextFile)
            : base(parent, contextFile)
        {
        }

        /// <summary>
        /// Asks the executable for its description. A missing or unsuitable executable gives a
        /// component with no description.
        /// </summary>
        public TCMPCompDotNet(string executable, TCMPCompBase parent, string contextFile, string contextText, bool expandModel)
            : base(parent, contextFile)
        {
            string descr = queryDescription(executable, contextText);
            if (descr.Length > 0)
                buildFromDescription(descr, executable, expandModel);
            else
                FExecutable = executable;
        }

        /// <summary>
        /// Calls the first public static getDescription(string) of the executable with the
        /// context text, or, when that is empty, the text of the context file if there is one.
        /// </summary>
        protected string queryDescription(string executable, string contextText)
        {
            if (!File.Exists(executable))
                return "";
            if ((contextText.Length == 0) && File.Exists(FContextFile))
                contextText = File.ReadAllText(FContextFile);
            try
            {
                foreach (Type type in Assembly.LoadFrom(executable).GetExportedTypes())
                {
                    MethodInfo getDescription = type.GetMethod("getDescription", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                    if ((getDescription != null) && (getDescription.ReturnType == typeof(string)))
                        return (string)getDescription.Invoke(null, new object[] { contextText });
                }
            }
            catch (BadImageFormatException)
            {
                // not a .NET assembly
            }
            return "";
        }
    }
}
