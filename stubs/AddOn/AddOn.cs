// Stand-in for the browser add-on, the peer of NetID's listener on TCP 909: it exchanges RSA keys
// (getpublickey), then sends each command as an encrypted NetIDTransport and reads the replies.
// Usage: mono AddOn.exe [-aes128] <command> field=value ... [-- <command> field=value ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using NetID.server;
using NetIDStructures;

namespace AddOn
{
	public class AddOnClient : IDisposable
	{
		static readonly byte[] EOT = Encoding.UTF8.GetBytes("</EOT>");
		TcpClient tcp;
		NetworkStream stream;
		readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
		public string ListenerKey;
		// the transport's Rijndael, asked for in getpublickey: AES256 (a 256-bit block) or AES128
		public CryptMethod Symmetric = CryptMethod.AES256;
		int Bits { get { return Symmetric == CryptMethod.AES128 ? 128 : 256; } }

		/// <summary>Connects (retrying until timeoutMs while the port is not listening yet)</summary>
		public void Connect(string host, int port, int timeoutMs)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (true)
			{
				try { tcp = new TcpClient(host, port); break; }
				catch (SocketException) { if (DateTime.Now > end) throw; System.Threading.Thread.Sleep(200); }
			}
			tcp.ReceiveTimeout = timeoutMs;
			stream = tcp.GetStream();
		}

		/// <summary>Key exchange: sends our public key in a plain transport, keeps the listener's key</summary>
		public string GetPublicKey()
		{
			NetIDServerCommand comm = Command("getpublickey", "PublicKey=" + rsa.ToXmlString(false), "AsymetricCryptMethod=" + (int)AsymCryptMethod.RSA2048, "SymetricCryptMethod=" + (int)Symmetric);
			NetIDTransport t = new NetIDTransport();
			t.Data = Serialize(comm);
			Write(Serialize(t));
			byte[] reply = ReadReply();
			NetIDServerCommand key = (NetIDServerCommand)Deserialize(typeof(NetIDServerCommand), reply);
			foreach (NetIDServerAttribute a in key.Attributes)
				if (a.RequestedField == "Key") ListenerKey = Encoding.UTF8.GetString(a.ReturnField);
			return Text(reply);
		}

		public static NetIDServerCommand Command(string command, params string[] fields)
		{
			NetIDServerCommand comm = new NetIDServerCommand();
			comm.Command = command;
			comm.Attributes = new NetIDServerAttribute[fields.Length];
			for (int i = 0; i < fields.Length; i++)
			{
				int eq = fields[i].IndexOf('=');
				comm.Attributes[i].RequestedField = eq < 0 ? fields[i] : fields[i].Substring(0, eq);
				comm.Attributes[i].ReturnField = Encoding.UTF8.GetBytes(eq < 0 ? "" : fields[i].Substring(eq + 1));
			}
			return comm;
		}

		/// <summary>Sends a command encrypted: RSA envelope with the Rijndael key+IV, Rijndael data, SHA1/RSA signature</summary>
		public void Send(string command, params string[] fields)
		{
			RijndaelManaged sym = new RijndaelManaged();
			sym.BlockSize = Bits; sym.KeySize = Bits;
			sym.GenerateKey(); sym.GenerateIV();
			byte[] key = new byte[sym.Key.Length + sym.IV.Length];
			sym.Key.CopyTo(key, 0); sym.IV.CopyTo(key, sym.Key.Length);
			NetIDTransport t = new NetIDTransport();
			t.Data = ServerCryptography.EncryptRijandel(key, Serialize(Command(command, fields)), Bits);
			t.Envelope.Data = ServerCryptography.EncryptRSA(key, ListenerKey);
			t.Sign.HashType = HashTypes.SHA512;
			t.Sign.Sign = ServerCryptography.SignDataSHA1RSA(rsa.ToXmlString(true), t.Data);
			Write(Serialize(t));
		}

		public byte[] Call(string command, params string[] fields)
		{
			Send(command, fields);
			return ReadReply();
		}

		/// <summary>Reads one reply up to "</EOT>" (without it); null when the listener closed the connection</summary>
		public byte[] ReadReply()
		{
			MemoryStream ms = new MemoryStream();
			byte[] buf = new byte[4096];
			while (!EndsWithEOT(ms))
			{
				int n = stream.Read(buf, 0, buf.Length);
				if (n <= 0) return null;
				ms.Write(buf, 0, n);
			}
			byte[] all = ms.ToArray();
			Array.Resize(ref all, all.Length - EOT.Length);
			return all;
		}

		static bool EndsWithEOT(MemoryStream ms)
		{
			if (ms.Length < EOT.Length) return false;
			byte[] b = ms.GetBuffer();
			for (int i = 0; i < EOT.Length; i++)
				if (b[ms.Length - EOT.Length + i] != EOT[i]) return false;
			return true;
		}

		/// <summary>The command inside an encrypted transport reply, null when the reply is no transport or fails its signature</summary>
		public NetIDServerCommand Decrypt(byte[] reply)
		{
			NetIDTransport t;
			try { t = (NetIDTransport)Deserialize(typeof(NetIDTransport), reply); }
			catch (InvalidOperationException) { return null; }
			if (t.Envelope.Data == null || t.Sign.Sign == null || !ServerCryptography.VerifySignedDataSHA1RSA(ListenerKey, t.Data, t.Sign.Sign)) return null;
			byte[] key = ServerCryptography.DecryptRSA(t.Envelope.Data, rsa.ToXmlString(true));
			return (NetIDServerCommand)Deserialize(typeof(NetIDServerCommand), ServerCryptography.DecryptRijandel(key, t.Data, Bits));
		}

		/// <summary>A reply as text: the decrypted command's fields, else the bytes as text</summary>
		public string Show(byte[] reply)
		{
			if (reply == null) return "(connection closed)";
			NetIDServerCommand comm = Decrypt(reply);
			if (comm == null) return Text(reply);
			StringBuilder sb = new StringBuilder(comm.Command);
			if (comm.Attributes != null)
				foreach (NetIDServerAttribute a in comm.Attributes)
					sb.Append("\n  " + a.RequestedField + "=" + (a.ReturnField == null ? "" : Encoding.UTF8.GetString(a.ReturnField)));
			return sb.ToString();
		}

		static string Text(byte[] b)
		{
			return Encoding.UTF8.GetString(b);
		}

		public static byte[] Serialize(object o)
		{
			MemoryStream ms = new MemoryStream();
			StreamWriter w = new StreamWriter(ms);
			new XmlSerializer(o.GetType()).Serialize(w, o);
			w.Close();
			return ms.ToArray();
		}

		// read as a strict XML reader does: nothing but white space may follow the root element
		static object Deserialize(Type type, byte[] data)
		{
			return new XmlSerializer(type).Deserialize(XmlReader.Create(new MemoryStream(data)));
		}

		// The message, then "</EOT>"
		void Write(byte[] data)
		{
			stream.Write(data, 0, data.Length);
			stream.Write(EOT, 0, EOT.Length);
		}

		public void Dispose()
		{
			if (tcp != null) tcp.Close();
		}

		static int Main(string[] args)
		{
			List<List<string>> commands = new List<List<string>>();
			bool aes128 = args.Length > 0 && args[0] == "-aes128";
			foreach (string arg in aes128 ? args.Skip(1) : args)
				if (arg == "--" || commands.Count == 0) commands.Add(arg == "--" ? new List<string>() : new List<string> { arg });
				else commands[commands.Count - 1].Add(arg);
			using (AddOnClient client = new AddOnClient())
			{
				client.Symmetric = aes128 ? CryptMethod.AES128 : CryptMethod.AES256;
				client.Connect("127.0.0.1", 909, 30000);
				client.tcp.ReceiveTimeout = 0;
				Console.WriteLine("getpublickey -> " + client.GetPublicKey());
				foreach (List<string> c in commands)
				{
					if (c.Count == 0) continue;
					Console.WriteLine(c[0] + " -> " + client.Show(client.Call(c[0], c.GetRange(1, c.Count - 1).ToArray())));
				}
			}
			return 0;
		}
	}
}
