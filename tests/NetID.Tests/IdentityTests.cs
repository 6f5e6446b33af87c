/*
 * Shared helpers for the other test classes, plus tests of identity storage. A test first gets an
 * IdentityManagement whose notify window already runs its message loop, gives it a master password
 * so NewIdentity can save, and ends by stopping that window's thread; every call touching a window
 * goes through Run, on the window's own thread. The tests cover the notify window's request list,
 * opening saved identities by master password, and an identity's saving, attached files, generated
 * passwords and deletion.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NetID.identity;
using NetID.listener;
using NetIDStructures;
using Xunit;

namespace NetID.Tests
{
	public class IdentityTests
	{
		/// <summary>
		/// Deletes any saved folder of that name first, so each call starts from scratch; the
		/// identity gets new personal keys and one WWW login for mail.example, and AddNewIdentity
		/// saves it under the management's password, which later tests reload.
		/// </summary>
		internal static Identity NewIdentity(IdentityManagement idm, string name)
		{
			if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + name))
				Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + name, true);
			Identity id = new Identity();
			id.IdentityName = name;
			NetIDPersonalData pdata = new NetIDPersonalData();
			pdata.FirstName = "Anna";
			pdata.DateOfBirth = "1990-01-31T00:00:00";
			pdata.emails = new string[0]; pdata.Phones = new string[0]; pdata.Mobiles = new string[0];
			pdata.Keys = new IdentityEncyption().GeneratePersonalKeys();
			id.FillPersonalData(pdata);
			NetIDLoginData ld = new NetIDLoginData();
			ld.ServiceName = "mail.example"; ld.ServiceType = "WWW";
			ld.Login = Encoding.UTF8.GetBytes("anna"); ld.Password = Encoding.UTF8.GetBytes("s3cret");
			id.AddLoginData(ld);
			idm.AddNewIdentity(id);
			return id;
		}

		// an IdentityManagement once the thread of its notify window has made the window and runs its loop, as NetID's
		// start waits for it (Form1.ShowAdv): libgdiplus crashes now and then when several threads make windows at once
		internal static IdentityManagement NewManagement()
		{
			IdentityManagement idm = new IdentityManagement();
			// The window is made on another thread and may not exist yet; this polls up to 200
			// times 50 ms, about 10 s.
			for (int i = 0; i < 200 && (idm._NotifyWindow == null || !idm._NotifyWindow.IsHandleCreated); i++) Thread.Sleep(50);
			Assert.True(idm._NotifyWindow != null && idm._NotifyWindow.IsHandleCreated, "no notify window");
			// An empty call returns only once the window's thread is pumping messages, not merely
			// once the handle exists.
			Run(idm._NotifyWindow, delegate { });
			return idm;
		}

		// ends the notify window, as NetID's close does, and waits for its thread
		internal static void Stop(IdentityManagement idm)
		{
			Run(idm._NotifyWindow, idm.StopNotifyWnd);
			Assert.True(idm.NotifyThread.Join(10000));
		}

		// runs 'act' on the thread of 'control' and waits for it at most 10 s
		internal static void Run(Control control, MethodInvoker act)
		{
			IAsyncResult done = control.BeginInvoke(act);
			Assert.True(done.AsyncWaitHandle.WaitOne(10000), "no answer from the thread of a " + control.GetType().Name);
			control.EndInvoke(done);
		}

		[Fact]
		public void NotifyWindowListsRegisterRequests()
		{
			IdentityManagement idm = NewManagement();
			ListenerThread request = new ListenerThread(idm, null);
			request.ServiceRequest = new NetIDServiceRequest();
			request.ServiceRequest.ServiceName = "register.example";
			request.commandsList.Add("register");
			Run(idm._NotifyWindow, delegate { idm.AddLoginRequestToList(request); });
			ListenerTests.Pending(idm, "register.example");
			Run(idm._NotifyWindow, delegate { idm.RemoveLoginRequestFromList(request); });
			ListenerTests.Pending(idm, "register.example", false);
			Stop(idm);
		}

		[Fact]
		public void SavedIdentityLoadsOnlyWithItsPassword()
		{
			IdentityManagement idm = NewManagement();
			idm.EnterPassword(Encoding.UTF8.GetBytes("master"));
			NewIdentity(idm, "idtest");

			// Each further management reads the saved folder from disk, so the loaded login proves
			// the save; with another password the identity must not load at all.
			IdentityManagement again = NewManagement();
			again.LoadIdentities("master");
			Identity loaded = again.GetIDByName("idtest");
			Assert.NotNull(loaded);
			Assert.Equal("s3cret", Encoding.UTF8.GetString(loaded.GetLoginData("mail.example").Password));
			Assert.Equal("Anna", loaded.GetPersonalData().FirstName);

			IdentityManagement wrong = NewManagement();
			wrong.LoadIdentities("other");
			Assert.Null(wrong.GetIDByName("idtest"));
			foreach (IdentityManagement m in new[] { idm, again, wrong }) Stop(m);
		}
		[Fact]
		public void LoginDataFilesPasswordsAndDeletion()
		{
			IdentityManagement idm = NewManagement();
			idm.EnterPassword(Encoding.UTF8.GetBytes("files"));
			Identity id = NewIdentity(idm, "filetest");
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Holding the identity file open with FileShare.None makes SaveIdentity return false;
			// once the stream is closed, the same save succeeds.
			using (new FileStream(dir + "Data/filetest/filetest.idt", FileMode.Open, FileAccess.Read, FileShare.None))
				Assert.False(id.SaveIdentity());
			Assert.True(id.SaveIdentity());
			Assert.Equal(new[] { "WWW" }, id.GetServiceTypeList());
			id.RemoveLoginData(id.GetLoginData("mail.example"));
			Assert.Equal(0, id.GetLoginDataCount());

			byte[] content = Encoding.UTF8.GetBytes("a file of the identity");
			File.WriteAllBytes(dir + "report.txt", content);
			NetIDOtherDataFileList etr = new NetIDOtherDataFileList();
			etr.FileName = "report.txt";
			id.AddOtherDataFile(etr, dir + "report.txt");
			// The second add of the same file keeps both and renames the copy with digits before
			// the extension, such as report.txt and report<digits>.txt.
			id.AddOtherDataFile(etr, dir + "report.txt");
			NetIDOtherDataFileList second = (NetIDOtherDataFileList)id.GetOtherDataFiles()[1];
			Assert.Matches(@"^report\d+\.txt$", second.FileName);
			// The stored copy differs from the source bytes, yet SaveFileToDisc writes back the
			// original content.
			Assert.NotEqual(content, File.ReadAllBytes(dir + "Data/filetest/Files/report.txt"));
			Directory.CreateDirectory(dir + "out");
			id.SaveFileToDisc(second, dir + "out");
			Assert.Equal(content, File.ReadAllBytes(dir + "out/" + second.FileName));
			id.RemoveOtherDataFile(second);
			Assert.False(File.Exists(dir + "Data/filetest/Files/" + second.FileName));
			Assert.Single(id.GetOtherDataFiles());
			foreach (string name in new[] { "notes.jpeg", "ab" })
			{
				File.WriteAllBytes(dir + name, content);
				etr.FileName = name;
				id.AddOtherDataFile(etr, dir + name);
				id.AddOtherDataFile(etr, dir + name);
			}
			// After the removal index 0 is report.txt, then two notes.jpeg and two ab entries, so
			// 2 and 4 are the renamed copies; a name without extension gets its digits at the end.
			Assert.Matches(@"^notes\d+\.jpeg$", ((NetIDOtherDataFileList)id.GetOtherDataFiles()[2]).FileName);
			Assert.Matches(@"^ab\d+$", ((NetIDOtherDataFileList)id.GetOtherDataFiles()[4]).FileName);

			string password = id.GeneratePassword();
			Assert.InRange(password.Length, 12, 29);
			Assert.DoesNotMatch(@"[<>;/\\:]", password);

			idm.DeleteIdentity(id);
			Assert.Null(idm.GetIDByName("filetest"));
			Assert.False(Directory.Exists(dir + "Data/filetest"));
			Stop(idm);
		}
	}
}
