// Stand-in for the engine's time server component timesvr.dll: it gives its description and
// runs no model.
namespace timesvr
{
    public class TTimeServer
    {
        public static string getDescription(string context)
        {
            return "<describecomp name=\"time server\">\n"
                + "  <executable>timesvr.dll</executable>\n"
                + "  <class>time server</class>\n"
                + "  <version>1.0</version>\n"
                + "  <property name=\"start\" access=\"read\" init=\"T\"><type kind=\"string\"/></property>\n"
                + "  <property name=\"finish\" access=\"read\" init=\"T\"><type kind=\"string\"/></property>\n"
                + "  <property name=\"timestep\" access=\"read\" init=\"T\"><type kind=\"integer4\"/></property>\n"
                + "  <property name=\"timeunit\" access=\"read\" init=\"T\"><type kind=\"string\"/></property>\n"
                + "  <event name=\"update_time\" kind=\"subscribed\"/>\n"
                + "</describecomp>";
        }
    }
}
