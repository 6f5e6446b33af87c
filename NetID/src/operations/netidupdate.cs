/*
 * On a lowest-priority thread, asks the updater service whether an update is available and stores
 * the downloaded bytes as newver.zip in the application directory. If that file already exists, it
 * instead shows the Update dialog, and on OK it starts Updater.exe and closes the host form. A
 * failed write deletes the partial file so that a later call downloads again.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using NetID.netidwebupdater;
using System.Diagnostics;

namespace NetID.operations
{
	public class netidupdate
	{
		public Form1 host=null;
		public netidupdate()
		{
		}
		public void StartUpdate()
		{
			Thread thd=new Thread(new ThreadStart(GetUpdate));
			thd.Priority=ThreadPriority.Lowest;
			thd.Start();
		}
		public void GetUpdate()
		{
			string dir=AppDomain.CurrentDomain.BaseDirectory;
			try
			{
				if (!File.Exists(dir+"newver.zip"))
				{
                    
					NetIDUpdater update=new NetIDUpdater();
					if (update.CheckUpdateAvailable(1021))
					{
						byte[] data=update.GetUpdate(1021);
						if (data!=null)
						{
							FileStream stream=null;
							try
							{
								stream=new FileStream(dir+"newver.zip",FileMode.Create,FileAccess.ReadWrite,FileShare.None);
								stream.Write(data,0,data.Length);
								stream.Close();
							}
							catch
							{
								if (stream!=null) stream.Close();
								File.Delete(dir+"newver.zip");
							}
						}
					}
				}
				else
				{
					Update upddlg=new Update();
					if(upddlg.ShowDialog()==DialogResult.OK)
					{
						Process.Start(dir+"Updater.exe");
						host.MyClose();
					}
				}
			}
			catch
			{
			}
		}
	}
}
