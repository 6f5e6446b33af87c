/*
 * Acts as a client for a NetID server over one TCP socket on port 1975. Each public operation
 * builds a NetIDServerCommand, serializes it to XML, wraps it in a NetIDTransport, sends it
 * followed by an "</EOT>" marker and reads the reply up to that marker. Calls must come in order:
 * ConnectToServer opens the socket, GetPublicKey exchanges keys, then the other commands run, and
 * Disconect ends the session. Once GetPublicKey has stored the server's key and cipher choices,
 * PrepareTrasport encrypts and signs every outgoing payload and ParseRequest verifies and decrypts
 * replies; before that, payloads travel as plain XML. The socket and the server key fields are
 * state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml.Serialization;
using NetID.identity;
using NetIDStructures;
using System.Drawing;
namespace NetID.server
{
    /// <summary>
    /// Zawiera metody odwzorowujące działanie serwera uwerzytelniania NetID
    /// </summary>
    public class ServerOperation
    {
        /// <summary>
        /// This instance's RSA key pair as XML strings. The public half goes to the server in
        /// GetPublicKey. The private half signs outgoing data in PrepareTrasport and unwraps the
        /// symmetric key of replies in DecryptProtocol.
        /// </summary>
        private string _PublicKey;
        private string _PrivateKey;
        /// <summary>
        /// Stays null until GetPublicKey reads a "Key" attribute. Whether it is empty decides, in
        /// PrepareTrasport and ParseRequest, whether messages are encrypted or plain.
        /// </summary>
        private string _ServerPublicKey;
        /// <summary>
        /// Set from the server's reply in GetPublicKey. DecryptProtocol reads it to pick the RSA
        /// call; until it is set it holds the enum's default value.
        /// </summary>
        private AsymCryptMethod _ServerAsymetricCryptMethod;
        /// <summary>
        /// Cipher size the server agreed to. PrepareTrasport only builds a key for AES256 or
        /// AES128, and DecryptProtocol uses it to pick the matching Rijndael block size.
        /// </summary>
        private CryptMethod _ServerSymetricCryptMethod;
        /// <summary>
        /// Byte count returned by the last payload Send in SendData. The marker Send that follows
        /// it is not counted.
        /// </summary>
        int sended;
        //zwykly socket
        private Socket _worksocket = null;
        
        /// <summary>
        /// Inicjalizuje klasę ServerOeration, generuje parę kluczy do komunikacji asymetrycznej
        /// </summary>
        public ServerOperation()
        {
            // Each instance made this way gets a fresh 2048-bit pair. ToXmlString(false) exports
            // only the public parameters, and ToXmlString(true) also exports the private ones.
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
            this._PublicKey = rsa.ToXmlString(false);
            this._PrivateKey = rsa.ToXmlString(true);
        }

        /// <summary>
        /// Inicjalizuje klasę ServerOperation
        /// </summary>
        public ServerOperation(string publickey, string privatekey)
        {
            // Lets a caller reuse a stored key pair instead of generating one. The strings are
            // passed unchanged to the ServerCryptography calls.
            this._PrivateKey = privatekey;
            this._PublicKey = publickey;
        }

        /// <summary>
        /// Rozłącza klienta
        /// </summary>
        public void Disconect()
        {
            // Every exception is swallowed here and in ShutDown, so calling this on an instance
            // that never connected (socket still null) just returns.
            try
            {
                // ShutDown goes first so the server receives the command while the socket is still
                // open.
                this.ShutDown();
                _worksocket.Shutdown(SocketShutdown.Both);
                _worksocket.Close();
                // Clearing the field makes later SendData calls return null instead of using a
                // closed socket.
                _worksocket = null;
            }
            catch { }
            
        }

        /// <summary>
        /// Proba polaczenia sie z serverem NetID
        /// </summary>
        /// <param name="ServerName">Adres IP lub nazwa komputera</param>
        public bool ConnectToServer(string ServerName)
        {
            // A DNS or socket exception becomes false, as does a null socket from ConnectSocket
            // when no resolved address accepted the connection.
            try
            {
                // The port is fixed at 1975; only the host comes from the caller.
                _worksocket = ConnectSocket(ServerName, 1975);

                if (_worksocket != null) 
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries every address that DNS returns for the host, in order, and returns the first
        /// socket that connects. It returns null if none does.
        /// </summary>
        private Socket ConnectSocket(string server, int port)
        {
            Socket s = null;
            IPHostEntry hostEntry = null;

            // Get host related information.
            hostEntry = Dns.Resolve(server);
            
            // Loop through the AddressList to obtain the supported AddressFamily. This is to avoid
            // an exception that occurs when the host IP Address is not compatible with the address family
            // (typical in the IPv6 case).
            foreach(IPAddress address in hostEntry.AddressList)
            {
                // The socket is created with each endpoint's own address family, so IPv4 and IPv6
                // entries can both be tried.
                IPEndPoint ipe = new IPEndPoint(address, port);
                Socket tempSocket =
                    new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                
                // A failed connect closes the temporary socket so its handle is released before
                // the next address is tried.
                try { tempSocket.Connect(ipe); }
                catch { tempSocket.Close(); continue; }
                    
                if(tempSocket.Connected)
                {
                    s = tempSocket;
                    break;
                }
                else
                {
                    continue;
                }
            }
            return s;
        }

        /// <summary>
        /// Sends one framed request and collects the reply. The request is the payload followed by
        /// a separate "&lt;/EOT&gt;" send. The reply is gathered in chunks of up to 1023 bytes,
        /// every "&lt;/Ping&gt;" marker is removed, and reading stops at "&lt;/EOT&gt;". The result
        /// is null when the socket or data is null, when the peer closes the connection mid-reply,
        /// or on any exception.
        /// </summary>
        private byte[] SendData(byte[] data)
        {
            if (_worksocket != null)
            {
                try
                {
                    if (data != null)
                    {
                        this.sended = this._worksocket.Send(data);
                        // The end marker is sent as a second Send on the same stream; the
                        // receiving side sees it right after the payload bytes.
                        this._worksocket.Send(System.Text.Encoding.UTF8.GetBytes("</EOT>"));
                        int got;
                        int total = 0; 
                        byte[] retdata = null;
                        // Receive buffer, reused for every chunk; only its first 'got' bytes are
                        // valid after each call.
                        byte[] dat = new byte[1023];
                        bool isend = false;
                        string stringret = "";
                        // The loop also ends once total reaches 1024*10000 = 10,240,000 raw bytes
                        // (removed pings included). In that case the collected data is returned
                        // without having found an end marker.
                        do
                        {
                            // A return of 0 means the peer closed the connection. Everything
                            // gathered so far is then discarded and null is returned.
                            got = _worksocket.Receive(dat, dat.Length, 0);
                            if (got == 0) return null;
                            total += got;
                            // First chunk: copy exactly 'got' bytes, so the array never carries
                            // unused buffer slack.
                            if (retdata == null)
                            {
                                retdata = new byte[got];
                                for (int i = 0; i < retdata.Length; i++)
                                    retdata[i] = dat[i];
                            }
                            else
                            {
                                // Later chunks grow the array by copying. For example, 1023 bytes
                                // held plus a 500-byte chunk gives a new 1523-byte array with the
                                // chunk at offset 1023.
                                byte[] tmpback = retdata;
                                retdata = new byte[tmpback.Length + got];
                                tmpback.CopyTo(retdata, 0);
                                for (int i = 0; i < got; i++)
                                    retdata[tmpback.Length + i] = dat[i];
                            }

                            // a marker may straddle two chunks: look from 6 bytes before this chunk (ASCII keeps one char a byte)
                            int from = Math.Max(0, retdata.Length - got - 6);
                            // Only the tail is decoded. With retdata at 1523 bytes and got 500,
                            // from = 1017, so 506 bytes are scanned instead of the whole reply.
                            stringret = System.Text.Encoding.ASCII.GetString(retdata, from, retdata.Length - from);
                            int ping;
                            // Each hit is removed from both the byte array and the decoded string.
                            // This keeps string index ping matching byte offset from + ping for
                            // the next search and for the EOT lookup.
                            while ((ping = stringret.IndexOf("</Ping>")) > -1)
                            {
                                // Shifts everything after the 7-byte marker left over it, then the
                                // resize drops the now-duplicated last 7 bytes.
                                Array.Copy(retdata, from + ping + 7, retdata, from + ping, retdata.Length - from - ping - 7);
                                Array.Resize(ref retdata, retdata.Length - 7);
                                stringret = stringret.Remove(ping, 7);
                            }

                            // When found, the reply is cut at from + eot. This drops the marker
                            // and any bytes that arrived after it in the same chunk.
                            int eot = stringret.IndexOf("</EOT>");
                            if (eot > -1)
                            {
                                isend = true;
                                Array.Resize(ref retdata, from + eot);
                            }

                        } while (!isend && total < (1024 * 10000));
                        return retdata;
                    }
                }
                catch { return null; }
            }
            // Reached when the socket is null or data is null.
            return null;
        }

        /// <summary>
        /// Turns a command into XML bytes in the UTF-8 encoding that StreamWriter uses by default.
        /// Any serialization error gives null, and every public caller then skips the send or gets
        /// null back.
        /// </summary>
        private byte[] PrepareNetIDServerCommand(NetIDServerCommand comm)
        {
            try
            {
                XmlSerializer xse = new XmlSerializer(typeof(NetIDServerCommand));
                MemoryStream ms = new MemoryStream();
                TextWriter tx = new StreamWriter(ms);
                xse.Serialize(tx, comm);
                // Closing the writer flushes its buffer into the MemoryStream. Without it ToArray
                // would miss text. ToArray still works on the closed stream.
                tx.Close();
                return ms.ToArray();    
            }
            catch { return null; }
        }
        /// <summary>
        /// Wylacza serwer
        /// </summary>
        public void ShutDown()
        {
            // Fire-and-forget: no reply is read. It goes through PrepareTrasport, so it is
            // encrypted when a server key is known. A null buffer or socket just throws into the
            // empty catch.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "ShutDown";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            try
            {
                _worksocket.Send(sendbuf);
                _worksocket.Send(System.Text.Encoding.UTF8.GetBytes("</EOT>"));
            }
            catch { }
        }

       
        /// <summary>
        /// Zmiania haslo w identyfikatorze
        /// </summary>
        /// <param name="newpassword">Nowe haslo identyfikatora</param>
        /// <returns>True jesli operacja sie powiodla</returns>
        public bool ChangePassword(string newpassword)
        {
            // Success is judged only by the reply containing "OK" anywhere in its UTF-8 text. The
            // reply is not parsed as a transport, so this check also runs on encrypted replies.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "ChangePassword";
            NetIDServerAttribute attr;
            // NetIDServerAttribute is a value type here. Both fields must be assigned before it is
            // copied into the array, or the code would not compile.
            attr.RequestedField = "password";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(newpassword);
            comm.Attributes = new NetIDServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null && System.Text.Encoding.UTF8.GetString(resp).IndexOf("OK") > -1) return true;
            }
            return false;
        }

        /// <summary>
        /// Pobiera AccessFile od serwera
        /// </summary>
        /// <returns>Zwraca array (jesli sie powiedzie) lub null (jesli operacja sie nie powiedzie)</returns>
        public byte[] GetAccessFile()
        {
            // The reply goes through ParseRequest, so it is verified and decrypted when a server
            // key is set. Only a command named "AccessFile" is accepted, and its first attribute's
            // bytes are returned.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "GetAccessFile";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null)
                {
                    NetIDServerCommand command =  ParseRequest(resp);
                    if (command.Command == "AccessFile") return command.Attributes[0].ReturnField;
                }
            }
            return null;
        }
                
        /// <summary>
        /// Wysyla klucz publiczny tunelu klienta do serwera
        /// </summary>
        /// <param name="PublicKey">klucz publiczny tunelu klienta</param>
        public bool PutPublicKey(string PublicKey)
        {
            // The key string is sent as UTF-8 bytes in a "Key" attribute. The result is true only
            // if the reply text contains "OK".
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "PutPublicKey";
            NetIDServerAttribute attr;
            attr.RequestedField = "Key";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(PublicKey);
            comm.Attributes = new NetIDServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null && System.Text.Encoding.UTF8.GetString(resp).IndexOf("OK") > -1) return true;
            }
            return false;
        }

        /// <summary>
        /// Wyslij przedluzenie licencji do serwera NetID
        /// </summary>
        /// <param name="registercode">Klucz przedluzenia lienecji</param>
        /// <param name="id">Obiekt identyfikatora</param>
        /// <returns>true jesli operacja sie udala</returns>
        public bool ExtendActivation(string registercode, NetID.identity.Identity id)
        {
            // Sent under the command name "ExtendRegistration". On an "ExtendOK" reply, the first
            // attribute is decoded as a UTF-8 date string and handed to id.EnterNewExpiredDate.
            // The local identity therefore changes only after the server confirms.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "ExtendRegistration";
            NetIDServerAttribute attr;
            attr.RequestedField = "RegisterCode";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(registercode);
            comm.Attributes = new NetIDServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null)
                {
                    NetIDServerCommand resp_comm = ParseRequest(resp);
                    if (resp_comm.Command == "ExtendOK")
                    {
                        id.EnterNewExpiredDate(System.Text.Encoding.UTF8.GetString(resp_comm.Attributes[0].ReturnField));
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Tworzy backup danych uzytkownika
        /// </summary>
        /// <param name="data">Dane uzytkownika</param>
        public bool BackupData(byte[] data)
        {
            // The raw bytes go in as-is; XmlSerializer writes a byte[] field as base64 text.
            // Unlike most operations here, a null serialization result is checked before
            // PrepareTrasport is called.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "BackupData";
            NetIDServerAttribute attr1;
            attr1.RequestedField = "BackupData";
            attr1.ReturnField = data;        
            comm.Attributes = new NetIDServerAttribute[1];
            comm.Attributes[0] = attr1;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            if (seribuf != null)
            {
                byte[] sendbuf = PrepareTrasport(seribuf);
                if (sendbuf != null)
                {
                    try
                    {
                        byte[] recvbuf = SendData(sendbuf);
                        if (recvbuf != null)
                        {
                            string resp = System.Text.Encoding.UTF8.GetString(recvbuf);
                            // Same "OK" substring test as ChangePassword; the reply is not parsed
                            // further.
                            if (resp.IndexOf("OK") > -1) return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }


        /// <summary>
        /// Rejestruje nowo wygenerowany identyfikator na serwerze uwerzytelniania
        /// </summary>
        /// <param name="code">Kod autoryzacji aplikacji dostepny na stronie NetID</param>
        /// <param name="registercode">Kod weryfikacji klienta</param>
        /// <param name="id">Obiekt identyfikatora</param>
        /// <param name="host">Obiekt hosta, na którym odbywa sie autoryzacja</param>
        public byte[] Register(string code, string registercode, Identity id, NetIDAuthHost host)
        {
            
            // Sends the application code and the client code as two attributes. It expects back
            // the number, password and access file, plus an optional expiration date. On success
            // it stores them in the identity and returns the access file bytes; on any other
            // outcome it returns null.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "Register";
            NetIDServerAttribute attr;
            attr.RequestedField = "Code";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(code);
            NetIDServerAttribute attr1;
            attr1.RequestedField = "RegisterCode";
            attr1.ReturnField = System.Text.Encoding.UTF8.GetBytes(registercode);
            comm.Attributes = new NetIDServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            seribuf = null;
            if (sendbuf != null)
            {
                try
                {
                    byte[] recvbuf = SendData(sendbuf);
                    // A null reply makes GetString throw. That lands in the catch below, so the
                    // method returns null just as it does for a literal "ERR" reply.
                    if (System.Text.Encoding.UTF8.GetString(recvbuf) != "ERR")
                    {
                        NetIDServerCommand resp_command = ParseRequest(recvbuf);
                        if (resp_command.Command != null && resp_command.Command != "" && resp_command.Attributes != null && resp_command.Attributes.Length > 0)
                        {
                            string Number = ""; string Password = ""; byte[] AccessFile = null; string ExpirationDate = "";
                            // Attributes are matched by name, so their order does not matter.
                            // Unknown names are ignored, and a repeated name keeps the last value.
                            for (int i = 0; i < resp_command.Attributes.Length; i++)
                            {
                                switch (resp_command.Attributes[i].RequestedField)
                                {
                                    case "NetIDNumber":
                                        Number = System.Text.Encoding.UTF8.GetString(resp_command.Attributes[i].ReturnField);
                                        break;
                                    case "Password":
                                        Password = System.Text.Encoding.UTF8.GetString(resp_command.Attributes[i].ReturnField);
                                        break;
                                    case "AccessFile":
                                        AccessFile = resp_command.Attributes[i].ReturnField;                            
                                        break;
                                    case "ExpirationDate":
                                        ExpirationDate = System.Text.Encoding.UTF8.GetString(resp_command.Attributes[i].ReturnField);
                                        break;
                                }
                            }
                            // ExpirationDate is not required and may still be "" when passed to
                            // id.Register.
                            if (Number != "" && Password != "" && AccessFile != null)
                            {
                                // The identity is updated before the access file is returned, and
                                // only when all three required fields arrived.
                                id.Register(Number, Password, host, ExpirationDate);
                                return AccessFile;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }


        /// <summary>
        /// Pobiera poczatkowe dane geometryczne identyfikatora (w rozmiarze obrazka)
        /// </summary>
        public System.Drawing.Bitmap BeginRegister()
        {
            // Expects a "RegisterData" reply whose first attribute holds encoded image bytes. Any
            // failure to build the Bitmap from them gives null.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "BeginRegister";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null)
                {
                    NetIDServerCommand responsecomm = ParseRequest(resp);                    
                    if (responsecomm.Command == "RegisterData")
                    {
                        try
                        {
                            // The MemoryStream is left open, which a Bitmap built from a stream
                            // needs for as long as the Bitmap is used.
                            MemoryStream us = new MemoryStream(responsecomm.Attributes[0].ReturnField);
                            return new Bitmap(us, false);
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Pobierz dane identyfikatora
        /// </summary>
        /// <returns>array jesli operacja sie powiodla</returns>
        public byte[] GetIdentity()
        {
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "GetIdentity";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            // No null check on sendbuf is needed here: SendData returns null for null data, which
            // falls through to the null return.
            byte[] resp = SendData(sendbuf);
            if (resp != null)
            {
                NetIDServerCommand responsecomm = ParseRequest(resp);
                // Any command name is accepted as long as it carries at least one attribute; the
                // first attribute's bytes are the result.
                if (responsecomm.Command != null && responsecomm.Attributes != null && responsecomm.Attributes.Length > 0)
                {
                    return responsecomm.Attributes[0].ReturnField;
                }
            }
            return null;
        }

       
        /// <summary>
        /// Odblokowuje dostep do identyfikatora
        /// </summary>
        public bool UnblockIdentity()
        {
            // Sends a bare command with no attributes. Success is an "OK" substring anywhere in
            // the reply text.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "UnblockIdentity";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null && System.Text.Encoding.UTF8.GetString(resp).IndexOf("OK") > -1) return true;
            }
            return false;
        }

        /// <summary>
        /// Zablokuj dostep do identyfikatora
        /// </summary>
        public bool BlockIdentity()
        {
            // Mirror of UnblockIdentity with the command "BlockIdentity" and the same "OK" test.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "BlockIdentity";
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] resp = SendData(sendbuf);
                if (resp != null && System.Text.Encoding.UTF8.GetString(resp).IndexOf("OK") > -1) return true;
            }
            return false;
        }

        /// <summary>
        /// Loguje uzytkownika na podstawie danych pobranych z pliku (zazwyczaj wiele numerów - danych plików)
        /// </summary>
        public LoginFromFileAttr LoginFromFile(byte[] data)
        {
            // Sends file contents as one "Data" attribute. It reads back a number and a blocked
            // flag when the reply command is "LoginFromFile". A field missing from the reply keeps
            // the default of a new LoginFromFileAttr.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "LoginFromFile";
            NetIDServerAttribute attr;
            attr.RequestedField = "Data";
            attr.ReturnField = data;
            comm.Attributes = new NetIDServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            byte[] sendbuf = PrepareTrasport(seribuf);
            if (sendbuf != null)
            {
                byte[] recvbuf = SendData(sendbuf);
                if (recvbuf != null)
                {
                    NetIDServerCommand resp_command = ParseRequest(recvbuf);
                    if (resp_command.Command == "LoginFromFile" && resp_command.Attributes != null && resp_command.Attributes.Length > 0)
                    {
                        LoginFromFileAttr ret = new LoginFromFileAttr();
                        for (int i = 0; i < resp_command.Attributes.Length; i++)
                        {
                            switch (resp_command.Attributes[i].RequestedField)
                            {
                                case "Number":
                                    ret.NetIDNumber = System.Text.Encoding.UTF8.GetString(resp_command.Attributes[i].ReturnField);
                                    break;
                                case "Status":
                                    // bool.Parse accepts "true" or "false" in any letter case and
                                    // throws FormatException on other text. There is no catch
                                    // here, so that exception reaches the caller.
                                    ret.isblocked = bool.Parse(System.Text.Encoding.UTF8.GetString(resp_command.Attributes[i].ReturnField));
                                    break;
                            }
                        }
                        return ret;
                    }
                }
            }

            // Reached when the transport could not be built, no reply came, or the reply had
            // another command name or no attributes.
            return null;
        }

        /// <summary>
        /// Loguje na konto NetID
        /// </summary>
        /// <param name="username">Nazwa uzytkownika</param>
        /// <param name="password">Hasło</param>
        public bool Login(string username, string password)
        {
            // Username and password go as UTF-8 bytes in two attributes. The result is true only
            // when the reply text contains "OK".
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "Login";
            NetIDServerAttribute attr;
            attr.RequestedField = "username";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(username);
            NetIDServerAttribute attr1;
            attr1.RequestedField = "password";
            attr1.ReturnField = System.Text.Encoding.UTF8.GetBytes(password);
            comm.Attributes = new NetIDServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] seribuf = PrepareNetIDServerCommand(comm);
            if (seribuf != null)
            {
                byte[] sendbuf = PrepareTrasport(seribuf);
                if (sendbuf != null)
                {
                    byte[] recvbuf = SendData(sendbuf);
                    if (recvbuf != null && System.Text.Encoding.UTF8.GetString(recvbuf).IndexOf("OK") > -1) return true;
                    else return false;
                }
            }
            else return false;
            return false;
        }

        /// <summary>
        /// Pobiera klucz publiczny serwera
        /// </summary>
        public bool GetPublicKey()
        {
            // Key exchange. Sends this instance's public key and asks for RSA2048 and AES256, both
            // as integer strings. It records the server's key and the methods the server names in
            // reply. The request is built here without PrepareTrasport, so it always goes plain
            // even if a server key is already stored.
            NetIDServerCommand comm = new NetIDServerCommand();
            comm.Command = "GetPublicKey";
            NetIDServerAttribute attr;
            attr.RequestedField = "PublicKey";
            attr.ReturnField = System.Text.Encoding.UTF8.GetBytes(this._PublicKey);
            NetIDServerAttribute attr1;
            attr1.RequestedField = "AsymetricCryptMethod";
            attr1.ReturnField = System.Text.Encoding.UTF8.GetBytes(((int)AsymCryptMethod.RSA2048).ToString());
            NetIDServerAttribute attr2;
            attr2.RequestedField = "SymetricCryptMethod";
            attr2.ReturnField = System.Text.Encoding.UTF8.GetBytes(((int)CryptMethod.AES256).ToString());
            comm.Attributes = new NetIDServerAttribute[3];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            comm.Attributes[2] = attr2;
            XmlSerializer xs = new XmlSerializer(typeof(NetIDServerCommand));
            MemoryStream w = new MemoryStream();
            TextWriter writer = new StreamWriter(w);
            xs.Serialize(writer, comm);
            writer.Close();
            // Empty envelope and signature mark the message as unencrypted; only Data carries
            // content.
            NetIDTransport transp; transp.Envelope = new PublicEnvelope(); transp.Sign = new NetIDSign();
            transp.Data = w.ToArray();
            XmlSerializer xs1 = new XmlSerializer(typeof(NetIDTransport));
            MemoryStream w1 = new MemoryStream();
            TextWriter writer1 = new StreamWriter(w1);
            xs1.Serialize(writer1, transp);
            writer1.Close();
            byte[] send = w1.ToArray();
            if (send != null)
            {
                byte[] resp = this.SendData(send);
                // "ERR" is compared after ToUpper, so any letter case counts as an error reply.
                if (resp != null && System.Text.Encoding.UTF8.GetString(resp).ToUpper() != "ERR")
                {
                    // The reply is parsed directly as a command, not as a transport. The server is
                    // expected to answer this request with bare command XML.
                    NetIDServerCommand response = this.ParseCommand(resp);
                    if (response.Command != null && response.Command != "")
                    {
                        bool asymetricok = false;
                        bool symetricok = false;
                        for (int i = 0; i < response.Attributes.Length; i++)
                        {
                            switch (response.Attributes[i].RequestedField)
                            {
                                // The server's key arrives under "Key", not under the "PublicKey"
                                // name used in the request.
                                case "Key":
                                    this._ServerPublicKey = System.Text.Encoding.UTF8.GetString(response.Attributes[i].ReturnField);
                                    break;
                                case "AsymetricCryptMethod":
                                    // The server's numbers replace the requested methods. For
                                    // example, a reply of "1" sets whatever AsymCryptMethod value
                                    // 1 is.
                                    _ServerAsymetricCryptMethod = (AsymCryptMethod)int.Parse(System.Text.Encoding.UTF8.GetString(response.Attributes[i].ReturnField));
                                    asymetricok = true;
                                    break;
                                case "SymetricCryptMethod":
                                    _ServerSymetricCryptMethod = (CryptMethod)int.Parse(System.Text.Encoding.UTF8.GetString(response.Attributes[i].ReturnField));
                                    symetricok = true;
                                    break;
                            }
                        }
                        // True needs a non-empty key and both methods. The key field stays set
                        // even when this returns false, so later calls still go through the
                        // encrypted path.
                        if (this._ServerPublicKey != null && this._ServerPublicKey != "")
                        {
                            if (asymetricok && symetricok) return true;
                            else return false;
                        }
                    }
                    else return false;
                }
            }
            return false;
        }                                   

        /// <summary>
        /// Three cases. If the envelope holds data, the reply is decrypted and then parsed. If
        /// there is no envelope and no server key yet, Data is parsed as plain XML. If there is no
        /// envelope but a key is known, an empty command is returned. A null from DecryptProtocol
        /// makes ParseCommand fail, which also yields an empty command whose Command is null.
        /// </summary>
        private NetIDServerCommand ParseRequest(byte[] request)
        {
            NetIDTransport xmldata = ParseTransport(request);
            if (xmldata.Data != null && xmldata.Data.Length > 0)
            {
                if(xmldata.Envelope.Data != null && xmldata.Envelope.Data.Length > 0)
                    return ParseCommand(DecryptProtocol(xmldata));
                else if (_ServerPublicKey == null || _ServerPublicKey == "")
                    return ParseCommand(xmldata.Data);
                else
                    return new NetIDServerCommand();
            }
            else return new NetIDServerCommand();
        }

        /// <summary>
        /// Checks the signature over the still-encrypted data against the server's public key
        /// before doing anything else. It then unwraps the envelope with this instance's private
        /// key to get the key-and-IV bytes and decrypts Data with Rijndael at the agreed size. It
        /// returns null with no server key, a missing or failed signature, or any exception.
        /// </summary>
        private byte[] DecryptProtocol(NetIDTransport req)
        {
            if (_ServerPublicKey != null && _ServerPublicKey != "")
            {
                try
                {
                    if (req.Sign.Sign == null || req.Sign.Sign.Length == 0) return null;
                    if (!ServerCryptography.VerifySignedDataSHA1RSA(this._ServerPublicKey, req.Data, req.Sign.Sign)) return null;
                    byte[] aeskey = null;
                    byte[] data = null;
                    switch (this._ServerAsymetricCryptMethod)
                    {
                        // Both RSA sizes use the same call; the size comes from the key itself.
                        case AsymCryptMethod.RSA1024:
                            aeskey = ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                            break;
                        case AsymCryptMethod.RSA2048:
                            aeskey = ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                            break;
                    }
                    switch (_ServerSymetricCryptMethod)
                    {
                        case CryptMethod.AES128:
                            data = ServerCryptography.DecryptRijandel(aeskey, req.Data, 128);
                            break;
                        case CryptMethod.AES256:
                            data = ServerCryptography.DecryptRijandel(aeskey, req.Data, 256);
                            break;
                    }
                    return data;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Any deserialization failure, including a null buffer, gives a new empty command. Callers
        /// detect it by its null Command.
        /// </summary>
        private NetIDServerCommand ParseCommand(byte[] command)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(command);
                XmlSerializer comm = new XmlSerializer(typeof(NetIDServerCommand));
                NetIDServerCommand cmd = (NetIDServerCommand)comm.Deserialize(ms);
                ms.Close();
                return cmd;
            }
            catch { if (ms != null) ms.Close(); }
            return new NetIDServerCommand();
        }

        /// <summary>
        /// On failure it returns a default transport whose Data is null, which makes ParseRequest
        /// return an empty command.
        /// </summary>
        private NetIDTransport ParseTransport(byte[] request)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(request);
                XmlSerializer comm = new XmlSerializer(typeof(NetIDTransport));
                NetIDTransport cmd = (NetIDTransport)comm.Deserialize(ms);
                ms.Close();
                return cmd;
            }
            catch { if (ms != null) ms.Close(); }
            return new NetIDTransport();
        }

        /// <summary>
        /// Wraps serialized command bytes for sending. With no server key yet, the bytes go plain
        /// with an empty envelope and signature. Otherwise each call makes a new random Rijndael
        /// key and IV, encrypts the data, seals the key and IV with the server's RSA key into the
        /// envelope, and signs the encrypted data with the local private key. It returns null for
        /// null input.
        /// </summary>
        private byte[] PrepareTrasport(byte[] data)
        {
            if (data != null)
            {
                NetIDTransport rets; rets.Envelope = new PublicEnvelope(); rets.Sign = new NetIDSign();
                        byte[] encryptdata = null;

                        if (_ServerPublicKey != null && _ServerPublicKey != "")
                        {
                           
                            byte[] aeskey = null; 
                            switch (_ServerSymetricCryptMethod)
                            {                             
                                case CryptMethod.AES256:
                                    System.Security.Cryptography.RijndaelManaged rcp = new System.Security.Cryptography.RijndaelManaged();
                                    // Block size equals key size, so the IV is as long as the key.
                                    // For AES256 that gives 32 + 32 = 64 bytes passed on as
                                    // aeskey.
                                    rcp.BlockSize = 256;
                                    rcp.KeySize = 256;
                                    rcp.GenerateKey();
                                    rcp.GenerateIV();
                                    aeskey = this.PutArrayTogether(rcp.Key, rcp.IV);
                                    if (aeskey != null)
                                    {
                                        encryptdata = ServerCryptography.EncryptRijandel(aeskey, data, 256);
                                    }
                                    break;
                                case CryptMethod.AES128:
                                    System.Security.Cryptography.RijndaelManaged rcp1 = new System.Security.Cryptography.RijndaelManaged();
                                    // Same layout at 128 bits: a 16-byte key followed by a 16-byte
                                    // IV, 32 bytes in total.
                                    rcp1.BlockSize = 128;
                                    rcp1.KeySize = 128;
                                    rcp1.GenerateKey();
                                    rcp1.GenerateIV();
                                    aeskey = this.PutArrayTogether(rcp1.Key, rcp1.IV);
                                    if (aeskey != null)
                                    {
                                        encryptdata = ServerCryptography.EncryptRijandel(aeskey, data, 128);
                                    }
                                    break;
                            }
                            if (aeskey != null && encryptdata != null)
                            {
                                // Only the sealed key and IV travel in the envelope. The signature
                                // is computed over the encrypted bytes, which is what
                                // DecryptProtocol verifies on the receiving path.
                                rets.Envelope.Data = ServerCryptography.EncryptRSA(aeskey, this._ServerPublicKey);
                                rets.Sign.HashType = HashTypes.SHA512;
                                rets.Sign.Sign = ServerCryptography.SignDataSHA1RSA(this._PrivateKey, encryptdata);
                            }
                        }
                        else encryptdata = data;
                        rets.Data = encryptdata;
                        XmlSerializer xs = new XmlSerializer(typeof(NetIDTransport));
                        MemoryStream w = new MemoryStream();
                        TextWriter writer = new StreamWriter(w);
                        xs.Serialize(writer, rets);
                        writer.Close();
                        return w.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Concatenates two arrays, first then second. For example, a 32-byte key and a 32-byte IV
        /// give a 64-byte array with the IV starting at offset 32.
        /// </summary>
        private byte[] PutArrayTogether(byte[] arr1, byte[] arr2)
        {
            byte[] together = new byte[arr1.Length + arr2.Length];
            arr1.CopyTo(together, 0);
            arr2.CopyTo(together, arr1.Length);
            return together;
        }
    }
}
