// Stand-in for the NetID sign-in and backup server (TCP 1975), the peer of NetID.server.ServerOperation.
// Accounts live in the data folder, one folder per NetID number holding the files "password" and, where set,
// "accessfile", "blocked", "publickey" and "backup". Register and ExtendRegistration always refuse.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using NetID.server;
using NetIDStructures;

namespace NetIDStandIn
{
    public class NetIDServer
    {
        private string folder, publicKey, privateKey;
        private TcpListener listener;
        private CryptMethod symmetric;
        private int Bits { get { return symmetric == CryptMethod.AES128 ? 128 : 256; } }

        static void Main(string[] args)
        {
            Directory.CreateDirectory(args[0]);
            Start(args[0]);
            Console.WriteLine("NetID server stand-in on 127.0.0.1:1975, accounts in " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        // symmetric: the transport's Rijndael that the server names in its public key answer
        public static NetIDServer Start(string folder, CryptMethod symmetric = CryptMethod.AES256)
        {
            NetIDServer s = new NetIDServer();
            s.folder = folder;
            s.symmetric = symmetric;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            s.publicKey = rsa.ToXmlString(false);
            s.privateKey = rsa.ToXmlString(true);
            s.listener = new TcpListener(IPAddress.Loopback, 1975);
            s.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.listener.Start();
            new Thread(s.Accept) { IsBackground = true }.Start();
            return s;
        }

        public void Stop() { listener.Stop(); }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket c = listener.AcceptSocket();
                    new Thread(delegate () { Serve(c); }) { IsBackground = true }.Start();
                }
            }
            catch { }
        }

        private void Serve(Socket c)
        {
            string clientKey = null, number = null;
            try
            {
                byte[] msg;
                while ((msg = Receive(c)) != null)
                {
                    NetIDTransport tr = (NetIDTransport)Load(typeof(NetIDTransport), msg);
                    NetIDServerCommand cmd = null;
                    if (tr.Envelope.Data == null || tr.Envelope.Data.Length == 0)
                    {
                        cmd = (NetIDServerCommand)Load(typeof(NetIDServerCommand), tr.Data);
                        if (cmd.Command != "GetPublicKey") { Send(c, "ERR"); continue; }
                        clientKey = Encoding.UTF8.GetString(Attr(cmd, "PublicKey"));
                        Send(c, Save(Command("PublicKey", "Key", Encoding.UTF8.GetBytes(publicKey),
                            "AsymetricCryptMethod", Encoding.UTF8.GetBytes(((int)AsymCryptMethod.RSA2048).ToString()), "SymetricCryptMethod", Encoding.UTF8.GetBytes(((int)symmetric).ToString()))));
                        continue;
                    }
                    if (clientKey != null && tr.Sign.Sign != null && ServerCryptography.VerifySignedDataSHA1RSA(clientKey, tr.Data, tr.Sign.Sign))
                    {
                        byte[] key = ServerCryptography.DecryptRSA(tr.Envelope.Data, privateKey);
                        if (key != null) cmd = (NetIDServerCommand)Load(typeof(NetIDServerCommand), ServerCryptography.DecryptRijandel(key, tr.Data, Bits));
                    }
                    if (cmd == null) { Send(c, "ERR"); continue; }
                    if (cmd.Command == "ShutDown") break;
                    string reply = "ERR";
                    NetIDServerCommand answer = null;
                    string dir = number == null ? null : Path.Combine(folder, number);
                    switch (cmd.Command)
                    {
                        case "Login":
                            number = null;
                            string user = Encoding.UTF8.GetString(Attr(cmd, "username"));
                            string pass = Path.Combine(Path.Combine(folder, user), "password");
                            if (user.Length > 0 && user.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && user != ".." && File.Exists(pass)
                                && File.ReadAllText(pass).TrimEnd('\r', '\n') == Encoding.UTF8.GetString(Attr(cmd, "password")))
                            { number = user; reply = "OK"; }
                            break;
                        case "LoginFromFile":
                            byte[] data = Attr(cmd, "Data");
                            foreach (string d in Directory.GetDirectories(folder))
                            {
                                string af = Path.Combine(d, "accessfile");
                                if (data == null || !File.Exists(af) || Convert.ToBase64String(File.ReadAllBytes(af)) != Convert.ToBase64String(data)) continue;
                                bool blocked = File.Exists(Path.Combine(d, "blocked"));
                                if (!blocked) number = Path.GetFileName(d);
                                answer = Command("LoginFromFile", "Number", Encoding.UTF8.GetBytes(Path.GetFileName(d)), "Status", Encoding.UTF8.GetBytes(blocked.ToString()));
                                break;
                            }
                            break;
                        case "BeginRegister":
                            answer = Command("RegisterData", "Image", BlankImage());
                            break;
                        case "Register":
                        case "ExtendRegistration":
                            break; // licence check: activation and licence extension are always refused
                        default:
                            if (dir == null) break;
                            reply = "OK";
                            switch (cmd.Command)
                            {
                                case "BackupData": File.WriteAllBytes(Path.Combine(dir, "backup"), Attr(cmd, "BackupData")); break;
                                case "ChangePassword": File.WriteAllText(Path.Combine(dir, "password"), Encoding.UTF8.GetString(Attr(cmd, "password"))); break;
                                case "BlockIdentity": File.WriteAllText(Path.Combine(dir, "blocked"), "True"); break;
                                case "UnblockIdentity": File.Delete(Path.Combine(dir, "blocked")); break;
                                case "PutPublicKey": File.WriteAllText(Path.Combine(dir, "publickey"), Encoding.UTF8.GetString(Attr(cmd, "Key"))); break;
                                case "GetIdentity": answer = FileCommand("Identity", dir, "backup"); reply = "ERR"; break;
                                case "GetAccessFile": answer = FileCommand("AccessFile", dir, "accessfile"); reply = "ERR"; break;
                                default: reply = "ERR"; break;
                            }
                            break;
                    }
                    if (answer != null) Send(c, Seal(answer, clientKey));
                    else Send(c, reply);
                }
            }
            catch { }
            c.Close();
        }

        // Reads one message: everything up to the "</EOT>" the client sends after it.
        private static byte[] Receive(Socket c)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[8192];
            while (ms.Length < 6 || Encoding.ASCII.GetString(ms.GetBuffer(), (int)ms.Length - 6, 6) != "</EOT>")
            {
                int n = c.Receive(buf);
                if (n <= 0) return null;
                ms.Write(buf, 0, n);
            }
            byte[] msg = new byte[ms.Length - 6];
            Array.Copy(ms.GetBuffer(), msg, msg.Length);
            return msg;
        }

        private static void Send(Socket c, string reply) { Send(c, Encoding.UTF8.GetBytes(reply)); }

        // The reply, then "</EOT>"
        private static void Send(Socket c, byte[] reply)
        {
            c.Send(reply);
            c.Send(Encoding.ASCII.GetBytes("</EOT>"));
        }

        // Encrypts an answer for the client: Rijndael data, its key+IV under the client's RSA key, signed by the server.
        private byte[] Seal(NetIDServerCommand answer, string clientKey)
        {
            RijndaelManaged r = new RijndaelManaged();
            r.BlockSize = Bits; r.KeySize = Bits; r.GenerateKey(); r.GenerateIV();
            byte[] key = new byte[r.Key.Length + r.IV.Length];
            r.Key.CopyTo(key, 0); r.IV.CopyTo(key, r.Key.Length);
            NetIDTransport t = new NetIDTransport();
            t.Data = ServerCryptography.EncryptRijandel(key, Save(answer), Bits);
            t.Envelope.Data = ServerCryptography.EncryptRSA(key, clientKey);
            t.Sign.HashType = HashTypes.SHA512;
            t.Sign.Sign = ServerCryptography.SignDataSHA1RSA(privateKey, t.Data);
            return Save(t);
        }

        private static NetIDServerCommand FileCommand(string name, string dir, string file)
        {
            string path = Path.Combine(dir, file);
            return File.Exists(path) ? Command(name, name, File.ReadAllBytes(path)) : null;
        }

        private static byte[] BlankImage()
        {
            using (Bitmap bmp = new Bitmap(160, 40))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private static NetIDServerCommand Command(string name, params object[] fields)
        {
            NetIDServerCommand cmd = new NetIDServerCommand();
            cmd.Command = name;
            cmd.Attributes = new NetIDServerAttribute[fields.Length / 2];
            for (int i = 0; i < cmd.Attributes.Length; i++)
            {
                cmd.Attributes[i].RequestedField = (string)fields[2 * i];
                cmd.Attributes[i].ReturnField = (byte[])fields[2 * i + 1];
            }
            return cmd;
        }

        private static byte[] Attr(NetIDServerCommand cmd, string field)
        {
            if (cmd.Attributes != null)
                foreach (NetIDServerAttribute a in cmd.Attributes)
                    if (a.RequestedField == field) return a.ReturnField ?? new byte[0];
            return new byte[0];
        }

        // read as a strict XML reader does: nothing but white space may follow the root element
        private static object Load(Type type, byte[] xml)
        {
            return new XmlSerializer(type).Deserialize(XmlReader.Create(new MemoryStream(xml)));
        }

        private static byte[] Save(object o)
        {
            MemoryStream ms = new MemoryStream();
            new XmlSerializer(o.GetType()).Serialize(ms, o);
            return ms.ToArray();
        }
    }
}
