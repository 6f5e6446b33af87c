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
		public Form1 host1;
		ArrayList advlist;
		string macaddress;
		string sss;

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
				AdvNum shad=(AdvNum)x.Deserialize(stream);
				int count=shad.num;
				if(count>0)
				{
					for(int i=0;i<count;i++)
					{
						Advertise ad=shad.events[i];
						advlist.Add(ad);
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
			AdvNum shad=new AdvNum();
			shad.num=advlist.Count;
			shad.events=new Advertise[shad.num];
			for(int i=0;i<advlist.Count;i++)
			{
				Advertise ad=(Advertise)advlist[i];
				shad.events[i]=ad;
			}
			s.Serialize(w,shad);
			w.Close();
		}
		private void CheckAdvActivity(bool force)
		{
			bool skip=true;
			DateTime now=DateTime.Now;
			
			if (!force)
			{
				for(int i=0;i<advlist.Count;i++)
				{
					Advertise ad=(Advertise)advlist[i];
					DateTime dd=ad.StartingTime;
					TimeSpan ttt=new TimeSpan(ad.period,0,0,0);
					DateTime ddd=dd.Add(ttt);
					if ((now>=ad.StartingTime) && (now<=ddd))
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
					sss=CultureInfo.CurrentCulture.Parent.ToString();
					AdvStorage[] storages=myservice.CheckAdv(CultureInfo.CurrentCulture.Parent.ToString(),now,macaddress);
					if (storages!=null)
					{
						for (int i=0;i<storages.Length;i++)
						{
							NetID.advservice.AdvStorage storage=storages[i];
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
							if (ad.FieldId==1)
							{
								host1.ShowAdv(GetAdvUrl(1));
							}
							if (ad.FieldId==2)
							{
								host1.ShowAdv2(GetAdvUrl(2));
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
		public string GetAdvUrl(int id)
		{
			DateTime now=DateTime.Now;
			Advertise ad=GetAdvertise(id);
			if (ad!=null)
			{
				DateTime dd=ad.StartingTime;
				TimeSpan ttt=new TimeSpan(ad.period,0,0,0);
				DateTime ddd=dd.Add(ttt);
				if ((now>=ad.StartingTime) && (now<=ddd))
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
