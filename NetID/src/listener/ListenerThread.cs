/*
 * Serves one accepted socket connection on its own thread. It reads XML transport messages that
 * end with an </EOT> marker and unwraps each into a server command, decrypting it first when an
 * envelope is present. It then dispatches on the command name and writes back either a serialized
 * reply or a short OK/ERR text, each followed by </EOT>; serialized replies are encrypted once a
 * peer key is known. A getpublickey exchange stores the peer's key and crypt methods, which later
 * decryption and reply encryption depend on. Login requests register this instance with identity
 * management, and the public SendData(string) builds their answer from the ServiceRequest,
 * logincommand and loginurl fields set earlier. The loop ends when a read or a handler returns
 * false, after which the socket is closed and the instance is removed from the login request list.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Threading;
using NetIDStructures;
using System.Security.Cryptography;
using NetID.server;
using NetID.identity;
using System.Windows.Forms;
using System.Xml.Schema;

namespace NetID.listener
{
	public class ListenerThread
	{
		/// <summary>
		/// _PublicKey is sent to the peer in the getpublickey reply, and _PrivateKey decrypts
		/// incoming envelopes and signs outgoing data. Neither constructor sets them, so they must
		/// be assigned from outside before an encrypted exchange.
		/// </summary>
		public string _PublicKey;
		public string _PrivateKey;
		/// <summary>
		/// The peer's key and crypt methods are set only by GetPublicKey. While the key is null or
		/// empty, replies go out unencrypted and encrypted requests decrypt to null.
		/// </summary>
		private string _ServerPublicKey;
		private AsymCryptMethod _ServerAsymetricCryptMethod;
		private CryptMethod _ServerSymetricCryptMethod;

		/// <summary>
		/// Names of pending commands for this connection, queried by CheckCommandExist.
		/// PrepareLogin and LoginFromUrl add "login", and nothing in this class removes entries.
		/// </summary>
		public ArrayList commandsList;
		/// <summary>
		/// Request built by PrepareLogin or LoginFromUrl and read back by SendData(string) when the
		/// login answer is produced.
		/// </summary>
		public NetIDServiceRequest ServiceRequest;
		public bool isactive;
		/// <summary>
		/// A non-null value marks a URL-based login, so SendData(string) answers from loginurl
		/// instead of running Login.
		/// </summary>
		NetIDServerCommand logincommand;
		/// <summary>
		/// These hold the credentials from the last successful savelogindata. SaveLoginUrl uses
		/// them once to pick among several identities of the same service and clears them when they
		/// match.
		/// </summary>
		string savedlogin;
		string savedpassword;
		string savedservicename;
		string loginurl;
		

		private IdentityManagement _idmanagement=null;

		/// <summary>
		/// Reference of working socket
		/// </summary>
		public System.Net.Sockets.Socket _worksocket=null;

		/// <summary>
		/// Identity chosen by the last successful Login. The additional-data commands work on it
		/// and answer ERR or none while it is null.
		/// </summary>
		private NetIDLoginData _loggedindata=null;

		/// <summary>
		/// Construktor
		/// </summary>
		public ListenerThread()
		{
		}

		/// <summary>
		/// Construktor with parameters
		/// </summary>
		/// <param name="idmanagement">Reference of identitymanagement</param>
		/// <param name="socket">Reference of the working socket</param>
		public ListenerThread(IdentityManagement idmanagement,System.Net.Sockets.Socket socket)
		{
			// Only this constructor prepares a usable instance; the parameterless one leaves
			// commandsList null and the socket unset.
			_idmanagement=idmanagement;
			_worksocket=socket;

			isactive=true;
			commandsList=new ArrayList();
			logincommand=null;
			savedlogin=null;
			savedpassword=null;
			savedservicename=null;
			loginurl=null;
		}

		/// <summary>
		/// Closing the working socket
		/// </summary>
		public void CloseSocket()
		{
			// Errors from Close, including a null socket on a second call, are swallowed so that
			// isactive always ends up false.
			try
			{
				_worksocket.Close();
				_worksocket=null;
			}
			catch
			{
			}
			isactive=false;
		}

		/// <summary>
		/// The thread starter procedure
		/// </summary>
		public void StartReceiving()
		{
			// Each call starts a new thread running PerformTask. The thread object is not kept, so
			// callers get no handle to join or stop it.
			Thread rec;
			ThreadStart threadStart=new ThreadStart(PerformTask);

			rec=new Thread(threadStart);
			rec.Start();
		}

		/// <summary>
		/// Reads bytes from the working socket
		/// </summary>
		private bool ReadData()
		{
			// Collects one message into bigbuffer chunk by chunk, up to 1023 bytes per Receive,
			// then parses and runs it. It returns false on a closed connection (Receive returns
			// 0), on any socket, parse or handler exception, or when the handler asks to stop;
			// PerformTask uses that to end the session.
			byte[] byteBuffer=new byte[1023];
			byte[] bigbuffer=null;
			int bytecounter=0,reccounter;
			string strReceivedData;
			bool end=false;

			try
			{
				do
				{
					reccounter=_worksocket.Receive(byteBuffer, byteBuffer.Length,0);
					if(reccounter==0) return false;

					// Each chunk grows bigbuffer by allocating the old length plus reccounter and
					// copying both parts into it.
					if(bigbuffer==null)
					{
						bigbuffer=new byte[reccounter];
						for(int i=0;i<bigbuffer.Length;i++)
						{
							bigbuffer[i]=byteBuffer[i];
						}
					}
					else
					{
						byte[] tempbuffer=bigbuffer;
						bigbuffer=new byte[tempbuffer.Length + reccounter];
						
						tempbuffer.CopyTo(bigbuffer,0);
				
						for(int i=0;i<reccounter;i++)
						{
							bigbuffer[tempbuffer.Length+i]=byteBuffer[i];
						}
					}

					// the end marker may straddle two chunks: look for it from 6 bytes before this chunk (ASCII keeps one char a byte)
					int from=Math.Max(0,bigbuffer.Length-reccounter-6);
					strReceivedData=System.Text.Encoding.ASCII.GetString(bigbuffer,from,bigbuffer.Length-from);
					int eot=strReceivedData.IndexOf("</EOT>");
					if(eot>-1)
					{
						end=true;
						// Trimming to from+eot keeps exactly the bytes before the marker and drops
						// anything after it. For example, with 1010 bytes buffered and a 10-byte
						// last chunk, from is 994; if the marker sits at offset 8 of the decoded
						// window, the buffer is cut to 1002 bytes.
						System.Array.Resize(ref bigbuffer,from+eot);
					}

					// The limit counts received bytes. Once 10,240,000 bytes arrive without a
					// marker the loop stops anyway, and the partial data is still parsed.
					bytecounter=bytecounter+reccounter;

				}while(!end && (bytecounter)<10240000);

				try
				{
					// One message yields one command, and PerformTask calls ReadData again for the
					// next message. Any exception from parsing or handling is caught below and
					// ends the session.
					NetIDServerCommand comm=ParseRequest(bigbuffer);

					if(this.PerformRequest(comm))
						return true;
					else
						return false;
				}
				catch
				{
					return false;
				}
			}
			catch
			{
				return false;
			}

		}

		/// <summary>
		/// Main thread procedure
		/// </summary>
		private void PerformTask()
		{
			// Handles one request per iteration until ReadData reports false; only then are the
			// socket closed and this instance unregistered.
			while(ReadData()){}

			this.CloseSocket();

			this._idmanagement.RemoveLoginRequestFromList(this);
		}

		/// <summary>
		/// Identifying the command and performing the request
		/// </summary>
		/// <param name="command">The request command</param>
		/// <returns>False if the communication close requested</returns>
		private bool PerformRequest(NetIDServerCommand command)
		{
			// Names compare case-insensitively through ToLower, and a null Command throws here,
			// which ReadData turns into false. Shutdown, unknown names and failures of
			// checkdomain, login, getloginfromurl and register return false and end the session.
			// Saveloginurldata, getpublickey, getadditionaldata, saveadditionaldata and
			// savelogindata always return true.
			if(command.Command.ToLower()=="saveloginurldata")
			{			
				return SaveLoginUrl(command);
			}
			else if(command.Command.ToLower()=="getloginfromurl")
			{			
				return LoginFromUrl(command);
			}
			else if(command.Command.ToLower()=="shutdown")
			{			
				return false;
			}
			else if(command.Command.ToLower()=="getpublickey")
			{
				return GetPublicKey(command);
			}
			else if(command.Command.ToLower()=="login")
			{			
				return PrepareLogin(command);
			}
			else if(command.Command.ToLower()=="checkdomain")
			{
				return CheckDomain(command);
			}
			else if(command.Command.ToLower()=="getadditionaldata")
			{
				// The result of the send is ignored, so the session continues even if it failed.
				SendAdditionalData(command);
				return true;
			}
			else if(command.Command.ToLower()=="saveadditionaldata")
			{
				GetAdditionalData(command);
				return true;					
			}
			else if(command.Command.ToLower()=="savelogindata")
			{
				SaveLoginData(command);
				return true;					
			}
			else if(command.Command.ToLower()=="register")
			{			
				// Register's name/value pairs are copied into a Register reply and wrapped by
				// PrepareTrasport. The session continues only if that send succeeds.
				NetIDStructures.ReturnValues rv=Register(command);
				if(rv!=null)
				{
					NetIDStructures.NetIDServerCommand ServerCommand=new NetIDServerCommand();
					ServerCommand.Command="Register";
					ServerCommand.Attributes=new NetIDServerAttribute[rv.Attributes.Length];

					for(int i=0;i<rv.Attributes.Length;i++)
					{
						NetIDServerAttribute attr=new NetIDServerAttribute();
						attr.RequestedField=rv.Attributes[i].Name;
						attr.ReturnField=rv.Attributes[i].Value;

						ServerCommand.Attributes[i]=attr;
					}

					byte[] SerialNetIDServerCommand=PrepareNetIDServerCommand(ServerCommand);

					if(SerialNetIDServerCommand!=null)
					{
						byte[] transport=PrepareTrasport(SerialNetIDServerCommand);
						return SendData(transport);
					}					
				}
				else
				{
					// After a failed registration the client gets a plain ERR and the session
					// ends.
					SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
					return false;
				}
			}

			return false;
		}

		private bool SaveLoginUrl(NetIDServerCommand comm)
		{
			// Attaches a login URL and its extra fields to one stored identity of the service,
			// then saves all identities. Fields other than servicename and loginurl become
			// additional data typed "string". The identity is picked in this order: the only
			// match, then the one equal to the credentials kept by the last savelogindata, then
			// the login the user picks in a dialog. Every outcome answers OK or ERR and returns
			// true.
			string servicename=null;
			string theurl=null;

			ArrayList AdditionalData=new ArrayList();

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
						servicename=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
						break;

						case "loginurl":
						theurl=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
						break;

						default:
						AdditionalData.Add(comm.Attributes[i]);
						break;

					}
				}
			}

			if(servicename!=null && theurl!=null)
			{
				// The service type is passed as an empty string, so which identities match depends
				// on GetLoginDataByServiceProperties.
				ArrayList logindata=_idmanagement.GetLoginDataByServiceProperties(servicename,"");

				if(logindata!=null && logindata.Count>0)
				{
					NetIDLoginData ldata=null;

					if(logindata.Count==1)
					{
						ldata=(NetIDLoginData)logindata[0];
					}
					else
					{
						// The kept credentials are cleared only on a match, so a failed match
						// leaves them for a later call.
						if(savedlogin!=null && savedpassword!=null && savedservicename!=null)
						{
							for(int i=0;i<logindata.Count;i++)
							{
								NetIDLoginData cldata=(NetIDLoginData)logindata[i];
								if(System.Text.Encoding.UTF8.GetString(cldata.Login)==savedlogin && System.Text.Encoding.UTF8.GetString(cldata.Password)==savedpassword && cldata.ServiceName==savedservicename)
								{
									ldata=cldata;
									savedlogin=null;
									savedpassword=null;
									savedservicename=null;
									break;
								}
							}
						}

						if(ldata==null)
						{
							// The dialog is shown modally on this listener thread, so the request
							// waits until the user closes it. The first login is preselected.
							ChooseLoginType cl=new ChooseLoginType();
							cl.comboBox1.Items.Clear();

							for(int i=0;i<logindata.Count;i++)
							{
								NetIDLoginData cldata=(NetIDLoginData)logindata[i];

								cl.comboBox1.Items.Add(System.Text.Encoding.UTF8.GetString(cldata.Login));		
						
								if(cl.comboBox1.Items.Count>0)
								{
									cl.comboBox1.SelectedIndex=0;
								}
						
							}

							if(cl.ShowDialog()==System.Windows.Forms.DialogResult.OK)
							{
								// A cancelled dialog or an empty choice leaves ldata null and the
								// client gets ERR. If two identities share the same login text,
								// the first in list order is taken.
								if(cl.comboBox1.Text!=null && cl.comboBox1.Text!="")
								{
									for(int i=0;i<logindata.Count;i++)
									{
										NetIDLoginData cldata=(NetIDLoginData)logindata[i];
										if(System.Text.Encoding.UTF8.GetString(cldata.Login)==cl.comboBox1.Text)
										{						
											ldata=cldata;
											break;
										}
									}
								}
							}
						}
					}

					if(ldata==null)
					{
						SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
						return true;
					}

					// An entry for the same URL is reused and has its URL and additional data
					// replaced in place. Only a URL not yet stored is appended to LoginUrls.
					NetIDLoginURL url=GetLoginUrlData(theurl,ldata);

					if(url==null)
						url=new NetIDLoginURL();

					url.URL=theurl;
					url.AdditionalData=new NetIDAdditionalData[AdditionalData.Count];

					for(int i=0;i<AdditionalData.Count;i++)
					{
						NetIDAdditionalData add=new NetIDAdditionalData();
						NetIDServerAttribute attr=(NetIDServerAttribute)AdditionalData[i];

						add.Name=attr.RequestedField;
						add.Data=attr.ReturnField;
						add.Type="string";
								
						url.AdditionalData[i]=add;
					}

					if(ldata.LoginUrls==null)
					{
						ldata.LoginUrls=new NetIDLoginURL[1];
						ldata.LoginUrls[0]=url;
					}
					else if(GetLoginUrlData(theurl,ldata)==null)
					{
						NetIDLoginURL[] tmp=ldata.LoginUrls;
						ldata.LoginUrls=new NetIDLoginURL[tmp.Length +1];

						for(int i=0;i<tmp.Length;i++)
						{
							ldata.LoginUrls[i]=tmp[i];
						}

						ldata.LoginUrls[ldata.LoginUrls.Length-1]=url;
					}

					_idmanagement.SaveAllIdentities();

					SendData(System.Text.Encoding.UTF8.GetBytes("OK"));
					return true;
				}
			}

			SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			return true;
		}

		private NetIDLoginURL GetLoginUrlData(string url,NetIDLoginData ldata)
		{
			// Linear search by exact, case-sensitive URL equality. It returns the first match, or
			// null when there is no list or no match.
			if(ldata.LoginUrls!=null && ldata.LoginUrls.Length>0)
			{
				for(int i=0;i<ldata.LoginUrls.Length;i++)
				{
					if(ldata.LoginUrls[i].URL==url)
					{
						return ldata.LoginUrls[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Check the domain if we have identity data
		/// </summary>
		private bool GetDomainFromUrl(NetIDServerCommand comm)
		{
			string servicename=null;
			string theurl=null;

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
							servicename=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						case "url":
							theurl=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;						

					}
				}
			}

			if(servicename!=null && theurl!=null)
			{
				NetIDServerAttribute[] attr=_idmanagement.GetLoginDataFromUrl(servicename,theurl);
				if(attr!=null)
				{
					NetIDStructures.NetIDServerCommand ServerCommand=new NetIDServerCommand();
					ServerCommand.Command="GetLoginFromURL";
					ServerCommand.Attributes=attr;

					byte[] SerialNetIDServerCommand=PrepareNetIDServerCommand(ServerCommand);

					if(SerialNetIDServerCommand!=null)
					{
						byte[] transport=PrepareTrasport(SerialNetIDServerCommand);

						if(transport!=null)
						{
							SendData(transport);
							return true;
						}
					}					
				}
			}

			SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));

			return true;
		}

		/// <summary>
		/// Check the domain if we have identity data
		/// </summary>
		private bool CheckDomain(NetIDServerCommand comm)
		{
			// Answers OK when identity management has at least one identity for the given name and
			// type, and keeps the session only if that send works. A missing field or no match
			// answers ERR and ends the session.
			string servicename=null;
			string servicetype=null;

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
							servicename=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						case "servicetype":
							servicetype=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;						

					}
				}
			}

			if(servicename!=null && servicetype!=null)
			{
				if(_idmanagement.GetLoginDataByServiceProperties(servicename,servicetype).Count>0)
				{
					return this.SendData(System.Text.Encoding.UTF8.GetBytes("OK"));
				}
			}

			SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			return false;
		}

		private bool PrepareLogin(NetIDServerCommand comm)
		{
			// Does not answer at once when identities exist. Instead it stores a request holding
			// one Login command whose attributes are every field except servicename and
			// servicetype. It records "login" as pending and registers this instance, and the
			// reply is built later by the "login" case of SendData(string). Without a match it
			// answers ERR and ends the session.
			string servicename=null;
			string servicetype=null;

			ArrayList attrl=new ArrayList();

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
							servicename=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						case "servicetype":
							servicetype=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						default:
							NetIDAttribute attr=new NetIDAttribute();
							attr.RequestedField=comm.Attributes[i].RequestedField;
							// The decoded value later becomes the reply field name in Login. For
							// example, username=user_field makes the reply carry the stored login
							// under the name user_field.
							attr.ReturnField=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							attrl.Add(attr);
							break;

					}
				}
			}

			if(servicename!=null && servicetype!=null)
			{
				if(_idmanagement.GetLoginDataByServiceProperties(servicename,servicetype).Count>0)
				{
					NetIDServiceRequest r=new NetIDServiceRequest();
					r.ServiceName=servicename;
					r.ServiceType=servicetype;

					NetIDCommand comm2=new NetIDCommand();
					comm2.Command="Login";
					comm2.Attributes=new NetIDAttribute[attrl.Count];

					for(int i=0;i<attrl.Count;i++)
					{
						comm2.Attributes[i]=(NetIDAttribute)attrl[i];
					}
																				
					r.Commands=new NetIDCommand[1];
					r.Commands[0]=comm2;

					ServiceRequest=r;					

					commandsList.Add("login");

					_idmanagement.AddLoginRequestToList(this);

					return true;
				}
			}

			SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			return false;
		}

		private bool LoginFromUrl(NetIDServerCommand comm)
		{
			// Only checks that identity management has login data for the service and URL. On
			// success it stores the URL and sets logincommand to a fresh non-null command, so
			// SendData(string) takes the URL branch. It then marks "login" pending and registers
			// this instance. On failure it answers ERR and ends the session.
			string servicename=null;
			string theurl=null;

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
							servicename=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						case "url":
							theurl=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;						

					}
				}
			}

			if(servicename!=null && theurl!=null)
			{
				if(this._idmanagement.CheckLoginDataFromUrl(servicename,theurl))
				{
					NetIDServiceRequest r=new NetIDServiceRequest();
					r.ServiceName=servicename;

					ServiceRequest=r;


					this.loginurl=theurl;
					this.logincommand=new NetIDServerCommand();
					commandsList.Add("login");

					_idmanagement.AddLoginRequestToList(this);

					return true;
					
				}

			}

			SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			return false;
		}		

		private void SaveLoginData(NetIDServerCommand comm)
		{
			// Passes every field, decoded as UTF-8, to identity management. On success it keeps
			// the username, password and servicename so that a later saveloginurldata can pick
			// this identity among several. A null Attributes array throws, and the catch answers
			// ERR.
			try
			{
				string login=null;
				string password=null;
				string servicename=null;

				NetIDAttribute[] attr=new NetIDAttribute[comm.Attributes.Length];

				for(int i=0;i<comm.Attributes.Length;i++)
				{
					NetIDAttribute item=new NetIDAttribute();
					item.RequestedField=comm.Attributes[i].RequestedField;
					item.ReturnField=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
					attr[i]=item;

					switch(item.RequestedField.ToLower())
					{
						case "username":
							login=item.ReturnField;
							break;
						case "password":
							password=item.ReturnField;
							break;
						case "servicename":
							servicename=item.ReturnField;
							break;
					}
				}

				byte[] ret=null;

				if(_idmanagement.SaveLoginData(attr))
				{
					savedlogin=login;
					savedpassword=password;
					savedservicename=servicename;

					ret=System.Text.Encoding.ASCII.GetBytes("OK");
				}
				else
					ret=System.Text.Encoding.ASCII.GetBytes("ERR");

				SendData(ret);
			}
			catch
			{
				SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			}
		}

		private void GetAdditionalData(NetIDServerCommand comm)
		{
			// Handles saveadditionaldata on the logged-in identity and answers one line per field.
			// For example, an ok email and an empty phone give "email:ok\r\nphone:err\r\n". An
			// empty value gives err, a name not yet stored is appended, and a stored name is
			// replaced.
			if(_loggedindata!=null)
			{
				string respo="";
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					NetIDAdditionalData ad=GetProperlyAdditionalData(comm.Attributes[i].RequestedField);
					
					if(comm.Attributes[i].ReturnField!=null && comm.Attributes[i].ReturnField.Length>0)
					{
						// GetProperlyAdditionalData returns a fresh empty item when the name is
						// absent, so an empty Name means a new entry is appended.
						if(ad.Name==null || ad.Name=="")
						{
							ad.Name=comm.Attributes[i].RequestedField;
							ad.Data=comm.Attributes[i].ReturnField;
							NetIDAdditionalData[] newadd;
							if(_loggedindata.AdditionalData==null || _loggedindata.AdditionalData.Length==0)
							{
								newadd=new NetIDAdditionalData[1];
								newadd[0]=ad;
							}
							else
							{
								newadd=new NetIDAdditionalData[_loggedindata.AdditionalData.Length + 1];
								_loggedindata.AdditionalData.CopyTo(newadd,0);
								newadd[newadd.Length-1]=ad;
							}

							_loggedindata.AdditionalData=newadd;
							respo=respo + comm.Attributes[i].RequestedField + ":ok\r\n";
						}
						else
						{
							bool _isset=false;
							// The found item is changed in place and then written back into the
							// slot with the same name.
							ad.Name=comm.Attributes[i].RequestedField;
							ad.Data=comm.Attributes[i].ReturnField;

							for(int j=0;j<_loggedindata.AdditionalData.Length;j++)
							{
								if(_loggedindata.AdditionalData[j].Name==ad.Name)
								{
									_loggedindata.AdditionalData[j]=ad;
									respo=respo + comm.Attributes[i].RequestedField + ":ok\r\n";
									_isset=true;
									break;
								}
							}
							if(_isset==false)
								respo=respo + comm.Attributes[i].RequestedField + ":err\r\n";
						}
					}
					else
					{
						respo=respo + comm.Attributes[i].RequestedField + ":err\r\n";
					}
				}

				// All identities are saved whatever the per-field results were.
				_idmanagement.SaveAllIdentities();

				
				this.SendData(System.Text.Encoding.UTF8.GetBytes(respo));
			}
			else
				this.SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
		}

		private bool SendAdditionalData(NetIDServerCommand comm)
		{
			// Handles getadditionaldata from the logged-in identity. For each requested name that
			// is found, the reply pair uses the request's value as the field name and the stored
			// data as the value. If nothing is found, or no identity is logged in, it sends the
			// plain text getadditionaldata:none.
			if(_loggedindata!=null)
			{
				ArrayList attr=new ArrayList();

				for(int i=0;i<comm.Attributes.Length;i++)
				{
					NetIDServerAttribute a=new NetIDServerAttribute();
					NetIDAdditionalData ad=GetProperlyAdditionalData(comm.Attributes[i].RequestedField);

					// Absent names come back as an item with a null Name and are skipped.
					if(ad.Name!=null)
					{
						a.RequestedField=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
						a.ReturnField=ad.Data;
						attr.Add(a);
					}
				}

				if(attr.Count>0)
				{
					NetIDServerCommand ServerCommand=new NetIDServerCommand();
					ServerCommand.Command="GetAdditionalData";
					ServerCommand.Attributes=new NetIDServerAttribute[attr.Count];

					for(int i=0;i<attr.Count;i++)
					{
						ServerCommand.Attributes[i]=(NetIDServerAttribute)attr[i];
					}

					byte[] SerialNetIDServerCommand=PrepareNetIDServerCommand(ServerCommand);

					if(SerialNetIDServerCommand!=null)
					{
						byte[] transport=PrepareTrasport(SerialNetIDServerCommand);
						return this.SendData(transport);
					}
					else
						return false;				
				}
				else
					return SendData(System.Text.Encoding.ASCII.GetBytes("getadditionaldata:none"));
			}
			else
				return SendData(System.Text.Encoding.ASCII.GetBytes("getadditionaldata:none"));
		}

		private NetIDAdditionalData GetProperlyAdditionalData(string attrname)
		{
			// Callers must check that _loggedindata is non-null first. The first exact name match
			// wins; otherwise a new empty item is returned, never null.
			if(_loggedindata.AdditionalData!=null)
			{
				for(int i=0;i<_loggedindata.AdditionalData.Length;i++)
				{
					if(_loggedindata.AdditionalData[i].Name==attrname)
					{
						return _loggedindata.AdditionalData[i];
					}
				}
			}

			return new NetIDAdditionalData();
		}

		public bool CheckCommandExist(string commandname)
		{
			// The match is exact and case-sensitive against the pending command names.
			foreach(string comm in commandsList)
			{
				if(comm==commandname)
					return true;
			}
			return false;
		}

		private ReturnValues Login(NetIDServiceRequest req,int num)
		{
			// Builds the username/password reply for command num of the request. With one matching
			// identity it is used directly. With several, the user picks a login in a modal
			// dialog, and a cancel, an empty choice or no match gives null. On success the chosen
			// identity becomes _loggedindata for the later additional-data commands.
			ArrayList attrl=_idmanagement.GetLoginDataByServiceProperties(req.ServiceName,req.ServiceType);

			if(attrl.Count>0)
			{
				if(attrl.Count==1)
				{
					ReturnValues retVals=new ReturnValues();

					ArrayList attr=new ArrayList();
					// Each requested field adds one entry; fields other than username and password
					// stay empty. When l is zero, attr stays empty and null is returned.
					int l=req.Commands[num].Attributes.Length;

					NetIDLoginData ldata=(NetIDLoginData)attrl[0];
					for(int i=0;i<l;i++)
					{
						ReturnAttribute retVal=new ReturnAttribute();

												
						switch(req.Commands[num].Attributes[i].RequestedField.ToLower())
						{
							case "username":
								retVal.Name=req.Commands[num].Attributes[i].ReturnField;
								retVal.Value=ldata.Login;
								break;
							case "password":
								retVal.Name=req.Commands[num].Attributes[i].ReturnField;
								retVal.Value=ldata.Password;
								break;
						}		
				
						attr.Add(retVal);
					}
				
					if(attr.Count>0)
					{
						retVals.Attributes=new ReturnAttribute[attr.Count];

						for(int i=0;i<attr.Count;i++)
						{
							retVals.Attributes[i]=(ReturnAttribute)attr[i];
						}

						this._loggedindata=ldata;


						return retVals;

					}
				}
				else
				{
					ChooseLoginType cl=new ChooseLoginType();
					cl.comboBox1.Items.Clear();

					for(int i=0;i<attrl.Count;i++)
					{
						NetIDLoginData ldata=(NetIDLoginData)attrl[i];

						cl.comboBox1.Items.Add(System.Text.Encoding.UTF8.GetString(ldata.Login));		
						
						if(cl.comboBox1.Items.Count>0)
						{
							cl.comboBox1.SelectedIndex=0;
						}
						
					}

					if(cl.ShowDialog()==System.Windows.Forms.DialogResult.OK)
					{
						if(cl.comboBox1.Text!=null && cl.comboBox1.Text!="")
						{
							for(int i=0;i<attrl.Count;i++)
							{
								NetIDLoginData ldata=(NetIDLoginData)attrl[i];
								if(System.Text.Encoding.UTF8.GetString(ldata.Login)==cl.comboBox1.Text)
								{
									ReturnValues retVals=new ReturnValues();

									ArrayList attr=new ArrayList();
									int l=req.Commands[num].Attributes.Length;

									
									for(int j=0;j<l;j++)
									{
										ReturnAttribute retVal=new ReturnAttribute();

												
										switch(req.Commands[num].Attributes[j].RequestedField.ToLower())
										{
											case "username":
												retVal.Name=req.Commands[num].Attributes[j].ReturnField;
												retVal.Value=ldata.Login;
												break;
											case "password":
												retVal.Name=req.Commands[num].Attributes[j].ReturnField;
												retVal.Value=ldata.Password;
												break;
										}		
				
										attr.Add(retVal);
									}
				
									if(attr.Count>0)
									{
										retVals.Attributes=new ReturnAttribute[attr.Count];

										for(int j=0;j<attr.Count;j++)
										{
											retVals.Attributes[j]=(ReturnAttribute)attr[j];
										}

										this._loggedindata=ldata;


										return retVals;

									}
								}
							}								
						}
					}
				}
			}

			return null;
		}

		private NetIDStructures.ReturnValues Register(NetIDServerCommand comm)
		{
			// Collects every field except servicename and asks identity management for
			// registration data. It returns null, and so ERR, when the service name is missing,
			// when no other field was sent, or when identity management is locked.
			string ServiceName=null;
			ArrayList attrl=new ArrayList();

			if(comm.Attributes!=null && comm.Attributes.Length>0)
			{
				for(int i=0;i<comm.Attributes.Length;i++)
				{
					switch(comm.Attributes[i].RequestedField.ToLower())
					{
						case "servicename":
							ServiceName=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							break;

						default:
							NetIDAttribute attr=new NetIDAttribute();
							attr.RequestedField=comm.Attributes[i].RequestedField;
							attr.ReturnField=System.Text.Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
							attrl.Add(attr);
							break;

					}
				}
			}

			if(ServiceName!=null && !_idmanagement.isLocked && attrl.Count>0)
			{
				NetIDAttribute[] atts=new NetIDAttribute[attrl.Count];

				for(int i=0;i<attrl.Count;i++)
				{
					atts[i]=(NetIDAttribute)attrl[i];
				}

				return _idmanagement.GetRegisterData(atts,ServiceName);
			}

			return null;
		}

		/// <summary>
		/// Reader settings that refuse DTDs and external entities
		/// </summary>
		private static XmlReaderSettings SafeReaderSettings()
		{
			// Every XML parse in this class goes through these settings, so a document carrying a
			// DTD makes the reader throw; the parse methods catch that.
			XmlReaderSettings settings=new XmlReaderSettings();
			settings.DtdProcessing=DtdProcessing.Prohibit;
			settings.XmlResolver=null;
			return settings;
		}

		private NetIDServiceRequest ParseRequest(string request)
		{
			TextReader rdr=null;
			try
			{
				rdr = new StringReader(request);
				XmlSerializer s = new XmlSerializer(typeof(NetIDServiceRequest));
				NetIDServiceRequest responses = (NetIDServiceRequest)s.Deserialize(XmlReader.Create(rdr,SafeReaderSettings()));
				rdr.Close();

				return responses;
			}
			catch
			{
				rdr.Close();
			}
			return new NetIDServiceRequest();
		}

		/// <summary>
		/// Send the reply to the requester
		/// </summary>
		public void SendData(string command)
		{
			try
			{

				// Produces the deferred login reply. Without logincommand, only "login" is
				// handled: it runs Login on the stored request's first login command and sends a
				// Login reply, or ERR. With logincommand set, it fetches the fields for the stored
				// service and URL and sends them as getloginfromurl. After a sent answer,
				// ServiceRequest keeps only the service name and logincommand is null again. Any
				// exception answers ERR.
				if(logincommand==null)
				{
					ReturnValues rv=null;

					switch(command)
					{
						case "login":
							if(this.FindCommandNum(this.ServiceRequest,"login")>-1)
							{
								rv=Login(ServiceRequest,FindCommandNum(ServiceRequest,"login"));							
							}
							break;
					}

					if(rv!=null)
					{
						NetIDStructures.NetIDServerCommand ServerCommand=new NetIDServerCommand();
						ServerCommand.Command="Login";
						ServerCommand.Attributes=new NetIDServerAttribute[rv.Attributes.Length];

						for(int i=0;i<rv.Attributes.Length;i++)
						{
							NetIDServerAttribute attr=new NetIDServerAttribute();
							attr.RequestedField=rv.Attributes[i].Name;
							attr.ReturnField=rv.Attributes[i].Value;

							ServerCommand.Attributes[i]=attr;
						}

						byte[] SerialNetIDServerCommand=PrepareNetIDServerCommand(ServerCommand);

						if(SerialNetIDServerCommand!=null)
						{
							byte[] transport=PrepareTrasport(SerialNetIDServerCommand);
							this.SendData(transport);
						}
					}
					else
						this.SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
				}
				else
				{
					// ServiceRequest and loginurl here come from the earlier LoginFromUrl call
					// that set logincommand.
					NetIDServerAttribute[] atts=_idmanagement.GetLoginDataFromUrl(ServiceRequest.ServiceName,loginurl);

					if(atts!=null && atts.Length>0)
					{
						NetIDServerCommand comm=new NetIDServerCommand();
						comm.Command="getloginfromurl";
						comm.Attributes=atts;

						string servicename=ServiceRequest.ServiceName;
						ServiceRequest=new NetIDServiceRequest();
						ServiceRequest.ServiceName=servicename;

						logincommand=comm;

						byte[] SerialNetIDServerCommand=PrepareNetIDServerCommand(logincommand);

						if(SerialNetIDServerCommand!=null)
						{
							byte[] transport=PrepareTrasport(SerialNetIDServerCommand);
							this.SendData(transport);
						}

						logincommand=null;
							

					}
					else
						this.SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
				}
			}
			catch
			{
				SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			}
		}

		/// <summary>
		/// Sending the reply to the requestor
		/// </summary>
		/// <param name="data">The data of the reply</param>
		private bool SendData(byte[] data)
		{
			try
			{
				// Every reply, including plain OK/ERR text, is followed by the same </EOT> marker
				// that ReadData waits for. Null data sends nothing and returns false, and socket
				// errors also return false.
				if (data!=null)
				{
					_worksocket.Send(data, data.Length,0);
					_worksocket.Send(System.Text.Encoding.UTF8.GetBytes("</EOT>"));
					return true;
				}
				else
					return false;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Finding the command number who is equal to the command parameter
		/// </summary>
		/// <param name="command">The name of the sended command</param>
		/// <returns>The number of the found command</returns>
		private int FindCommandNum(NetIDServiceRequest req,string command)
		{
			// Stored names are lower-cased before comparing, so command must be passed in lower
			// case. A null Commands array throws, which SendData(string) turns into ERR.
			for(int i=0;i<req.Commands.Length;i++)
			{
				if(req.Commands[i].Command.ToLower()==command)
					return i;
			}
			return -1;
		}

		private bool GetPublicKey(NetIDStructures.NetIDServerCommand command)
		{
			// Stores the peer's public key and the numeric method codes it sends. Only when all
			// three are present does it reply with this side's public key and the fixed RSA2048
			// and AES256 codes. That reply is serialized but not wrapped by PrepareTrasport, and
			// field names here match case-sensitively. Missing parts answer ERR, and both paths
			// return true.
			bool AsymetricMethodSended=false;
			bool SymetricMethodSended=false;

			for(int i=0;i<command.Attributes.Length;i++)
			{
				// The peer key is stored even when ERR follows, so later replies are still
				// encrypted with it. A non-numeric method code throws in Int32.Parse and ends the
				// session through ReadData.
				switch(command.Attributes[i].RequestedField)
				{
					case "PublicKey":
						_ServerPublicKey=System.Text.Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
						break;

					case "AsymetricCryptMethod":
						_ServerAsymetricCryptMethod=(AsymCryptMethod)Int32.Parse(System.Text.Encoding.UTF8.GetString(command.Attributes[i].ReturnField));
						AsymetricMethodSended=true;
						break;

					case "SymetricCryptMethod":
						_ServerSymetricCryptMethod=(CryptMethod)Int32.Parse(System.Text.Encoding.UTF8.GetString(command.Attributes[i].ReturnField));
						SymetricMethodSended=true;
						break;

				}
			}

			if(this._ServerPublicKey!=null && _ServerPublicKey!="")
			{
				if(AsymetricMethodSended)
				{
					if(SymetricMethodSended)
					{
						NetIDServerCommand NetIDCommand=new NetIDServerCommand();

						NetIDCommand.Command="ServerPublicKey";

						NetIDServerAttribute attr=new NetIDServerAttribute();
						attr.RequestedField="Key";
						attr.ReturnField=System.Text.Encoding.UTF8.GetBytes(this._PublicKey);

						NetIDServerAttribute attrasym=new NetIDServerAttribute();
						attrasym.RequestedField="AsymetricCryptMethod";
						attrasym.ReturnField=System.Text.Encoding.UTF8.GetBytes(((int)AsymCryptMethod.RSA2048).ToString());


						NetIDServerAttribute attrsym=new NetIDServerAttribute();
						attrsym.RequestedField="SymetricCryptMethod";
						attrsym.ReturnField=System.Text.Encoding.UTF8.GetBytes(((int)CryptMethod.AES256).ToString());


						NetIDCommand.Attributes=new NetIDServerAttribute[3];
						NetIDCommand.Attributes[0]=attr;
						NetIDCommand.Attributes[1]=attrasym;
						NetIDCommand.Attributes[2]=attrsym;

						XmlSerializer ser =new XmlSerializer(typeof(NetIDServerCommand));
						MemoryStream strm=new MemoryStream();
						TextWriter writer = new StreamWriter(strm);
						ser.Serialize(writer, NetIDCommand);
						writer.Close();

						SendData(strm.ToArray());
						return true;
					}
				}
			}

			this.SendData(System.Text.Encoding.UTF8.GetBytes("ERR"));
			return true;
		}

		private byte[] PrepareNetIDServerCommand(NetIDServerCommand comm)
		{
			// Serializes the command to XML bytes. ToArray still works after Close disposes the
			// MemoryStream. It returns null on failure, which callers treat as nothing to send.
			try
			{
				XmlSerializer NetIDServerCommandSerializer =new XmlSerializer(typeof(NetIDServerCommand));
				MemoryStream stream=new MemoryStream();
				TextWriter writer = new StreamWriter(stream);
				NetIDServerCommandSerializer.Serialize(writer, comm);
				writer.Close();


				return stream.ToArray();
			}
			catch
			{
				return null;
			}
		}

		private NetIDServerCommand ParseRequest(byte[] request)
		{
			// An empty envelope means Data is plain XML; otherwise it is decrypted first. If
			// decryption yields null, ParseCommand fails and returns an empty command, as it does
			// when there is no data.
			NetIDTransport transport=ParseTransport(request);

			if(transport.Data!=null && transport.Data.Length>0)
			{
				if(transport.Envelope.Data==null || transport.Envelope.Data.Length==0)
				{
					return ParseCommand(transport.Data);
				}
				else
				{
					return ParseCommand(DecryptProtocol(transport));
				}
			}
			else
				return new NetIDServerCommand();			
		}

		/// <summary>
		/// Decrypt the request protocol with the (a)symetric methods
		/// </summary>
		/// <param name="req">The request transport</param>
		/// <returns>The plain protocol in a byte array</returns>
		private byte[] DecryptProtocol(NetIDStructures.NetIDTransport req)
		{
			// Needs the peer key from getpublickey. A non-empty signature must verify against the
			// data with that key or null is returned, while an absent signature skips the check.
			// The envelope is RSA-decrypted with this side's private key to get the symmetric key,
			// which then decrypts the data. Any exception gives null.
			if(_ServerPublicKey!=null && _ServerPublicKey!="")
			{
				try
				{
					if(req.Sign.Sign!=null && req.Sign.Sign.Length>0)
					{
						if(!NetID.server.ServerCryptography.VerifySignedDataSHA1RSA(_ServerPublicKey,req.Data,req.Sign.Sign))
						{
							return null;
						}
					}

					byte[] encyptionkey=null;
					byte[] decrypteddata=null;

					switch(this._ServerAsymetricCryptMethod)
					{
						// Both RSA sizes use the same decryption call.
						case AsymCryptMethod.RSA1024:
							encyptionkey=NetID.server.ServerCryptography.DecryptRSA(req.Envelope.Data,_PrivateKey);
							break;
						case AsymCryptMethod.RSA2048:
							encyptionkey=NetID.server.ServerCryptography.DecryptRSA(req.Envelope.Data,_PrivateKey);
							break;
					}
				
					switch(this._ServerSymetricCryptMethod)
					{
						case CryptMethod.AES128:
							// The 128 or 256 argument matches the size PrepareTrasport uses for
							// both key and block when encrypting.
							decrypteddata=NetID.server.ServerCryptography.DecryptRijandel(encyptionkey,req.Data,128);
							break;
						case CryptMethod.AES256:
							decrypteddata=NetID.server.ServerCryptography.DecryptRijandel(encyptionkey,req.Data,256);
							break;
					}

					return decrypteddata;
				}
				catch
				{
				}
			}

			return null;
		}

		/// <summary>
		/// Parsing the NetIDServerCommand
		/// </summary>
		/// <param name="command">The request command in a byte array</param>
		/// <returns>The returnvalue in a NetIDServerCommand structure</returns>
		private NetIDServerCommand ParseCommand(byte[] command)
		{
			// Returns an empty command instead of throwing on bad or null input.
			MemoryStream stm=null;
			try
			{
				stm = new MemoryStream(command);
				XmlSerializer s = new XmlSerializer(typeof(NetIDServerCommand));
				NetIDServerCommand responses = (NetIDServerCommand)s.Deserialize(XmlReader.Create(stm,SafeReaderSettings()));
				stm.Close();

				return responses;
			}
			catch
			{
				if(stm!=null)
					stm.Close();
			}
			return new NetIDServerCommand();
		}


		private NetIDTransport ParseTransport(byte[] request)
		{
			// Never returns null: a message that fails to parse gives an empty transport.
			MemoryStream stm=null;
			try
			{
				stm = new MemoryStream(request);
				XmlSerializer s = new XmlSerializer(typeof(NetIDTransport));
				NetIDTransport transport = (NetIDTransport)s.Deserialize(XmlReader.Create(stm,SafeReaderSettings()));
				stm.Close();

				return transport;
			}
			catch
			{
				if(stm!=null)
					stm.Close();
			}
			return new NetIDTransport();
		}

		private byte[] PrepareTrasport(byte[] data)
		{
			// Wraps a serialized reply. With a peer key, it generates a fresh Rijndael key and IV,
			// joins them and encrypts the data with the joined key. It RSA-encrypts that joined
			// blob with the peer's public key into the envelope and signs the ciphertext with this
			// side's private key. Without a peer key the data goes out plain with no envelope. It
			// returns null only for null input.
			if (data!=null)
			{
				NetIDTransport req=new NetIDTransport();

				byte[] returnvalue=null;

				if(_ServerPublicKey!=null && _ServerPublicKey!="")
				{
					byte[] SymKey=null;

					switch(this._ServerSymetricCryptMethod)
					{
						case CryptMethod.AES256:
						{
							RijndaelManaged SymetricKey=new RijndaelManaged();
							// Block size equals key size, so this AES256 case is Rijndael with a
							// 256-bit block.
							SymetricKey.BlockSize=256;
							SymetricKey.KeySize=256;
							SymetricKey.GenerateKey();
							SymetricKey.GenerateIV();

							// The joined key is the key followed by the IV: 32 + 32 = 64 bytes
							// here, and 16 + 16 = 32 bytes in the 128-bit case.
							SymKey=PutArrayTogether(SymetricKey.Key,SymetricKey.IV);

							if(SymKey!=null)
								returnvalue=NetID.server.ServerCryptography.EncryptRijandel(SymKey,data,256);	

							break;
						}
						case CryptMethod.AES128:
						{
							RijndaelManaged SymetricKey=new RijndaelManaged();
							SymetricKey.BlockSize=128;
							SymetricKey.KeySize=128;
							SymetricKey.GenerateKey();
							SymetricKey.GenerateIV();

							SymKey=PutArrayTogether(SymetricKey.Key,SymetricKey.IV);

							if(SymKey!=null)
								returnvalue=NetID.server.ServerCryptography.EncryptRijandel(SymKey,data,128);
							break;
						}
					}

					// The envelope and signature are set only when encryption produced output.
					if(SymKey!=null && returnvalue!=null)
					{
						req.Envelope.Data=NetID.server.ServerCryptography.EncryptRSA(SymKey,_ServerPublicKey);
						req.Sign.HashType=HashTypes.SHA512;
						req.Sign.Sign=NetID.server.ServerCryptography.SignDataSHA1RSA(this._PrivateKey,returnvalue);
					}
				}
				else
				{
					returnvalue=data;
				}

				req.Data=returnvalue;

				XmlSerializer TransporSerializer =new XmlSerializer(typeof(NetIDTransport));
				MemoryStream stream=new MemoryStream();
				TextWriter writer = new StreamWriter(stream);
				TransporSerializer.Serialize(writer, req);
				writer.Close();

				return stream.ToArray();
			}

			return null;
		}

		private byte[] PutArrayTogether(byte[] arr1, byte[] arr2)
		{
			// The result is arr1 followed by arr2. For example, a 32-byte key and a 32-byte IV
			// give 64 bytes, with the IV starting at offset 32.
			byte[] ret=new byte[arr1.Length + arr2.Length];

			arr1.CopyTo(ret,0);
			arr2.CopyTo(ret,arr1.Length);

			return ret;
		}
	}
}
