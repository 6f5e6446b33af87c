/*
 * Keeps the in-memory list of digital identities and links them to the listener threads that bring
 * service requests and to the dialogs that ask the user. Identities are read from the subfolders
 * of the Data folder under the application base directory, and each is saved again through its own
 * SaveIdentity. Login and register requests are held in lists and shown in a notify window, which
 * runs on a thread of its own, until SendLoginData answers them or they are removed. Stored logins
 * are found by URL or by service name and type, and new logins are saved only after the user
 * agrees. Registration fills a property grid with personal data from the chosen identity.
 * EnterPassword must run before AddNewIdentity, and SetHost must run before SaveLoginData
 * refreshes the host.
 */
using System;
using System.Threading; 
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Web.Services.Configuration;
using System.Security.Cryptography;
using System.Collections;
using NetID.Globalization;
using NetID.listener;
using NetID.authentication;
using NetID.security;
using System.Windows.Forms;
using System.Media;
namespace NetID.identity
{
	/// <summary>
	/// This class gives the functions above the digital identities
	/// </summary>
	public sealed class IdentityManagement
	{
		/// <summary>
		/// Main form that SaveLoginData refreshes after it stores a login; it stays null until
		/// SetHost is called.
		/// </summary>
		private Form1	host = null;
		/// <summary>
		/// Assigned on NotifyThread inside CreateNotifyWnd, so it is null until that thread has
		/// run; every method here that touches the window needs it set.
		/// </summary>
		public	NotifyWindow _NotifyWindow = null;
		public	Thread		 NotifyThread=null;
		/// <summary>
		/// Pending requests whose listener offers the login command; each one shows as a row in the
		/// notify window.
		/// </summary>
		private ArrayList	_LoginRequests=new ArrayList();
		/// <summary>
		/// Pending requests whose listener offers the register command; a listener that offers both
		/// commands sits in this list and in the login list.
		/// </summary>
		private ArrayList	_RegisterRequests=new ArrayList();
		/// <summary>
		/// Identities that loaded or were added in this run; the lookup methods and Count work on
		/// this list only, not on the files on disk.
		/// </summary>
		private ArrayList	_IdentityList;
		/// <summary>
		/// Every request accepted by AddLoginRequestToList, whatever its commands; StopNotifyWnd
		/// closes the sockets in this list as well.
		/// </summary>
		private ArrayList	_Requests=new ArrayList();
		/// <summary>
		/// SHA-512 digest of the password bytes set by EnterPassword; it stays null until that call
		/// and is copied into each identity added afterwards.
		/// </summary>
		private byte[]		PassHash;
		/// <summary>
		/// True while GetRegisterData has its dialogs open; it is cleared on each return from that
		/// method.
		/// </summary>
		bool _locked;
		public bool isLocked
		{
			get{return _locked;}
		}

		public int Count
		{
			get
			{
				return _IdentityList.Count;
			}
		}

		/// <summary>
		/// Set during SaveAllIdentities, so a call that comes in while the loop is still running
		/// returns without saving.
		/// </summary>
		private bool _savingiddata=false;

		/// <summary>
		/// Gate for SaveLoginData; it is cleared when the user ticks the box in the save prompt,
		/// and after that no further prompts appear for this instance.
		/// </summary>
		public bool _allowsaving=true;

		/// <summary>
		/// Constructor method of class
		/// </summary>
		public IdentityManagement()
		{
			_locked=false;
			_IdentityList = new ArrayList();
			// The notify window gets its own thread because CreateNotifyWnd blocks in ShowDialog
			// for as long as the window is open.
			NotifyThread=new Thread(new ThreadStart(CreateNotifyWnd));
			NotifyThread.Start();
		}
		/// <summary>
		/// Shows the page at a non-empty URL in the notify window's browser, which then fills the
		/// whole window, and hides the picture. An empty string switches back to the picture
		/// through HideAdv.
		/// </summary>
		public void ShowAdv(string url)
		{
			if(url!="")
			{
				object empty=null;
				_NotifyWindow.axWebBrowser1.SetBounds(0,0,200,40);
				_NotifyWindow.pictureBox1.Visible=false;
				_NotifyWindow.axWebBrowser1.Visible=true;
				_NotifyWindow.axWebBrowser1.Dock=DockStyle.Fill;
				_NotifyWindow.axWebBrowser1.Navigate(url,ref empty,ref empty,ref empty,ref empty);
			}
			else HideAdv();
		}
		public void HideAdv()
		{
			_NotifyWindow.pictureBox1.Dock=DockStyle.Fill;
			_NotifyWindow.pictureBox1.Visible=true;
			_NotifyWindow.axWebBrowser1.Visible=false;
		}

		/// <summary>
		/// This function save all identiites anad puts it to the data directory
		/// </summary>
		public void SaveAllIdentities()
		{
			// A plain flag check, so a second call made while the loop is running skips the save
			// instead of writing the same files again.
			if(!_savingiddata)
			{
				_savingiddata=true;
				foreach(Identity id in _IdentityList)
				{
					id.SaveIdentity();
				}
				_savingiddata=false;
			}
		}

		/// <summary>
		/// This funciton send login data or register fields for the selected listeners
		/// </summary>
		/// <param name="list"></param>
		/// <param name="command"></param>
		public void SendLoginData(ListenerThread[] list,string command)
		{
			// Sends the command to each listener, then drops that listener only from the list that
			// matches the command. For "login" it leaves the register list alone, and the reverse
			// for "register". It never touches the list of all requests, and it does not hide the
			// window even when both lists end up empty.
			for(int i=0;i<list.Length;i++)
			{
				list[i].SendData(command);
				if(command=="login")
				{
					_LoginRequests.Remove(list[i]);
				}
				if(command=="register")
				{
					_RegisterRequests.Remove(list[i]);
				}
			}
			FillOutNotifyWindowServiceList();
		}


		/// <summary>
		/// This function adds new login request to the list
		/// </summary>
		/// <param name="loginrequest">Listener Object that contains data about service</param>
		public void AddLoginRequestToList(ListenerThread loginrequest)
		{
			// A request is rejected when a pending login request has the same service name. It is
			// queued once for each command it supports, so a listener offering both login and
			// register appears twice in the window.
			if(CheckServiceRequest(loginrequest))
			{
				if(loginrequest.CheckCommandExist("login")==true)
				{
					_LoginRequests.Add(loginrequest);
					FillOutNotifyWindowServiceList();
					ShowNotifyWindow();
				}
				if(loginrequest.CheckCommandExist("register")==true)
				{
					_RegisterRequests.Add(loginrequest);
					FillOutNotifyWindowServiceList();
					ShowNotifyWindow();
				}
				// Only accepted requests are recorded here, which lets StopNotifyWnd close their
				// sockets.
				_Requests.Add(loginrequest);
			}
		}

		/// <summary>
		/// This function Remove the given service request from the login request list
		/// </summary>
		/// <param name="loginrequest"></param>
		public void RemoveLoginRequestFromList(ListenerThread loginrequest)
		{
			// Removing an item that is not in an ArrayList does nothing, so the request can be
			// dropped from all three lists without checking first.
			_LoginRequests.Remove(loginrequest);
			_RegisterRequests.Remove(loginrequest);
			_Requests.Remove(loginrequest);
			FillOutNotifyWindowServiceList();
			// The window is hidden only when no login or register request remains.
			if(_LoginRequests.Count==0 && _RegisterRequests.Count==0) HideNotifyWindow();
		}

		/// <summary>
		/// This function fill up list view with datas from login requests
		/// </summary>
		private void FillOutNotifyWindowServiceList()
		{
			// The list view belongs to the notify window's thread, as a window's messages do on Windows:
			// under Mono a listener thread that fills it while that thread paints crashes libgdiplus.
			if(_NotifyWindow.InvokeRequired && _NotifyWindow.IsHandleCreated)
			{
				_NotifyWindow.BeginInvoke(new MethodInvoker(FillOutNotifyWindowServiceList));
				return;
			}
			// Rebuilds the list from scratch: login requests first, then register requests. Each
			// row keeps its listener in Tag, so a selected row leads back to the request it came
			// from.
			_NotifyWindow.listView1.Items.Clear();
			foreach(ListenerThread lt in _LoginRequests)
			{
				ListViewItem item=new ListViewItem();
				item.Text=lt.ServiceRequest.ServiceName;
				item.Tag=lt;
				_NotifyWindow.listView1.Items.Add(item);
			}
			foreach(ListenerThread lt in _RegisterRequests)
			{
				ListViewItem item=new ListViewItem();
				item.Text=lt.ServiceRequest.ServiceName;
				item.Tag=lt;
				_NotifyWindow.listView1.Items.Add(item);
			}
		}

		/// <summary>
		/// True when no pending login request uses the same service name. The compare is
		/// case-sensitive, and register-only requests are not checked. For example, a second "Mail"
		/// request is refused while "Mail" is still pending, but "mail" is accepted.
		/// </summary>
		private bool CheckServiceRequest(ListenerThread request)
		{
			foreach(ListenerThread lt in _LoginRequests)
			{
				if(lt.ServiceRequest.ServiceName==request.ServiceRequest.ServiceName) return false;
			}
			return true;
		}
		/// <summary>
		/// Runs on NotifyThread. ShowDialog keeps the window's message loop on this thread until
		/// the dialog closes, and the window is hidden and shown through its opacity rather than
		/// closed.
		/// </summary>
		public void CreateNotifyWnd()
		{
			_NotifyWindow=new NotifyWindow();
			_NotifyWindow.host=this;
			_NotifyWindow.ShowDialog();
		}
		/// <summary>
		/// Full opacity makes the window visible again without reopening it, so its thread and
		/// message loop keep running.
		/// </summary>
		public void ShowNotifyWindow()
		{
			_NotifyWindow.Opacity=1;
		}
		public void HideNotifyWindow()
		{
			_NotifyWindow.Opacity=0;
		}
		/// <summary>
		/// Releases the browser control (any error is ignored) and sets DialogResult, which closes
		/// the modal window so that NotifyThread can end; Join waits at most 50 ms for it. Then the
		/// socket of every queued request is closed. The loops run from the last index down so that
		/// each removal leaves the indices still to visit unchanged.
		/// </summary>
		public void StopNotifyWnd()
		{
			try
			{
				_NotifyWindow.axWebBrowser1.Dispose();
				_NotifyWindow.axWebBrowser1=null;
			}
			catch{}

			_NotifyWindow.DialogResult =DialogResult.Cancel;
			NotifyThread.Join(50);
			for(int i=_LoginRequests.Count-1;i > -1;i--)
			{
				ListenerThread lt=(ListenerThread)_LoginRequests[i];
				lt.CloseSocket();
				_LoginRequests.Remove(lt);
				lt=null;
			}
			for(int i=_RegisterRequests.Count-1;i > -1;i--)
			{
				ListenerThread lt=(ListenerThread)_RegisterRequests[i];
				lt.CloseSocket();
				_RegisterRequests.Remove(lt);
				lt=null;
			}
			for(int i=_Requests.Count-1;i > -1;i--)
			{
				ListenerThread lt=(ListenerThread)_Requests[i];
				lt.CloseSocket();
				_Requests.Remove(lt);
				lt=null;
			}
		}
		/// <summary>
		/// This function is necessessary because it gives the host to the object
		/// </summary>
		/// <param name="host">Host object</param>
		public void SetHost(Form1 host)
		{
			this.host=host;
		}
		/// <summary>
		/// This function add the given identity t the list
		/// </summary>
		/// <param name="identity"></param>
		public void AddNewIdentity(Identity identity)
		{
			// Every new identity gets the hash of the password last given to EnterPassword, marked
			// as SHA-512, before it joins the list and is written out by SaveIdentity.
			NetIDStructures.NetIDHashPassword hpass=new NetIDStructures.NetIDHashPassword();
			hpass.HashType=NetIDStructures.HashTypes.SHA512;
			hpass.Hash=PassHash;
			identity.PassHash=hpass;
			_IdentityList.Add(identity);
			identity.SaveIdentity();
		}

		/// <summary>
		/// This function delete all identities from the array list
		/// </summary>
		public void DeleteAllIdentities()
		{
			// Empties only the in-memory list; the identity files in the Data folder are left as
			// they are.
			_IdentityList.Clear();
			System.GC.Collect();
		}

		/// <summary>
		/// This function delete the given identity from the identity array, and delete fromthe hard disk
		/// </summary>
		/// <param name="id"></param>
		/// <returns>false when the folder could not be deleted</returns>
		public bool DeleteIdentity(Identity id)
		{
			try
			{
				// The identity folder is Data\<IdentityName> under the application base directory,
				// deleted recursively. The identity leaves the list only if that deletion
				// succeeds. A failure leaves the identity in the list and returns false.
				Directory.Delete(AppDomain.CurrentDomain.BaseDirectory+"Data\\"+id.IdentityName,true);
				_IdentityList.Remove(id);
				return true;
			}
			catch{}
			return false;
		}
		/// <summary>
		/// Keeps only the SHA-512 digest of the given bytes; AddNewIdentity later stamps that
		/// digest onto new identities.
		/// </summary>
		public void EnterPassword(byte[] password)
		{
			SHA512 sha=new SHA512Managed();
			PassHash=sha.ComputeHash(password);
		}
		/// <summary>
		/// This function load all digital identites from the Data folder
		/// </summary>
		public void LoadIdentities(string password)
		{
			// Looks one level deep: each subfolder of Data is searched for .idt files, and files
			// placed directly in Data are ignored. If Data does not exist, GetDirectories throws
			// DirectoryNotFoundException.
			DirectoryInfo di=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory+"Data\\");
			foreach(DirectoryInfo sdi in di.GetDirectories())
			{
				foreach(FileInfo fi in sdi.GetFiles("*.idt"))
				{
					Identity id=new Identity();
					id.IdentityPath=fi.FullName;
					// A file that does not load with the given password is skipped without any
					// error. The list is not cleared first, so a second call adds the identities
					// again.
					if(id.LoadIdentity(password)) _IdentityList.Add(id);	
					else id=null;
				}
			}
		}

		/// <summary>
		/// This function gives identiy names which are stored in the identiy array and 
		/// </summary>
		/// <returns>string array wich contains names of identity objects</returns>
		public string[] GetIDNames()
		{
			// Returns null rather than an empty array when there are no identities, so callers
			// must check for null.
			if(_IdentityList.Count>0)
			{
				string[] names=new string[_IdentityList.Count];
				int count=0;
				foreach(Identity id in _IdentityList)
				{
					names[count]=id.IdentityName;
					count++;
				}
				return names;
			}
			else return null;
		}
		/// <summary>
		/// This function gives back the identiy object with the given name
		/// </summary>
		/// <param name="name"></param>
		/// <returns>identiy object</returns>
		public Identity GetIDByName(string name)
		{
			// Returns the first identity whose name matches exactly, with case counting, or null
			// when none matches.
			foreach(Identity id in _IdentityList)
			{
				if(id.IdentityName==name)
					return id;
			}
			return null;
		}
		/// <summary>
		/// Gathers the matches from each identity and sorts each identity's whole result by its
		/// first entry. If that entry matches both name and type, ignoring case, the result goes to
		/// the exact list; otherwise it goes to the fallback list. For example, when one identity
		/// returns an entry for "Mail" with type "POP3" and another returns an entry for "Mail2", a
		/// query for "mail" and "pop3" gets only the first identity's result. The fallback list,
		/// possibly empty, is returned only when there are no exact matches, so the result is never
		/// null.
		/// </summary>
		public ArrayList GetLoginDataByServiceProperties(string servicename,string servicetype)
		{
			ArrayList ret=new ArrayList();
			ArrayList ret2=new ArrayList();
			foreach(Identity id in _IdentityList)
			{
				ArrayList al=id.GetLoginDataByServiceProperties(servicename,servicetype);
				if(al.Count>0)
				{
					NetIDStructures.NetIDLoginData logindata=(NetIDStructures.NetIDLoginData)al[0];
					if(logindata.ServiceName.ToLower()==servicename.ToLower() && logindata.ServiceType.ToLower()==servicetype.ToLower())
					{
						CopyArrayList(al,ret);
					}
					else
					{
						CopyArrayList(al,ret2);
					}
				}
			}
			if(ret.Count>0)return ret;
			else return ret2;
		}
		/// <summary>
		/// Stops at the first identity that has any login entry for the service name or URL.
		/// </summary>
		public bool CheckLoginDataFromUrl(string servicename,string url)
		{
			ArrayList logindata=null;
			foreach(Identity id in _IdentityList)
			{
				logindata=id.GetLoginDataByUrl(servicename,url);
				if(logindata!=null && logindata.Count>0)
					return true;
			}
			return false;
		}
		/// <summary>
		/// This function gives back login data for the given url or service name
		/// </summary>
		/// <param name="servicename"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public NetIDStructures.NetIDServerAttribute[] GetLoginDataFromUrl(string servicename,string url)
		{
			// Collects the login entries from all identities. A single entry is used as it is.
			// With several entries the user picks a login name, and a cancelled dialog leaves
			// loginurl null, so the method returns null.
			ArrayList templist=new ArrayList();
			foreach(Identity id in _IdentityList)
			{
				ArrayList logindata=id.GetLoginDataByUrl(servicename,url);
				if(logindata!=null && logindata.Count>0)
				{
					CopyArrayList(logindata,templist);
				}
			}
			if(templist!=null && templist.Count>0)
			{
				NetIDStructures.NetIDLoginURL loginurl=null; 
				string loginname=null;
				byte[] pass=null;
				if(templist.Count==1)
				{
					NetIDStructures.NetIDLoginUrl tmplogin=(NetIDStructures.NetIDLoginUrl)templist[0];
					loginurl=tmplogin.lurl;
					loginname=Encoding.UTF8.GetString(tmplogin.login);
					pass=tmplogin.pass;
				}
				else
				{
					ChooseLoginType clt=new ChooseLoginType();
					clt.comboBox1.Items.Clear();
					for(int i=0;i<templist.Count;i++)
					{
						NetIDStructures.NetIDLoginUrl tmplogin=(NetIDStructures.NetIDLoginUrl)templist[i];
						clt.comboBox1.Items.Add(Encoding.UTF8.GetString(tmplogin.login));
						// The first login name is preselected, so pressing OK without changing the
						// choice takes the first entry.
						if(clt.comboBox1.Items.Count>0)clt.comboBox1.SelectedIndex=0;
					}
					if(clt.ShowDialog()==DialogResult.OK && clt.comboBox1.Text!=null && clt.comboBox1.Text!="")
					{
						// Entries are matched by the login name the user picked; when several
						// entries share that name, the last one in the list wins.
						for(int i=0;i<templist.Count;i++)
						{
							NetIDStructures.NetIDLoginUrl tmplogin=(NetIDStructures.NetIDLoginUrl)templist[i];
							if(Encoding.UTF8.GetString(tmplogin.login)==clt.comboBox1.Text)
							{
								loginurl=tmplogin.lurl;
								loginname=Encoding.UTF8.GetString(tmplogin.login);
								pass=tmplogin.pass;
							}
						}
					}
				}
				ArrayList templist2=new ArrayList();
				if(loginurl!=null)
				{
					// Turns the URL's extra data into attributes for the service. An entry named
					// "username" or "password", ignoring case, carries in its Data the form field
					// name, and it is paired with the chosen login or password. Entries with other
					// names leave RequestedField null and are dropped. For example, an entry with
					// name "Password" and data "pwd" becomes field "pwd" with the stored password
					// bytes as its value.
					for(int i=0;i<loginurl.AdditionalData.Length;i++)
					{
						NetIDStructures.NetIDAdditionalData nad=loginurl.AdditionalData[i];
						NetIDStructures.NetIDServerAttribute nsa=new NetIDStructures.NetIDServerAttribute();
						
						switch(nad.Name.ToLower())
						{
							case "username":
								nsa.RequestedField=Encoding.UTF8.GetString(nad.Data);
								nsa.ReturnField=Encoding.UTF8.GetBytes(loginname);
							break;
							case "password":
								nsa.RequestedField=Encoding.UTF8.GetString(nad.Data);
								nsa.ReturnField=pass;
							break;
						}
						if(nsa.RequestedField!=null && nsa.RequestedField!="")
							templist2.Add(nsa);
					}
					// When no entry maps to an attribute, the code falls through to the null
					// return, the same as when nothing was found.
					if(templist2.Count>0)
					{
					NetIDStructures.NetIDServerAttribute[] ret=new NetIDStructures.NetIDServerAttribute[templist2.Count];
					for(int i=0;i<templist2.Count;i++)
					{
						ret[i]=(NetIDStructures.NetIDServerAttribute)templist2[i];
					}
					return ret;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Appends the items to dest in order without clearing it, so several results can be
		/// gathered into one list.
		/// </summary>
		private void CopyArrayList(ArrayList source,ArrayList dest)
		{
			for(int i=0;i<source.Count;i++)
			{
				dest.Add(source[i]);
			}
		}

		/// <summary>
		/// This function save login data for non registered services
		/// </summary>
		/// <param name="req"></param>
		public bool SaveLoginData(NetIDStructures.NetIDAttribute[] req)
		{
			// Saves only when the request carries servicename, username and password fields and no
			// identity already holds that exact combination. It returns true only when a login was
			// actually stored. With no identities, or when the user declines, nothing is saved and
			// it returns false.
			if(_allowsaving)
			{
			string servicename=GetValueByName(req,"servicename");
			string username=GetValueByName(req,"username");
			string password=GetValueByName(req,"password");
			if(servicename!=null && username!=null && password!=null && CheckLoginDataExist(servicename,username,password)==false)
			{
				SavingDataRequest sdr=new SavingDataRequest();
				sdr.servicename.Text=servicename;
				if(sdr.ShowDialog()==DialogResult.OK )
				{
					// Ticking the box stops all later prompts, and it still saves the login that
					// is being confirmed now.
					if(sdr.checkBox1.Checked)_allowsaving=false;
					// With several identities the user chooses which one receives the login; with
					// exactly one identity it is used without asking.
					if(_IdentityList.Count>1)
					{
						ChooseIdentity ci=new ChooseIdentity();
						ci.idlist.Items.Clear();
						foreach(Identity id in _IdentityList)
						{
							ci.idlist.Items.Add(id.IdentityName);
						}
						if(ci.idlist.Items.Count>0)
						{
							ci.idlist.SelectedIndex=0;
							if(ci.ShowDialog()==DialogResult.OK)
							{
								Identity id=GetIDByName(ci.idlist.Text);
								NetIDStructures.NetIDLoginData logindata=FillOutLoginData(req);
								// Login and Password are not null here, because the username and
								// password fields were checked above, and FillOutLoginData always
								// fills both from them.
								if(logindata.ServiceName!=null && logindata.ServiceName!="" && logindata.Login.Length>0 && logindata.Password.Length>0)
								{
									if(logindata.ServiceType==null || logindata.ServiceType=="")logindata.ServiceType="other";
									id.AddLoginData(logindata);
									id.SaveIdentity();
									// Needs SetHost to have been called, because host is null
									// before that.
									host.FillOutIdData();
									return true;
								}
							}
						}
					}
					else if(_IdentityList.Count==1)
					{
						Identity id=(Identity)_IdentityList[0];
						NetIDStructures.NetIDLoginData logindata=FillOutLoginData(req);
						if(logindata.ServiceName!=null && logindata.ServiceName!="" && logindata.ServiceType!=null && logindata.ServiceType!="" && logindata.Login.Length>0 && logindata.Password.Length>0)
						{
							id.AddLoginData(logindata);
							id.SaveIdentity();
							host.FillOutIdData();
							return true;
						}
					}
				}
			}
			}
			return false;
		}

		/// <summary>
		/// This function fill out the login data correctly for the identity
		/// </summary>
		/// <param name="req"></param>
		/// <returns></returns>
		public NetIDStructures.NetIDLoginData FillOutLoginData(NetIDStructures.NetIDAttribute[] req)
		{
			// Copies the values of known field names into a login record. Names are matched
			// exactly with case counting, other names are ignored, and a repeated name keeps its
			// last value. Username and password are stored as UTF-8 bytes. A missing or empty
			// service type becomes "WWW".
			NetIDStructures.NetIDLoginData ld=new NetIDStructures.NetIDLoginData();
			for(int i=0;i<req.Length;i++)
			{
				switch(req[i].RequestedField)
				{
					case "servicename":ld.ServiceName=req[i].ReturnField;
						break;
					case "servicetype":ld.ServiceType=req[i].ReturnField;
						break;
					case "username":ld.Login=Encoding.UTF8.GetBytes(req[i].ReturnField);
						break;
					case "password":ld.Password=Encoding.UTF8.GetBytes(req[i].ReturnField);
						break;
					case "description":ld.ServiceDescription=req[i].ReturnField;
						break;
				}
				if(ld.ServiceType==null || ld.ServiceType=="")ld.ServiceType="WWW";
			}
			return ld;
		}
		/// <summary>
		/// True as soon as any identity reports the same service, login and password.
		/// </summary>
		public bool CheckLoginDataExist(string servicename,string login,string password)
		{
			foreach(Identity id in _IdentityList)
			{
				if(id.CheckLoginDataExist(servicename,login,password))
					return true;
			}
			return false;
		}
		/// <summary>
		/// This function get a value by name from array the name attribute is a string and the return type is string too.
		/// </summary>
		/// <param name="req"></param>
		/// <param name="searchfield"></param>
		/// <returns></returns>
		public string GetValueByName(NetIDStructures.NetIDAttribute[] req,string searchfield)
		{
			// Returns the value of the first field whose name matches exactly, with case counting,
			// or null when there is no such field.
			if(req.Length>0)
			{
				for(int i=0;i<req.Length;i++)
				{
					if(req[i].RequestedField==searchfield)
						return req[i].ReturnField;
				}
			}
			return null;
		}
		/// <summary>
		/// This function get personal datas associted to the service
		/// </summary>
		/// <param name="requestedfields"></param>
		/// <param name="servicename"></param>
		/// <returns></returns>
		public NetIDStructures.ReturnValues GetRegisterData(NetIDStructures.NetIDAttribute[] requestedfields,string servicename)
		{
			// Set before any dialog opens, so that isLocked reports true while the user is
			// choosing identities and fields.
			_locked=true;
			RegisterChooseIdentity rci=new RegisterChooseIdentity();
			rci.idmanagement=this;
			rci.servicename.Text=servicename;
			rci.FillOutIdNames();
			
			// Only an OK with a name that matches a loaded identity goes on; a cancel or an
			// unknown name falls through to the null return.
			if(rci.ShowDialog()==DialogResult.OK)
			{
				Identity id=GetIDByName(rci.idnames.Text);
				if(id!=null)
				{
					RegisterAcceptFields raf=new RegisterAcceptFields();
					NetIDStructures.NetIDPersonalData Pdata=id.GetPersonalData();
					ArrayList _properties=new ArrayList();
					ArrayList _specialproperties=new ArrayList();
					// Builds one grid row for each requested field. Field names are compared in
					// lower case. Known personal fields get a localized row name and are prefilled
					// from the identity's data. Password and publickey rows are never shown, and
					// their values are produced after the dialog. Privatedata is dropped
					// completely. Any other field becomes an empty row named by its raw field
					// name, in a separate category.
					for(int i=0;i<requestedfields.Length;i++)
					{
						Flobbster.Windows.Forms.PropertySpec ps=null;
						switch(requestedfields[i].RequestedField.ToLower())
						{
							case "privatedata":
								continue;
							case "password":
								//Continue through we don't have to show the password
								_specialproperties.Add(requestedfields[i]);
								continue;
							case "publickey":
								_specialproperties.Add(requestedfields[i]);
								continue;
							case "username":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Username"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								// The username row takes the identity's default login when it has
								// one, or else its first e-mail address; when neither exists it
								// stays blank.
								if(Pdata.DefaultLogin!=null && Pdata.DefaultLogin!="")
								{
									raf.proptable[NetIDResourceManager.GetString("_Text_Username")]=Pdata.DefaultLogin;
								}
								else if(Pdata.emails.Length>0)
								{
									raf.proptable[NetIDResourceManager.GetString("_Text_Username")]=Pdata.emails[0];
								}
								_properties.Add(ps);
								break;
							case "zip":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_ZipCode"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_ZipCode")]=Pdata.Zipcode;
								_properties.Add(ps);
								break;
							case "region":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Region"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_Region")]=Pdata.Region;
								_properties.Add(ps);
								break;
							case "firstname":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_FirstName"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_FirstName")]=Pdata.FirstName;
								_properties.Add(ps);
								break;
							case "lastname":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_LastName"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_LastName")]=Pdata.LastName;
								_properties.Add(ps);
								break;
							case "country":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Country"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_Country")]=Pdata.Country;
								_properties.Add(ps);
								break;
							case "city":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_City"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_City")]=Pdata.City;
								_properties.Add(ps);
								break;
							case "street":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Street"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								raf.proptable[NetIDResourceManager.GetString("_Text_Street")]=Pdata.Street;
								_properties.Add(ps);
								break;
							case "email":
								ps=null;
								// When the identity has addresses, the row gets a drop-down
								// converter fed from a static list set here, so the user can pick
								// any stored address; the first address is preselected.
								if(Pdata.emails.Length>0)
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Email"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"),null,null,"",typeof(EmailsConverter));
									emailsenum._emails=Pdata.emails;
									raf.proptable.Properties.Add(ps);
									raf.proptable[NetIDResourceManager.GetString("_Text_Email")]=Pdata.emails[0];
								}
								else
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Email"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
									raf.proptable.Properties.Add(ps);
								}
								_properties.Add(ps);
								break;
							case "birthdate":
								ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Birthdate"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
								raf.proptable.Properties.Add(ps);
								// Shows only the first ten characters of the stored birth date; a
								// stored string shorter than ten characters makes Substring throw
								// ArgumentOutOfRangeException.
								raf.proptable[NetIDResourceManager.GetString("_Text_Birthdate")]=Pdata.DateOfBirth.Substring(0,10);
								_properties.Add(ps);
								break;
							case "phone":
								if(Pdata.Phones.Length>0)
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Phone"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"),null,null,"",typeof(PhonesConverter));
									phonesenum._phones=Pdata.Phones;
									raf.proptable.Properties.Add(ps);
									raf.proptable[NetIDResourceManager.GetString("_Text_Phone")]=Pdata.Phones[0];
								}
								else
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Phone"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
									raf.proptable.Properties.Add(ps);
								}
								_properties.Add(ps);
								break;
							case "mobile":
								if(Pdata.Mobiles.Length>0)
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Mobile"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"),null,null,"",typeof(MobilesConverter));
									mobilesenum._mobiles=Pdata.Mobiles;
									raf.proptable.Properties.Add(ps);
									raf.proptable[NetIDResourceManager.GetString("_Text_Mobile")]=Pdata.Mobiles[0];
								}
								else
								{
									ps=new Flobbster.Windows.Forms.PropertySpec(NetIDResourceManager.GetString("_Text_Mobile"),typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo"));
									raf.proptable.Properties.Add(ps);
								}
								_properties.Add(ps);
								break;
							default:
								ps=new Flobbster.Windows.Forms.PropertySpec(requestedfields[i].RequestedField,typeof(System.String),NetIDResourceManager.GetString("_Text_ServiceRequestedData"));
								raf.proptable.Properties.Add(ps);
								_properties.Add(ps);
								break;
						}
					}
					raf.propertyGrid1.SelectedObject=raf.proptable;
					
					if(raf.ShowDialog()==DialogResult.OK)
					{
						ArrayList returns=new ArrayList();
						// Maps each shown row back to its request by comparing the row name with
						// the same localized strings. The reply attribute is named after the
						// ReturnField of the matching request, so the service gets its values
						// under the names it gave.
						for(int i=0;i<_properties.Count;i++)
						{
							NetIDStructures.ReturnAttribute ra=new NetIDStructures.ReturnAttribute();
							Flobbster.Windows.Forms.PropertySpec ps=(Flobbster.Windows.Forms.PropertySpec)_properties[i];
							if(ps.Name==NetIDResourceManager.GetString("_Text_Username"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"username");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_FirstName"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"firstname");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_LastName"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"lastname");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Country"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"country");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_City"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"city");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Street"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"street");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Email"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"email");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Birthdate"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"birthdate");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_ZipCode"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"zip");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Region"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"region");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Phone"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"phone");
							}
							else if(ps.Name==NetIDResourceManager.GetString("_Text_Mobile"))
							{
								ra.Name=FindReturnFieldName(requestedfields,"mobile");
							}
							else
							{
								// For unknown fields the grid name is the raw request field.
								ra.Name=FindReturnFieldName(requestedfields,ps.Name.ToLower());
							}
							// Rows whose request cannot be found again get a null name and are
							// left out of the reply.
							if(ra.Name!=null && ra.Name!="")
							{
								// An untouched blank row yields an empty value.
								ra.Value=Encoding.UTF8.GetBytes((string) raf.proptable[ps.Name] ?? "");
								returns.Add(ra);
							}
							
						}
						// Password and public key values come from the chosen identity and are
						// named by the request's ReturnField. Each one of these requests adds one
						// attribute.
						for(int i=0;i<_specialproperties.Count;i++)
						{
							NetIDStructures.NetIDAttribute nat=(NetIDStructures.NetIDAttribute)_specialproperties[i];
							NetIDStructures.ReturnAttribute ra=new NetIDStructures.ReturnAttribute();
							if(nat.RequestedField.ToLower()=="password")
							{
								ra.Name=nat.ReturnField;
								ra.Value=Encoding.UTF8.GetBytes(id.GeneratePassword());
							}
							if(nat.RequestedField.ToLower()=="publickey")
							{
								ra.Name=nat.ReturnField;
								ra.Value=Encoding.UTF8.GetBytes(id.GetPublicKey());
							}
							returns.Add(ra);
						}
						// The reply lists the grid fields first, in request order, followed by the
						// password and public key attributes.
						NetIDStructures.ReturnValues rv=new NetIDStructures.ReturnValues();
						rv.Attributes=new NetIDStructures.ReturnAttribute[returns.Count];
						for(int i=0;i<returns.Count;i++)
						{
							rv.Attributes[i]=(NetIDStructures.ReturnAttribute)returns[i];
						}
						_locked=false;
						return rv;
						
					}
					else
					{
						// On cancel the grid and dialog are released and a collection is forced,
						// so the personal data loaded into them is let go before returning null.
						raf.propertyGrid1.SelectedObjects=null;
						raf.propertyGrid1=null;
						raf.Dispose();
						raf=null;
						_properties.Clear();
						System.GC.Collect();
						GC.WaitForPendingFinalizers();
				}
				}
			}
			_locked=false;
			return null;
			
		}

		/// <summary>
		/// Returns the ReturnField of the first request whose lower-cased field name equals the
		/// given name, or null. The given name must already be in lower case, since only the
		/// request side is lowered.
		/// </summary>
		private string FindReturnFieldName(NetIDStructures.NetIDAttribute[] requestedfields,string inputfieldname)
		{
			for(int i=0;i<requestedfields.Length;i++)
			{
				if(requestedfields[i].RequestedField.ToLower()==inputfieldname)
				{
					return requestedfields[i].ReturnField;
				}
			}
			return null;
		}
		/// <summary>
		/// Indexer for getting identity object
		/// </summary>
		public Identity this[int pos]
		{
			get
			{
				// An index outside the list makes ArrayList throw ArgumentOutOfRangeException.
				return (Identity)_IdentityList[pos];
			}
			// Assignments through the indexer are ignored; identities are added only through
			// AddNewIdentity and LoadIdentities.
			set
			{
			}
		}
	}
}
