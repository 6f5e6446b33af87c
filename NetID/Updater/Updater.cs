using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NetID.operations;

namespace NetID.updater
{
	/// <summary>
	/// Started by NetID from its own folder: waits for NetID to end, unpacks newver.zip over
	/// NetID's files, deletes it and starts NetID again.
	/// </summary>
	public class Updater
	{
		[STAThread]
		static void Main()
		{
			string dir=AppDomain.CurrentDomain.BaseDirectory;
			while(Process.GetProcessesByName("NetID").Length>0 || ParentIsNetID())
			{
				Thread.Sleep(500);
			}
			ModulesOperation op=new ModulesOperation();
			op.extractAllFromZipFile(dir+"newver.zip",dir,true,true);
			File.Delete(dir+"newver.zip");
			Process.Start(dir+"NetID.exe");
		}

		/// <summary>
		/// Under Mono NetID's process is named mono: tells whether the NetID that started
		/// this Updater (its parent, read from /proc) still runs
		/// </summary>
		static bool ParentIsNetID()
		{
			try
			{
				string stat=File.ReadAllText("/proc/self/stat");
				string ppid=stat.Substring(stat.LastIndexOf(')')+2).Split(' ')[1];
				return File.ReadAllText("/proc/"+ppid+"/cmdline").Contains("NetID.exe");
			}
			catch
			{
				return false;
			}
		}
	}
}
