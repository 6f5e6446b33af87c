/*
 * Keeps a list of timed advertisement slots, each a field id with a start time and a length in
 * days, saved as XML in the adv folder. StartAdvProcess runs a lowest-priority thread that calls
 * the service's CheckError with the MAC address and then CheckAdvActivity, forcing a refresh when
 * CheckError returns true. A refresh downloads each returned slot as a zip and replaces its
 * extracted folder. It also updates or adds the list entry, passes the start pages of fields 1 and
 * 2 to the host form, and saves the list. Saved entries are only in the list after LoadAdvList has
 * run.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using NetID.advservice;
using NetID.support;
using System.Xml.Serialization;
using System.Threading;
using System.Windows.Forms;


namespace NetID.operations
{
	public class AdvOperation
	{
		/// <summary>
		/// Must be set before a refresh returns field 1 or 2, and its show methods are called from
		/// the worker thread.
		/// </summary>
		public Form1 host;
		ArrayList advlist;
		string macaddress;

		public AdvOperation()
		{
			advlist=new ArrayList();
			GetInfo info=new GetInfo();
			macaddress=info.GetMACAddress();
		}
		public void LoadAdvList()
		{
			advlist.Clear();
			FileStream stream=null;
			try
			{
				stream=new FileStream(AppDomain.CurrentDomain.BaseDirectory+"adv\\settings.dsc",FileMode.Open);
				XmlSerializer x = new XmlSerializer(typeof(AdvNum));
				AdvNum settings=(AdvNum)x.Deserialize(stream);
				// Only the first num events are copied. A missing file or unreadable XML leaves
				// the list empty, because the catch only closes the stream.
				int count=settings.num;
				if(count>0)
				{
					for(int i=0;i<count;i++)
					{
						advlist.Add(settings.events[i]);
					}
				}
				stream.Close();
			}
			catch
			{
				if (stream!=null)
				{
					stream.Close();
				}
			}
		}
		public void SaveAdvList()
		{
			XmlSerializer s = new XmlSerializer(typeof(AdvNum));
			
			TextWriter w= new StreamWriter(AppDomain.CurrentDomain.BaseDirectory+"adv\\settings.dsc");
			AdvNum settings=new AdvNum();
			// num is written next to the array so that LoadAdvList knows how many events to read
			// back.
			settings.num=advlist.Count;
			settings.events=new Advertise[settings.num];
			for(int i=0;i<advlist.Count;i++)
			{
				settings.events[i]=(Advertise)advlist[i];
			}
			s.Serialize(w,settings);
			w.Close();
		}
		private void CheckAdvActivity(bool force)
		{
			// skip stays true unless some entry is active now, so without force the service is
			// contacted only when no slot is live. For example, a start at noon with period 7 ends
			// seven days later at noon, and both bounds count as active.
			bool skip=true;
			DateTime now=DateTime.Now;
			
			if (!force)
			{
				for(int i=0;i<advlist.Count;i++)
				{
					Advertise ad=(Advertise)advlist[i];
					DateTime end=ad.StartingTime.Add(new TimeSpan(ad.period,0,0,0));
					if ((now>=ad.StartingTime) && (now<=end))
					{
						skip=false;
					}
				}
			}
			
			if ((force) || (skip))
			{
				NetID.advservice.adservice myservice=null;
				try
				{
					myservice=new NetID.advservice.adservice();
					// The parent culture's name is sent, so "en-US" becomes "en".
					string language=CultureInfo.CurrentCulture.Parent.ToString();
					AdvStorage[] storages=myservice.CheckAdv(language,now,macaddress);
					if (storages!=null)
					{
						for (int i=0;i<storages.Length;i++)
						{
							NetID.advservice.AdvStorage storage=storages[i];
							// A matching entry is updated in place rather than added again, which
							// keeps one entry per field id.
							Advertise ad=GetAdvertise(storage.fieldid);
							if (ad==null)
							{
								ad=new Advertise();
								ad.FieldId=storage.fieldid;
								ad.StartingTime=storage.startingtime;
								ad.period=storage.period;
								advlist.Add(ad);
							}
							else
							{
                                    ad.StartingTime=storage.startingtime;
									ad.period=storage.period;
							}
							// The payload goes to <id>.zip and the old adv\<id> folder is removed.
							// The archive is unpacked there and then deleted, so the folder holds
							// only the latest content.
							FileStream stream=new FileStream(AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId+".zip",FileMode.Create);
							stream.Write(storage.data,0,storage.data.Length);
							stream.Close();
							if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId))
							{
								Directory.Delete(AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId,true);
							}
							ModulesOperation op=new ModulesOperation();
							op.extractAllFromZipFile(AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId+".zip",AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId,true,true);
							File.Delete(AppDomain.CurrentDomain.BaseDirectory+"adv\\"+ad.FieldId+".zip");
							op=null;
							// GetAdvUrl gives an empty string if the received start time is still
							// in the future.
							if (ad.FieldId==1)
							{
								host.ShowAdv(GetAdvUrl(1));
							}
							if (ad.FieldId==2)
							{
								host.ShowAdv2(GetAdvUrl(2));
							}
						}
					}
					
				}
				catch
				{
				}
				finally
				{
					myservice.Dispose();
					myservice=null;
					// The list is saved even when a later slot failed, so entries changed before
					// the failure persist.
					SaveAdvList();
				}
			}
		}
		private Advertise GetAdvertise(int id)
		{
			for (int i=0;i<advlist.Count;i++)
			{
				Advertise adv=(Advertise)advlist[i];
				if (adv.FieldId==id)
				{
					return adv;
				}
			}
			return null;
		}
		/// <summary>
		/// Returns adv\&lt;id&gt;\start.htm under the application directory only when the id is
		/// known and now falls inside its window, and an empty string otherwise.
		/// </summary>
		public string GetAdvUrl(int id)
		{
			DateTime now=DateTime.Now;
			Advertise ad=GetAdvertise(id);
			if (ad!=null)
			{
				DateTime end=ad.StartingTime.Add(new TimeSpan(ad.period,0,0,0));
				if ((now>=ad.StartingTime) && (now<=end))
				{
					return AppDomain.CurrentDomain.BaseDirectory+"adv\\"+id.ToString()+"\\start.htm";
				}
			}
			return "";
		}
		private void AdvProcess()
		{
			NetID.advservice.adservice myservice=null;
			try
			{
				myservice=new NetID.advservice.adservice();
				
					// The instance is disposed before CheckAdvActivity, which creates its own
					// service object.
					if(myservice.CheckError(macaddress,"10"))
					{
						myservice.Dispose();
						myservice=null;
						CheckAdvActivity(true);
					}
					else
					{
						myservice.Dispose();
						myservice=null;
						CheckAdvActivity(false);
					}
				
				
			}
			catch
			{
				if (myservice!=null)
				{
					myservice.Dispose();
					myservice=null;
				}
			}
		}
		public void StartAdvProcess()
		{
			Thread thd=new Thread(new ThreadStart(AdvProcess));
			thd.Priority=ThreadPriority.Lowest;
			thd.Start();
		}
	}
	/// <summary>
	/// XmlSerializer reads and writes these public fields, and period is a day count added to
	/// StartingTime.
	/// </summary>
	public class Advertise
	{
		public int FieldId;
		public DateTime StartingTime;
		public int period;
	}
	public class AdvNum
	{
		public int num;
		public Advertise[] events;
	}
}
