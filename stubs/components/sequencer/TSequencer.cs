// Stand-in for the engine's sequencer component sequencer.dll: it gives its description and
// records the switch to the WaterCast model; it runs no model.
namespace sequencer
{
    public class TSequencer
    {
        /// <summary>
        /// Set once SetWaterCastModel has been called.
        /// </summary>
        public static bool IsWaterCastModel = false;

        public static string getDescription(string context)
        {
            return "<describecomp name=\"sequencer\">\n"
                + "  <executable>sequencer.dll</executable>\n"
                + "  <class>sequencer</class>\n"
                + "  <version>1.0</version>\n"
                + "  <property name=\"sequence\" access=\"read\" init=\"T\">\n"
                + "    <type array=\"T\"><element><field name=\"event\" kind=\"string\"/><field name=\"order\" kind=\"integer4\"/></element></type>\n"
                + "  </property>\n"
                + "</describecomp>";
        }

        public static void SetWaterCastModel()
        {
            IsWaterCastModel = true;
        }
    }
}
