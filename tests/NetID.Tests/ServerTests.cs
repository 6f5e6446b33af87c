/*
 * Tests ServerOperation and an identity's backup against a local server started for each test on a
 * fresh temporary data folder, in which an account is a folder named by its number with a password
 * file and files such as accessfile, publickey and backup. Run always stops the server and deletes
 * the folder, even when the test fails; Registered saves an identity locally under the master
 * password before registering it. One test uses a bare listener instead, to send replies in chosen
 * fragments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AddOn;
using NetID.identity;
using NetID.server;
using NetIDStandIn;
using NetIDStructures;
using Xunit;

namespace NetID.Tests
{
	// Runs against the NetID server stand-in (stubs/NetIDServer) on 127.0.0.1:1975; accounts are written by the test.
	public class ServerTests
	{
		const string Master = "srvmaster";

		static string Account(string data, string number, string password)
		{
			string dir = Path.Combine(data, number);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "password"), password);
			return dir;
		}

		static Identity Registered(string name, string number, string password)
		{
			IdentityManagement idm = IdentityTests.NewManagement();
			idm.EnterPassword(Encoding.UTF8.GetBytes(Master));
			Identity id = IdentityTests.NewIdentity(idm, name); // first save: not registered yet, no backup
			IdentityTests.Stop(idm);
			// The server password given here need not match the account's; the refusal test
			// registers with a wrong one.
			id.Register(number, password, Host(), "2030-01-01");
			return id;
		}

		static NetIDAuthHost Host()
		{
			NetIDAuthHost host = new NetIDAuthHost();
			host.AuthHostIP = "127.0.0.1";
			return host;
		}

		static ServerOperation Open()
		{
			ServerOperation so = new ServerOperation();
			Assert.True(so.ConnectToServer("127.0.0.1"));
			Assert.True(so.GetPublicKey());
			return so;
		}

		static void Run(Action<string> test, CryptMethod symmetric = CryptMethod.AES256)
		{
			string data = Path.Combine(Path.GetTempPath(), "netidsrv-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(data);
			NetIDServer srv = NetIDServer.Start(data, symmetric);
			try { test(data); }
			finally { srv.Stop(); Directory.Delete(data, true); }
		}

		[Fact]
		public void SaveBacksUpToServerAndBackupRestores()
		{
			Run(data =>
			{
				string acc = Account(data, "1001", "pw1");
				Identity id = Registered("srvbackup", "1001", "pw1");
				string path = AppDomain.CurrentDomain.BaseDirectory + "Data\\srvbackup\\srvbackup.idt";
				id.SaveIdentity();
				byte[] saved = File.ReadAllBytes(path);
				// The backup runs on another thread after SaveIdentity returns; this polls up to
				// 150 times 200 ms, about 30 s.
				for (int i = 0; i < 150 && id.LastBackupDate == null; i++) Thread.Sleep(200);
				Assert.NotNull(id.LastBackupDate);
				Thread.Sleep(1500); // the backup thread then writes the identity file once more
				// The server's backup equals the identity file as first saved, before the backup
				// date was written into it.
				Assert.Equal(saved, File.ReadAllBytes(Path.Combine(acc, "backup")));
				Identity reloaded = new Identity();
				reloaded.IdentityPath = path;
				Assert.True(reloaded.LoadIdentity(Master));
				Assert.Equal(id.LastBackupDate, reloaded.LastBackupDate);

				ServerOperation so = Open();
				Assert.Null(so.GetIdentity()); // not logged in
				Assert.True(so.Login("1001", "pw1"));
				Identity restored = new Identity();
				// GetIdentity after login returns the backup, which opens with the master
				// password, not the server password.
				Assert.True(restored.DeserializeIdentityFromMemory(Master, so.GetIdentity()));
				Assert.Equal("srvbackup", restored.IdentityName);
				Assert.Equal("s3cret", Encoding.UTF8.GetString(restored.GetLoginData("mail.example").Password));
				so.Disconect();
			});
		}

		// a server on 1975 that answers one connection's first message with 'writes', 300 ms apart, then closes
		static void ServerAnswers(params string[] writes)
		{
			// ReuseAddress lets this listener take the port just after the previous one closed,
			// and it stops listening after one accept, so the next call can bind again.
			TcpListener fake = new TcpListener(IPAddress.Loopback, 1975);
			fake.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			fake.Start();
			new Thread(delegate ()
			{
				using (Socket c = fake.AcceptSocket())
				{
					fake.Stop();
					byte[] buf = new byte[65536];
					int n = 0, got = 1;
					while (got > 0 && !Encoding.UTF8.GetString(buf, 0, n).EndsWith("</EOT>")) n += got = c.Receive(buf, n, buf.Length - n, SocketFlags.None);
					foreach (string w in writes) { c.Send(Encoding.UTF8.GetBytes(w)); Thread.Sleep(300); }
				}
			}).Start();
		}

		[Fact]
		public void KeyExchangeReadsMarkersSplitAcrossReadsAndRefusesAnUnreadableReply()
		{
			byte[] key = AddOnClient.Serialize(AddOnClient.Command("PublicKey", "Key=" + new RSACryptoServiceProvider(1024).ToXmlString(false), "AsymetricCryptMethod=1", "SymetricCryptMethod=0"));
			// The replies arrive as "</Pi", then "ng>" with the key message and "</E", then "OT>",
			// so both markers are cut between reads.
			ServerAnswers("</Pi", "ng>" + Encoding.UTF8.GetString(key) + "</E", "OT>");
			ServerOperation so = new ServerOperation();
			Assert.True(so.ConnectToServer("127.0.0.1"));
			Assert.True(so.GetPublicKey());

			// A reply holding no command is refused: the connection succeeds but GetPublicKey
			// returns false.
			ServerAnswers("no command</EOT>");
			so = new ServerOperation();
			Assert.True(so.ConnectToServer("127.0.0.1"));
			Assert.False(so.GetPublicKey());
		}

		[Fact]
		public void AccountCallsChangeTheServerAccount()
		{
			Run(data =>
			{
				string acc = Account(data, "1002", "pw1");
				byte[] access = Encoding.UTF8.GetBytes("access file of 1002");
				File.WriteAllBytes(Path.Combine(acc, "accessfile"), access);
				ServerOperation so = Open();
				Bitmap bmp = so.BeginRegister();
				Assert.NotNull(bmp);
				Assert.True(bmp.Width > 0);
				Assert.False(so.BlockIdentity()); // not logged in
				Assert.True(so.Login("1002", "pw1"));
				Assert.Equal(access, so.GetAccessFile());
				Assert.True(so.BlockIdentity());
				// LoginFromFile reports the blocked state of the account whose access file matches
				// and returns null for bytes matching none.
				Assert.True(so.LoginFromFile(access).isblocked);
				Assert.True(so.UnblockIdentity());
				LoginFromFileAttr lf = so.LoginFromFile(access);
				Assert.Equal("1002", lf.NetIDNumber);
				Assert.False(lf.isblocked);
				Assert.Null(so.LoginFromFile(Encoding.UTF8.GetBytes("no such file")));
				string key = Encoding.UTF8.GetString(new IdentityEncyption().GeneratePersonalKeys().PublicKey);
				Assert.True(so.PutPublicKey(key));
				Assert.Equal(key, File.ReadAllText(Path.Combine(acc, "publickey")));
				// The new password takes effect on the server: a fresh connection refuses the old
				// one.
				Assert.True(so.ChangePassword("pw2"));
				so.Disconect();

				so = Open();
				Assert.False(so.Login("1002", "pw1"));
				Assert.True(so.Login("1002", "pw2"));
				so.Disconect();
			}, CryptMethod.AES128); // a server that names AES128 for the transport
		}

		[Fact]
		public void RegistrationExtensionAndWrongPasswordAreRefused()
		{
			Run(data =>
			{
				string acc = Account(data, "1003", "pw1");
				// The account's password differs from the one registered here, so the identity's
				// backup is refused and leaves no backup file or date.
				Identity id = Registered("srvrefuse", "1003", "wrong");
				id.SaveIdentity(); // its backup fails: wrong server password
				ServerOperation so = Open();
				Assert.False(so.Login("1003", "wrong"));
				Assert.False(so.BackupData(new byte[] { 1, 2, 3 }));
				Assert.True(so.Login("1003", "pw1"));
				Identity fresh = new Identity();
				// Unknown registration and extension codes are refused, leaving the fresh identity
				// without a number and the registered one's expiry unchanged.
				Assert.Null(so.Register("CODE-1", "REG-1", fresh, Host()));
				Assert.Equal("", fresh.NetIDNumber);
				Assert.False(so.ExtendActivation("EXT-1", id));
				Assert.Equal("2030-01-01", id.ActivationExpirationDate);
				so.Disconect();
				Thread.Sleep(2000);
				Assert.Null(id.LastBackupDate);
				Assert.False(File.Exists(Path.Combine(acc, "backup")));
				// Only the account folder remains, so the refused registration made no new
				// account.
				Assert.Equal(new[] { acc }, Directory.GetDirectories(data));
			});
		}
	}
}
