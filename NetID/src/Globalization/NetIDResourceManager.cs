/*
 * Looks up a localized string by name in the NetID.NetIDstrings resources of the running assembly
 * for the current UI culture, building a new ResourceManager on every call.
 */
using System.Text;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;

namespace NetID.Globalization
{
    public class NetIDResourceManager
    {
        public NetIDResourceManager()
        { }

        public static string GetString(string name)
        {
            ResourceManager rm = new ResourceManager("NetID.NetIDstrings",
                                           Assembly.GetExecutingAssembly());

            return rm.GetString(name, CultureInfo.CurrentUICulture);
        }
    }
}
