/*
 * Holds five public string fields with no logic; callers set each field directly after calling the
 * empty constructor.
 */
using System;
using System.Windows.Forms;
using System.IO;
using AxSHDocVw;
using System.Xml.Serialization;

namespace Help 
{	
    public class HelpEntry
    {
        public string id ;
        public string Text ;
        public string Index ;
        public string File;
        public string parent;

        public HelpEntry()
        {
        }
    }
}
