// Stand-in for the engine's text output component output.dll: it gives its description and
// records the switch to the WaterCast model; it writes no output.
namespace output
{
    public class TextOutInstance
    {
        /// <summary>
        /// Set once SetWaterCastModel has been called.
        /// </summary>
        public static bool IsWaterCastModel = false;

        public static string getDescription(string context)
        {
            return "<describecomp name=\"TextOut\">\n"
                + "  <executable>output.dll</executable>\n"
                + "  <class>TextOut</class>\n"
                + "  <version>1.0</version>\n"
                + "  <property name=\"filename\" access=\"read\" init=\"T\"><type kind=\"string\"/></property>\n"
                + "</describecomp>";
        }

        public static void SetWaterCastModel()
        {
            IsWaterCastModel = true;
        }
    }
}
