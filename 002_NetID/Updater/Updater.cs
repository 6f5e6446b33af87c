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
			while(Process.GetProcessesByName("NetID").Length>0)
			{
				Thread.Sleep(500);
			}
			ModulesOperation op=new ModulesOperation();
			op.extractAllFromZipFile(dir+"newver.zip",dir,true,true);
			File.Delete(dir+"newver.zip");
			Process.Start(dir+"NetID.exe");
		}
	}
}
