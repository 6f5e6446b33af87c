/*
 * Form1_Load asks for the master password, and StartNetID then opens the identities and hands this
 * form to the identity manager, the ads and the update as their host. FillOutIdData, ShowAdv2 and
 * MyClose may be called from other threads, so each one re-runs itself on the form's thread
 * through Invoke. A null idmanagement means NetID has not started yet or has already shut down,
 * and Load and Closing both check it. WM_CLOSE is handled in WndProc, so only a modal dialog of
 * this form's own thread can delay closing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Flobbster.Windows.Forms;
using NetIDStructures;
using NetID.authentication;
using NetID.Globalization;
using NetID.identity;
using NetID.listener;
using NetID.operations;
using NetID.security;

namespace NetID
{
	/// <summary>
	/// The main window: lists the identities and their login data, makes new identities
	/// and shows ad 2. It starts the listener, the notify window, the ads and the update.
	/// </summary>
	public class Form1 : Form
	{
		/// <summary>
		/// Null until StartNetID runs, and set back to null by Form1_Closing.
		/// </summary>
		public IdentityManagement idmanagement;
		private NetIDlistener listener;
		public TreeView treeView1;
		public AxSHDocVw.AxWebBrowser axWebBrowser1;
		private Button button1;

		public Form1()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.treeView1 = new TreeView();
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			this.button1 = new Button();
			this.treeView1.SetBounds(5, 5, 390, 300);
			this.treeView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.button1.Text = "New identity";
			this.button1.SetBounds(5, 310, 120, 25);
			this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.button1.Click += new EventHandler(this.button1_Click);
			this.axWebBrowser1.SetBounds(5, 340, 390, 60);
			this.axWebBrowser1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.ClientSize = new System.Drawing.Size(400, 405);
			this.Controls.AddRange(new Control[] { this.treeView1, this.button1, this.axWebBrowser1 });
			this.Text = "NetID";
			this.Load += new EventHandler(this.Form1_Load);
			this.Closing += new CancelEventHandler(this.Form1_Closing);
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			// Once the identities are open, a later Load does not ask for the password again.
			if(idmanagement!=null) return;
			PasswordDialog dlg=new PasswordDialog();
			// On Cancel, Close is posted with BeginInvoke, so it runs after the Load handler has
			// returned.
			if(dlg.ShowDialog()==DialogResult.OK) StartNetID(dlg.password.Text);
			else BeginInvoke(new MethodInvoker(Close));
		}

		/// <summary>
		/// Opens the identities with the master password and starts the listener, the ads and the update
		/// </summary>
		public void StartNetID(string password)
		{
			idmanagement=new IdentityManagement();
			// The same password is given as UTF-8 bytes to EnterPassword, and then as a string to
			// LoadIdentities. CreateDirectory does nothing when Data already exists.
			idmanagement.EnterPassword(Encoding.UTF8.GetBytes(password));
			Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory+"Data");
			idmanagement.LoadIdentities(password);
			idmanagement.SetHost(this);
			listener=new NetIDlistener();
			listener.InitListener(idmanagement);
			listener.StartListener();
			AdvOperation adv=new AdvOperation();
			adv.host=this;
			adv.LoadAdvList();
			// ShowAdv sleeps until the notify window has a handle, so StartNetID, and with it
			// Load, waits for that window.
			ShowAdv(adv.GetAdvUrl(1));
			ShowAdv2(adv.GetAdvUrl(2));
			adv.StartAdvProcess();
			netidupdate update=new netidupdate();
			update.host=this;
			update.StartUpdate();
			FillOutIdData();
		}

		public void FillOutIdData()
		{
			// A call from another thread goes through Invoke, which runs this method on the form's
			// thread and waits for it.
			if(InvokeRequired)
			{
				Invoke(new MethodInvoker(FillOutIdData));
				return;
			}
			treeView1.Nodes.Clear();
			// Each identity gets a node with optional activation and backup lines, then one child
			// for each service type. Each type node holds the logins of that type. For example,
			// types ["mail","web"] give two type nodes. A login whose ServiceType is not in that
			// list is not shown.
			for(int i=0;i<idmanagement.Count;i++)
			{
				Identity id=idmanagement[i];
				TreeNode idnode=treeView1.Nodes.Add(id.IdentityName);
				if(id.ActivationExpirationDate!=null && id.ActivationExpirationDate!="")
					idnode.Nodes.Add("Activation expires: "+id.ActivationExpirationDate);
				if(id.LastBackupDate!=null && id.LastBackupDate!="")
					idnode.Nodes.Add("Last backup: "+id.LastBackupDate);
				string[] types=id.GetServiceTypeList();
				// Without a type list the identity keeps only its name and date lines.
				if(types==null) continue;
				foreach(string type in types)
				{
					TreeNode typenode=idnode.Nodes.Add(type);
					for(int j=0;j<id.GetLoginDataCount();j++)
					{
						NetIDLoginData ld=id.GetLoginData(j);
						if(ld.ServiceType==type)
							typenode.Nodes.Add(ld.ServiceName+" - "+Encoding.UTF8.GetString(ld.Login));
					}
				}
			}
			treeView1.ExpandAll();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// These keys are resource names, and each grid row is labelled with
			// NetIDResourceManager.GetString(key). Field and NewIdentity read values back through
			// the same lookup, so the translated labels must differ from each other.
			string[] fields={"_Text_IdentityName","_Text_Username","_Text_FirstName","_Text_LastName","_Text_Email","_Text_Phone","_Text_Mobile","_Text_Birthdate","_Text_Street","_Text_City","_Text_ZipCode","_Text_Region","_Text_Country"};
			RegisterAcceptFields raf=new RegisterAcceptFields();
			raf.Text="NetID - new identity";
			// Every row is in the personal-info category. Birthdate is typed DateTime and all
			// other rows are strings.
			foreach(string field in fields)
				raf.proptable.Properties.Add(new PropertySpec(NetIDResourceManager.GetString(field),field=="_Text_Birthdate" ? typeof(DateTime) : typeof(System.String),NetIDResourceManager.GetString("_Text_PersonalInfo")));
			// Birthdate starts at today, so the (DateTime) cast in NewIdentity has a value even
			// when the row is never edited.
			raf.proptable[NetIDResourceManager.GetString("_Text_Birthdate")]=DateTime.Today;
			raf.propertyGrid1.SelectedObject=raf.proptable;
			if(raf.ShowDialog()==DialogResult.OK) NewIdentity(raf.proptable);
		}

		/// <summary>
		/// Makes a new identity with its own keys from the fields entered in the grid
		/// </summary>
		public void NewIdentity(PropertyTable table)
		{
			string name=Field(table,"_Text_IdentityName");
			// An empty name (after trimming) or a name already in use creates nothing, without
			// telling the person.
			if(name=="" || idmanagement.GetIDByName(name)!=null) return;
			NetIDPersonalData pdata=new NetIDPersonalData();
			pdata.DefaultLogin=Field(table,"_Text_Username");
			pdata.FirstName=Field(table,"_Text_FirstName");
			pdata.LastName=Field(table,"_Text_LastName");
			// E-mail, phone and mobile each hold at most one entry: "" becomes an empty array, and
			// anything else becomes a one-element array.
			pdata.emails=List(Field(table,"_Text_Email"));
			pdata.Phones=List(Field(table,"_Text_Phone"));
			pdata.Mobiles=List(Field(table,"_Text_Mobile"));
			// The "s" format writes a sortable date such as 1980-05-17T00:00:00.
			pdata.DateOfBirth=((DateTime)table[NetIDResourceManager.GetString("_Text_Birthdate")]).ToString("s");
			pdata.Street=Field(table,"_Text_Street");
			pdata.City=Field(table,"_Text_City");
			pdata.Zipcode=Field(table,"_Text_ZipCode");
			pdata.Region=Field(table,"_Text_Region");
			pdata.Country=Field(table,"_Text_Country");
			// Every new identity gets its own freshly generated key pair.
			pdata.Keys=new IdentityEncyption().GeneratePersonalKeys();
			Identity id=new Identity();
			id.IdentityName=name;
			id.FillPersonalData(pdata);
			idmanagement.AddNewIdentity(id);
			FillOutIdData();
		}

		private string Field(PropertyTable table,string name)
		{
			string value=(string)table[NetIDResourceManager.GetString(name)];
			// A row never edited reads as null and becomes "".
			return value==null ? "" : value.Trim();
		}

		private string[] List(string value)
		{
			return value=="" ? new string[0] : new string[] { value };
		}

		/// <summary>
		/// Ad 1, in the notify window, once its own thread has made it
		/// </summary>
		public void ShowAdv(string url)
		{
			while(idmanagement._NotifyWindow==null || !idmanagement._NotifyWindow.IsHandleCreated) Thread.Sleep(50);
			// The ad is shown on the notify window's own thread, through that window's Invoke.
			idmanagement._NotifyWindow.Invoke(new MethodInvoker(delegate { idmanagement.ShowAdv(url); }));
		}

		/// <summary>
		/// Ad 2, in the main window
		/// </summary>
		public void ShowAdv2(string url)
		{
			if(InvokeRequired)
			{
				Invoke(new MethodInvoker(delegate { ShowAdv2(url); }));
				return;
			}
			object empty=null;
			// An empty URL leaves the browser as it is. The four optional Navigate arguments all
			// take the same null object by ref.
			if(url!="") axWebBrowser1.Navigate(url,ref empty,ref empty,ref empty,ref empty);
		}

		/// <summary>
		/// Lets other threads close the form; the Close itself runs on the form's thread.
		/// </summary>
		public void MyClose()
		{
			if(InvokeRequired)
			{
				Invoke(new MethodInvoker(MyClose));
				return;
			}
			Close();
		}

		/// <summary>
		/// Mono ignores WM_CLOSE while any modal form is active, even one of another thread, and after each
		/// dialog it activates the notify window, modal on its own thread: here, as on Windows, only a dialog
		/// of this thread holds the close back
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			// For WM_CLOSE, unless the active form is a modal dialog owned by this thread, the
			// Closing handlers run here. The form is disposed unless a handler cancels. In the
			// other case the message goes to the base handling.
			if(m.Msg==0x0010 && !(Form.ActiveForm is Form active && active!=this && active.Modal && !active.InvokeRequired))
			{
				CancelEventArgs args=new CancelEventArgs();
				OnClosing(args);
				if(!args.Cancel) Dispose();
				return;
			}
			base.WndProc(ref m);
		}

		private void Form1_Closing(object sender, CancelEventArgs e)
		{
			// Closing before the password was accepted, or a second Closing, does nothing.
			if(idmanagement==null) return;
			// The listener and the notify window stop before the identities are saved, then
			// idmanagement is cleared.
			listener.StopListener();
			idmanagement.StopNotifyWnd();
			idmanagement.SaveAllIdentities();
			idmanagement=null;
		}
	}
}
