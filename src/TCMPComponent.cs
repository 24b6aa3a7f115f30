using System;

namespace PIEngineInt
{
    /// <summary>
    /// A generic component built from SDML text alone, with no description: it keeps its raw init
    /// text.
    /// </summary>
    public class TCMPComponent : TCMPCompBase
    {
        public TCMPComponent(TCMPCompBase parent, string contextFile)
            : base(parent, contextFile)
        {
        }
    }
}
