using System;
using System.IO;
using System.Xml.Serialization;
using Help;

namespace HelpExample
{
    /// <summary>
    /// Reads a help table of contents (default: toc.xml beside the program) and prints its entries.
    /// </summary>
    class HelpExample
    {
        static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "toc.xml";
            XmlSerializer ser = new XmlSerializer(typeof(HelpStorage));
            HelpStorage toc;
            using (StreamReader reader = new StreamReader(file))
                toc = (HelpStorage)ser.Deserialize(reader);
            foreach (HelpEntry entry in toc.storage)
                Console.WriteLine("{0}\tparent {1}\t{2}\t{3}", entry.id, entry.parent, entry.Text, entry.File);
        }
    }
}
