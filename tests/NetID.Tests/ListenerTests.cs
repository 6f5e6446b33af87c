/*
 * Runs NetID as the program does, Form1 on its own STA thread listening on port 909, and drives it
 * over TCP with an AddOnClient. Start checks that the port is free, clears earlier test
 * identities, creates the named ones, waits for the form to show and connects an add-on through
 * the key exchange; Dispose undoes this in reverse. Dialogs NetID opens for the person are
 * answered by Answer, and requests waiting in the notify window are sent by SendFromNotifyWindow.
 * Answer and Pending also serve other test classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AddOn;
using NetID.authentication;
using NetID.identity;
using NetID.listener;
using NetIDStructures;
using Xunit;

namespace NetID.Tests
{
	public class ListenerTests : IDisposable
	{
		Form1 form;
		Thread ui;
		AddOnClient addon;
		// Mono's libgdiplus now and then fails a paint when several UI threads draw at once;
		// without a handler that ends the thread's message loop (Form1 would stop answering)
		static readonly ThreadExceptionEventHandler logPaintError = delegate (object s, ThreadExceptionEventArgs e) { Console.WriteLine(e.Exception); };

		// Starts NetID as the program does (Form1.StartNetID on its own UI thread) with fresh identities
		void Start(params string[] names)
		{
			// fails at once when an earlier NetID of this process still holds port 909
			TcpListener free = new TcpListener(IPAddress.Any, 909);
			free.Start();
			free.Stop();
			// Both test identities are removed whatever 'names' holds, so one left by an earlier
			// test cannot add a second identity for a service.
			foreach (string name in new[] { "listen1", "listen2" })
				if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + name))
					Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + name, true);
			Application.ThreadException += logPaintError;
			ManualResetEvent shown = new ManualResetEvent(false);
			ui = new Thread(delegate ()
			{
				form = new Form1();
				form.StartNetID("listener-pass");
				foreach (string name in names) IdentityTests.NewIdentity(form.idmanagement, name);
				form.Shown += delegate { shown.Set(); };
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.True(shown.WaitOne(30000));
			addon = Connect();
		}

		/// <summary>
		/// Every connection does the key exchange with the given symmetric method; the reply must
		/// carry the server's public key, and ListenerKey an RSA key in XML form, before Call and
		/// Decrypt can be used.
		/// </summary>
		static AddOnClient Connect(CryptMethod symmetric = CryptMethod.AES256)
		{
			AddOnClient client = new AddOnClient();
			client.Symmetric = symmetric;
			client.Connect("127.0.0.1", 909, 30000);
			Assert.Contains("ServerPublicKey", client.GetPublicKey());
			Assert.StartsWith("<RSAKeyValue>", client.ListenerKey);
			return client;
		}

		public void Dispose()
		{
			// The add-on is closed first, then the form through MyClose on its own thread, and the
			// thread is joined, so the next Start finds the port free; a form already closed by
			// the window manager is skipped.
			if (addon != null) addon.Dispose();
			if (form != null && !form.IsDisposed) IdentityTests.Run(form, form.MyClose);
			if (ui != null) ui.Join(10000);
			Application.ThreadException -= logPaintError;
		}

		// Answers a dialog as a person would: waits for it, lets 'act' set its fields, then presses OK (or 'result')
		internal static T Answer<T>(Action<T> act = null, DialogResult result = DialogResult.OK) where T : Form
		{
			// Polls 300 times 100 ms, about 30 s, then throws TimeoutException naming the dialog
			// type.
			for (int i = 0; i < 300; i++, Thread.Sleep(100))
			{
				T dlg = null;
				try { dlg = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && f.Visible); }
				catch (InvalidOperationException) { } // the list changed while read
				if (dlg == null) continue;
				// Setting DialogResult on the dialog's own thread closes the modal dialog and
				// makes ShowDialog return that result, as pressing the button would.
				IdentityTests.Run(dlg, delegate { if (act != null) act(dlg); dlg.DialogResult = result; });
				return dlg;
			}
			throw new TimeoutException(typeof(T).Name);
		}

		// The notify window's item for 'service' once it is (or is no longer, 'listed' false) in the list
		internal static ListViewItem Pending(IdentityManagement idm, string service, bool listed = true)
		{
			NotifyWindow nw = idm._NotifyWindow;
			ListViewItem item = null;
			// Looks again every 100 ms, up to 100 times, until the item's presence matches
			// 'listed'; the list is always read on the window's thread.
			for (int i = 0; i < 100 && (item != null) != listed; i++, Thread.Sleep(100))
				IdentityTests.Run(nw, delegate { item = nw.listView1.Items.Cast<ListViewItem>().FirstOrDefault(it => it.Text == service); });
			Assert.Equal(listed, item != null);
			return item;
		}

		// Picks the pending request for 'service' in the notify window and sends it
		void SendFromNotifyWindow(string service)
		{
			NotifyWindow nw = form.idmanagement._NotifyWindow;
			ListViewItem item = Pending(form.idmanagement, service);
			// BeginInvoke does not wait, because SendLoginData may open ChooseLoginType and block
			// until the test's Answer closes it.
			nw.BeginInvoke(new MethodInvoker(delegate { item.Selected = true; nw.host.SendLoginData(new[] { (ListenerThread)item.Tag }, "login"); }));
		}

		static string Field(NetIDServerCommand comm, string name)
		{
			// Single throws when the requested field is missing or repeated, so each one must come
			// back exactly once.
			return Encoding.UTF8.GetString(comm.Attributes.Single(a => a.RequestedField == name).ReturnField);
		}

		string Text(byte[] reply)
		{
			return addon.Show(reply);
		}

		[Fact]
		public void CheckDomainShutdownAndMessageFraming()
		{
			Start("listen1");
			Assert.Equal("OK", Text(addon.Call("checkdomain", "servicename=mail.example", "servicetype=WWW")));
			// After shutdown gets no reply, a new connection still works and gets ERR for a
			// service no identity holds.
			Assert.Null(addon.Call("shutdown"));
			using (AddOnClient other = Connect())
				Assert.Equal("ERR", other.Show(other.Call("checkdomain", "servicename=other.example", "servicetype=WWW")));

			// a pending login leaves the notify window when its add-on closes the connection
			using (AddOnClient other = Connect())
			{
				other.Send("login", "servicename=mail.example", "servicetype=WWW", "username=user_f");
				Pending(form.idmanagement, "mail.example");
			}
			Pending(form.idmanagement, "mail.example", false);

			// the end marker split across two reads
			NetIDTransport t = new NetIDTransport();
			t.Data = AddOnClient.Serialize(AddOnClient.Command("getpublickey", "PublicKey=" + new System.Security.Cryptography.RSACryptoServiceProvider(1024).ToXmlString(false), "AsymetricCryptMethod=1", "SymetricCryptMethod=0"));
			// The first write ends in "</E" and, 500 ms later, "OT>" completes the end marker, so
			// NetID has to join reads to find it.
			byte[] message = AddOnClient.Serialize(t).Concat(Encoding.ASCII.GetBytes("</E")).ToArray();
			using (TcpClient raw = new TcpClient("127.0.0.1", 909))
			{
				NetworkStream stream = raw.GetStream();
				stream.ReadTimeout = 10000;
				stream.Write(message, 0, message.Length);
				Thread.Sleep(500);
				stream.Write(Encoding.ASCII.GetBytes("OT>"), 0, 3);
				byte[] reply = new byte[8192];
				int n = 0, got = 1;
				while (got > 0 && !Encoding.UTF8.GetString(reply, 0, n).EndsWith("</EOT>")) n += got = stream.Read(reply, n, reply.Length - n);
				Assert.Contains("ServerPublicKey", Encoding.UTF8.GetString(reply, 0, n));
			}
		}

		[Fact]
		public void LoginIsSentFromTheNotifyWindowWithAdditionalAndUrlData()
		{
			Start("listen1");
			addon.Send("login", "servicename=mail.example", "servicetype=WWW", "username=user_f", "password=pass_f");
			SendFromNotifyWindow("mail.example");
			// The reply is encrypted for this add-on and maps the field names of the request to
			// the identity's login and password.
			NetIDServerCommand login = addon.Decrypt(addon.ReadReply());
			Assert.Equal("anna", Field(login, "user_f"));
			Assert.Equal("s3cret", Field(login, "pass_f"));

			// Additional data replies in plain text, a name:ok line per item; getadditionaldata
			// answers under the field name given as the value.
			Assert.Equal("color:ok\r\n", Text(addon.Call("saveadditionaldata", "color=blue")));
			Assert.Equal("blue", Field(addon.Decrypt(addon.Call("getadditionaldata", "color=colour_f")), "colour_f"));

			// Saving the same login URL twice keeps one entry, and a URL with a trailing slash
			// still finds it.
			Assert.Equal("OK", Text(addon.Call("saveloginurldata", "servicename=mail.example", "loginurl=http://mail.example/in", "username=u", "password=p")));
			Assert.Equal("OK", Text(addon.Call("saveloginurldata", "servicename=mail.example", "loginurl=http://mail.example/in", "username=u", "password=p")));
			Assert.Single(form.idmanagement.GetIDByName("listen1").GetLoginData("mail.example").LoginUrls);
			addon.Send("getloginfromurl", "servicename=mail.example", "url=http://mail.example/in/");
			SendFromNotifyWindow("mail.example");
			NetIDServerCommand url = addon.Decrypt(addon.ReadReply());
			Assert.Equal("anna", Field(url, "u"));
			Assert.Equal("s3cret", Field(url, "p"));

			// a second login for the service: the person picks it in ChooseLoginType; the reply comes in AES128
			Identity second = IdentityTests.NewIdentity(form.idmanagement, "listen2");
			second.GetLoginData("mail.example").Login = Encoding.UTF8.GetBytes("bob");
			using (AddOnClient other = Connect(CryptMethod.AES128))
			{
				other.Send("login", "servicename=mail.example", "servicetype=WWW", "username=user_f");
				SendFromNotifyWindow("mail.example");
				Answer<ChooseLoginType>(c => c.comboBox1.SelectedItem = "bob");
				Assert.Equal("bob", Field(other.Decrypt(other.ReadReply()), "user_f"));
				// the person cancels the choice of login: for a login and for a URL
				other.Send("login", "servicename=mail.example", "servicetype=WWW", "username=user_f");
				SendFromNotifyWindow("mail.example");
				Answer<ChooseLoginType>(null, DialogResult.Cancel);
				Assert.Equal("ERR", other.Show(other.ReadReply()));
				// With two identities holding the service, saveloginurldata asks ChooseLoginType
				// at once, without a notify window step.
				other.Send("saveloginurldata", "servicename=mail.example", "loginurl=http://mail.example/other", "username=u");
				Answer<ChooseLoginType>(null, DialogResult.Cancel);
				Assert.Equal("ERR", other.Show(other.ReadReply()));
			}
		}

		[Fact]
		public void SaveLoginDataAsksAndStoresInTheChosenIdentity()
		{
			Start("listen1");
			// With one identity the data is stored after SavingDataRequest alone, and the new
			// login also shows in the form's tree.
			addon.Send("savelogindata", "servicename=shop.example", "username=joe", "password=pw1");
			Answer<SavingDataRequest>();
			Assert.Equal("OK", Text(addon.ReadReply()));
			Identity first = form.idmanagement.GetIDByName("listen1");
			Assert.Equal("pw1", Encoding.UTF8.GetString(first.GetLoginData("shop.example").Password));
			TreeNode node = null;
			IdentityTests.Run(form, delegate { node = form.treeView1.Nodes.Cast<TreeNode>().Single(n => n.Text == "listen1"); });
			Assert.Contains("shop.example - joe", node.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text));
			addon.Send("savelogindata", "servicename=empty.example", "username=joe", "password=");
			Answer<SavingDataRequest>();
			Assert.Equal("ERR", Text(addon.ReadReply()));

			IdentityTests.NewIdentity(form.idmanagement, "listen2");
			// With two identities ChooseIdentity follows; only the chosen one gets the login, with
			// the service type from the request.
			addon.Send("savelogindata", "servicename=forum.example", "servicetype=Forum", "username=jim", "password=pw2");
			Answer<SavingDataRequest>();
			Answer<ChooseIdentity>(c => c.idlist.SelectedItem = "listen2");
			Assert.Equal("OK", Text(addon.ReadReply()));
			NetIDLoginData saved = form.idmanagement.GetIDByName("listen2").GetLoginData("forum.example");
			Assert.Equal("jim", Encoding.UTF8.GetString(saved.Login));
			Assert.Equal("Forum", saved.ServiceType);
			// A missing service yields a login entry whose ServiceName is null, not a null entry.
			Assert.Null(first.GetLoginData("forum.example").ServiceName);
			addon.Send("savelogindata", "servicename=empty.example", "username=jim", "password=");
			Answer<SavingDataRequest>();
			Answer<ChooseIdentity>();
			Assert.Equal("ERR", Text(addon.ReadReply()));
			Assert.Null(form.idmanagement.GetIDByName("listen1").GetLoginData("empty.example").ServiceName);
			Assert.Null(form.idmanagement.GetIDByName("listen2").GetLoginData("empty.example").ServiceName);

			// after the add-on's dialogs the window manager's close ends NetID
			IntPtr handle = IntPtr.Zero;
			// The handle is read on the UI thread; once that thread ends, Dispose sees a disposed
			// form and only joins.
			IdentityTests.Run(form, delegate { handle = form.Handle; });
			X11.CloseByWindowManager(handle);
			Assert.True(ui.Join(10000));
		}

		[Fact]
		public void RegisterRepliesWithTheAcceptedGrid()
		{
			Start("listen1");
			// Each key names a personal field and its value the add-on's field to fill; fields the
			// identity lacks come back empty, the password is generated and publickey carries the
			// identity's public key.
			addon.Send("register", "servicename=shop.example", "firstname=fn_f", "zip=zip_f", "birthdate=dob_f", "Nickname=nick_f", "hobby=hobby_f", "password=pw_f", "publickey=pk_f");
			Answer<RegisterChooseIdentity>();
			string firstname = null;
			// proptable is keyed by the localized field names shown to the person, and an edit
			// made there, the nickname, is what gets sent.
			Answer<RegisterAcceptFields>(r =>
			{
				firstname = (string)r.proptable[NetID.Globalization.NetIDResourceManager.GetString("_Text_FirstName")];
				r.proptable["Nickname"] = "annie";
			});
			Assert.Equal("Anna", firstname);
			NetIDServerCommand reg = addon.Decrypt(addon.ReadReply());
			Assert.Equal("Register", reg.Command);
			Assert.Equal("Anna", Field(reg, "fn_f"));
			Assert.Equal("annie", Field(reg, "nick_f"));
			Assert.Equal("", Field(reg, "zip_f"));
			Assert.Equal("1990-01-31", Field(reg, "dob_f"));
			Assert.Equal("", Field(reg, "hobby_f"));
			Assert.True(Field(reg, "pw_f").Length >= 12);
			Assert.Equal(form.idmanagement.GetIDByName("listen1").GetPublicKey(), Field(reg, "pk_f"));
			Assert.False(form.idmanagement.isLocked);
		}
	}
}
