/*
 * Wraps one public HelpEntry array, which stays null until a caller assigns it.
 */
using System.Windows.Forms;
using AxSHDocVw;
using System.Xml.Serialization;

namespace Help
{
    public class HelpStorage
    {
        public HelpEntry[] storage;
        public HelpStorage()
        {
        }
    }
}
