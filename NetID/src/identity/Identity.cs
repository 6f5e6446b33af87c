/*
 * Holds one user's identity in memory and stores it as an encrypted file under the application's
 * Data\<name> folder; the identity covers the account number, the auth host, personal data, login
 * entries, free-text notes and attached files. Saving and loading turn the whole state into, or
 * back from, an XML-serialized ClientNetID behind a header of four integers. IdentityEncyption
 * encrypts that XML with the password hash held in PassHash. Attached files are kept as separate
 * encrypted copies in a Files subfolder under the same hash, so PassHash.Hash must be set, by a
 * load or through the PassHash setter, before saving or adding files. When a server password and a
 * NetID number are present, each save also uploads the saved file on a background thread. That
 * thread shares a lock with saving and then saves again to record the backup date.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using NetID.server;
using NetIDStructures;
using System.Collections;

namespace NetID.identity
{


    public sealed class Identity
    {
        #region PRIVATES
        private string _NetIDNumber;
        private NetIDAuthHost _AuthHost;
        private NetIDPersonalData _PersonalData;
        /// <summary>
        /// Holds NetIDLoginData entries in an untyped list, so every reader casts them back.
        /// </summary>
        private ArrayList _LoginData;
        private string _IdentityName;
        private CryptMethod _cryptmethod;
        private NetIDHashPassword _PassHash;
        /// <summary>
        /// Full path of the .idt file; the file loader needs it set first, and SaveIdentity fills
        /// in a default when it is null or empty.
        /// </summary>
        private string _IdentityPath;
        /// <summary>
        /// Written as the first header integer and replaced by the value read on load.
        /// </summary>
        private int _IdentityVersion;
        private ArrayList _OtherDataText;
        private ArrayList _OtherDataFiles;
        #endregion

        #region PROPERTIES
        public string ServerPassword
        {
            set { this._PersonalData.ServerPassword=value; }
        }
        public NetIDHashPassword PassHash
        {
            get { return this._PassHash; }

            set { this._PassHash = value; }
            
        }
        public string IdentityPath
        {
            set { this._IdentityPath = value; }
        }

        public string NetIDNumber
        {
            get { return _NetIDNumber; }
            set { this._NetIDNumber = value; }
        }
        public string IdentityName
        {
            get { return this._IdentityName; }
            set { _IdentityName = value; }
        }
        public NetIDAuthHost AuthHost
        {
            get { return this._AuthHost; }
            set { _AuthHost = value; }
        }
        public string ActivationExpirationDate
        {
            get { return this._PersonalData.ActivationExpirationDate; }
        }
        public string LastBackupDate
        {
            get { return this._PersonalData.LastBackupDataDate; }
        }
        #endregion

        /// <summary>
        /// Shared by SerializeIdentity and PerformBackupData so that a save and an upload cannot
        /// overlap; the upload thread is started inside the lock, so it blocks until the save that
        /// started it returns.
        /// </summary>
        private object lockbackup= new object();
        /// <summary>
        /// Bytes of the file as last written, read back after a save for the upload thread to send.
        /// </summary>
        private byte[] backupdata=null;
        /// <summary>
        /// Defaults for a new identity; a load replaces the cipher, the hash type and the version
        /// with the values from the file header.
        /// </summary>
        public Identity()
        {
            _LoginData = new ArrayList();
            _OtherDataFiles = new ArrayList();
            _OtherDataText = new ArrayList();
            _NetIDNumber = "";
            _cryptmethod = CryptMethod.AES256;
            _PassHash.HashType = HashTypes.SHA512;
            _IdentityVersion = 100;
        }

        #region REGISTER
        /// <summary>
        /// Sets the server credentials, the expiration and the account number in memory only;
        /// nothing is written until SaveIdentity. Returns true in every case.
        /// </summary>
        public bool Register(string netid, string password, NetIDAuthHost host, string expirationdate)
        {
            _PersonalData.ServerPassword = password;
            _PersonalData.ActivationExpirationDate=expirationdate;
            _NetIDNumber = netid;
            _AuthHost = host;

            return true;
        }

        public void EnterNewExpiredDate(string time)
        {
            _PersonalData.ActivationExpirationDate = time;
        }
        #endregion

        public string GetServerPassword()
        {
            return _PersonalData.ServerPassword;
        }

        /// <summary>
        /// The keys are held as UTF-8 bytes of RSA key XML, the form
        /// IdentityEncyption.GeneratePersonalKeys produces, and are decoded back to that text here.
        /// </summary>
        public string GetPublicKey()
        {
            return System.Text.Encoding.UTF8.GetString(_PersonalData.Keys.PublicKey);
        }

        public string GetPrivateKey()
        {
            return System.Text.Encoding.UTF8.GetString(_PersonalData.Keys.PrivateKey);
        }

        //--------------------------------------------------------------------
        //--------------------OTHER DATA FUNCTIONS----------------------------
        public ArrayList GetOtherDataStrings()
        {
            // Returns the live list, so changes made by a caller alter the identity directly.
            return this._OtherDataText;
        }
        public ArrayList GetOtherDataFiles()
        {
          return  this._OtherDataFiles;
        }
        public void AddOtherDataString(NetIDOtherDataStrings etr)
        {
            this._OtherDataText.Add(etr);
        }
        public void RemoveOtherDataString(NetIDOtherDataStrings etr)
        {
            this._OtherDataText.Remove(etr);
        }
        /// <summary>
        /// A bad index throws ArgumentOutOfRangeException here, while the file removals below
        /// return false instead.
        /// </summary>
        public void RemoveOtherDataString(int pos)
        {
            _OtherDataText.RemoveAt(pos);
        }
        public NetIDPersonalData GetPersonalData()
        {
            return _PersonalData;
        }

        /// <summary>
        /// Encrypts the file at fullname into Data\&lt;name&gt;\Files under etr.FileName, and adds
        /// etr to the list only if the encryption succeeded.
        /// </summary>
        public void AddOtherDataFile(NetIDOtherDataFileList etr, string fullname)
        {
            // On a name clash it keeps appending a random number from 0 to 999 to the base name
            // until the name is free, e.g. report.pdf becomes report417.pdf. etr.FileName is
            // changed to the chosen name so that the entry points at the stored copy.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + etr.FileName) ==true)
            {

                string newfilename = etr.FileName;
                string ext = Path.GetExtension(etr.FileName);
                string basestring = etr.FileName.Substring(0, etr.FileName.Length - ext.Length);

                Random random = new Random();
                while (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + newfilename) == true)
                {
                    
                    newfilename = basestring + random.Next(1000).ToString() + ext;
                }
                etr.FileName = newfilename;
            }

            IdentityEncyption encrypter = new IdentityEncyption();
            // The password hash is the key, so it must be set before this call; a failure leaves
            // the list unchanged.
            if (encrypter.EncryptFile(fullname, AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + etr.FileName, _PassHash.Hash, _cryptmethod) == true)
                this._OtherDataFiles.Add(etr);
        }

        

        /// <summary>
        /// Deletes the encrypted copy before removing the entry; if the delete throws, the entry
        /// stays and false is returned. File.Delete does not throw for a missing file, so an entry
        /// whose copy is gone is still removed.
        /// </summary>
        public bool RemoveOtherDataFile(NetIDOtherDataFileList etr)
        {
            try
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + etr.FileName);
                this._OtherDataFiles.Remove(etr);
                return true;
            }
            catch { }
            return false;
        }
        public bool RemoveOtherDataFile(int pos)
        {
            try
            {
                // A bad pos throws inside the try and yields false.
                NetIDOtherDataFileList etr = (NetIDOtherDataFileList)this._OtherDataFiles[pos];
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + etr.FileName);
                this._OtherDataFiles.Remove(etr);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Decrypts the stored copy into destinationfolder under the same file name, overwriting
        /// any file already there, and returns false on any exception.
        /// </summary>
        public bool SaveFileToDisc(NetIDOtherDataFileList etr, string destinationfolder)
        {
            try
            {
                IdentityEncyption encrypter = new IdentityEncyption();
                return encrypter.DecryptFile(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + etr.FileName, destinationfolder + "\\" + etr.FileName, _PassHash.Hash, _cryptmethod);
            }
            catch { }
            return false;
        }
        //-------------------- END - OTHER DATA FUNCTIONS----------------------
        //--------------------------------------------------------------------

        public string[] GetServiceTypeList()
        {
            // Collects the distinct ServiceType values in first-seen order with a linear scan,
            // comparing case-sensitively; types A, B, A give {A, B}.
            ArrayList al = new ArrayList();
            foreach (NetIDLoginData ld in this._LoginData)
            {
                string type = ld.ServiceType;

                bool isthere = false;
                for (int i = 0; i < al.Count; i++)
                {
                    if ((string)al[i] == type)
                        isthere = true;
                }

                if (isthere == false)
                    al.Add(type);
            }

            // With no login data the result is null, not an empty array.
            if (al.Count > 0)
            {
                string[] toret = new string[al.Count];
                for (int i = 0; i < al.Count; i++)
                {
                    toret[i] = (string)al[i];
                }
                al=null;
                return toret;
            }

            al = null;
            return null;

        }
        /// <summary>
        /// Replaces all personal data at once, including the keys and the server password.
        /// </summary>
        public void FillPersonalData(NetIDPersonalData personaldata)
        {
            this._PersonalData = personaldata;
        }

        public void AddLoginData(NetIDLoginData logindata)
        {
            this._LoginData.Add(logindata);
        }
        public NetIDLoginData GetLoginData(int pos)
        {
            return (NetIDLoginData)this._LoginData[pos];
        }

        public int GetLoginDataCount()
        {
            return this._LoginData.Count;
        }
        /// <summary>
        /// Returns the first entry whose ServiceName matches exactly, case included; when none
        /// matches, a new NetIDLoginData is returned, never null.
        /// </summary>
        public NetIDLoginData GetLoginData(string servicename)
        {
            foreach (NetIDLoginData tempdata in this._LoginData)
            {
                if (tempdata.ServiceName == servicename)
                    return tempdata;
            }
            return new NetIDLoginData();
        }

        /// <summary>
        /// Uses the same fallback as the name lookup: an argument that matches no stored entry
        /// under == yields a new NetIDLoginData.
        /// </summary>
        public NetIDLoginData GetLoginData(NetIDLoginData logindata)
        {
            foreach (NetIDLoginData tempdata in this._LoginData)
            {
                if (tempdata == logindata)
                    return tempdata;
            }
            return new NetIDLoginData();
        }


        public void RemoveLoginData(NetIDLoginData logindata)
        {
            _LoginData.Remove(logindata);
        }
        public void RemoveLoginData(int pos)
        {
            _LoginData.RemoveAt(pos);
        }
        public bool SaveIdentity()
        {
            // With no path set, defaults to Data\<name>\<name>.idt under the application folder
            // and creates that folder and its Files subfolder, which AddOtherDataFile writes into.
            if ((this._IdentityPath == null)||(this._IdentityPath == ""))
            {
                this._IdentityPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\" + _IdentityName + ".idt";
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName) == false)
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName);
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName+"\\Files") == false)
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName+"\\Files");
                
            }

            // Passes true so that an upload is scheduled when credentials exist.
            return SerializeIdentity(true);
        }

        /// <summary>
        /// File layout in BinaryWriter's little-endian order: int32 version, int32 CryptMethod,
        /// int32 HashTypes, int32 length, then that many encrypted bytes of the XML. Both loaders
        /// read the fields back in this order.
        /// </summary>
        private bool SerializeIdentity(bool backuptoserver)
        {
            lock (this.lockbackup)
            {
                FileStream fs = null;
                BinaryWriter bw = null;
                try
                {
                    ClientNetID cni = new ClientNetID();
                    cni.AuthHost = this._AuthHost;
                    cni.IdentityName = this._IdentityName;
                    cni.NetIDNumber = this._NetIDNumber;
                    cni.PersonalData = this._PersonalData;

                    // The lists are copied into typed arrays on the ClientNetID; an empty list
                    // gives a zero-length array.
                    cni.LoginData = new NetIDLoginData[_LoginData.Count];
                    for (int i = 0; i < _LoginData.Count; i++)
                        cni.LoginData[i] = (NetIDLoginData)_LoginData[i];

                    cni.OtherStrings = new NetIDOtherDataStrings[_OtherDataText.Count];
                    for (int i = 0; i < _OtherDataText.Count; i++)
                        cni.OtherStrings[i] = (NetIDOtherDataStrings)_OtherDataText[i];

                    cni.OtherFiles = new NetIDOtherDataFileList[_OtherDataFiles.Count];
                    for (int i = 0; i < _OtherDataFiles.Count; i++)
                        cni.OtherFiles[i] = (NetIDOtherDataFileList)_OtherDataFiles[i];

                    System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(ClientNetID));
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    TextWriter twr = new StreamWriter(ms);
                    ser.Serialize(twr, cni);

                    byte[] data = new byte[ms.Length];
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(data, 0, (int)ms.Length);
                    ms.Close();
                    twr.Close();
                    ms = null;

                    IdentityEncyption encrypter = new IdentityEncyption();
                    // Only AES256 is encrypted; a null Hash or an unhandled method causes an
                    // exception further on, which the catch turns into false.
                    byte[] newdata = encrypter.EncryptData(this._cryptmethod, this._PassHash.Hash, data);
                    encrypter = null;

                    // FileMode.Create truncates any earlier file, and FileShare.None blocks other
                    // opens while it is written.
                    fs = new FileStream(this._IdentityPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    bw = new BinaryWriter(fs);

                    bw.Write(this._IdentityVersion);
                    bw.Write((int)this._cryptmethod);
                    bw.Write((int)this._PassHash.HashType);
                    bw.Write(newdata.Length);
                    bw.Write(newdata);

                    bw.Close();
                    fs.Close();

                    // A backup needs both a server password and a NetID number; the file just
                    // written is read back whole into backupdata for the upload thread.
                    if ((backuptoserver == true) && (this._PersonalData.ServerPassword != null) && (this._PersonalData.ServerPassword != ""))
                        if ((this._NetIDNumber != null) && (this._NetIDNumber != ""))
                        {
                            fs = new FileStream(this._IdentityPath, FileMode.Open, FileAccess.Read, FileShare.None);
                            backupdata = new byte[fs.Length];
                            fs.Read(backupdata, 0, (int)fs.Length);
                            fs.Close();

                            // Starts the thread while the lock is still held, so its upload waits
                            // until this save returns.
                            BackupData();
                        }


                    newdata = null;
                    data = null;
                    return true;
                }
                catch
                {
                    // Any failure closes the open streams and returns false.
                    if (bw != null) bw.Close();
                    if (fs != null) fs.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// LOAD IDENTITY
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool LoadIdentity(string password)
        {
            // IdentityPath must be set beforehand. The password is hashed with the hash type
            // stored in the file header to form the decryption key.
            return DeserializeIdentity(password);
            
        }

        private bool DeserializeIdentity(string password)
        {
            FileStream fs = null;
            BinaryReader br = null;
            
            try
            {
                
                fs = new FileStream(this._IdentityPath, FileMode.Open, FileAccess.Read, FileShare.None);
                br = new BinaryReader(fs);

                // Header fields are assigned as they are read, so a later failure leaves the new
                // version, cipher, hash type and password hash in place while the rest of the
                // state is unchanged.
                this._IdentityVersion = br.ReadInt32();
                this._cryptmethod =(CryptMethod)br.ReadInt32();
                this._PassHash.HashType = (HashTypes)br.ReadInt32();

                int length = br.ReadInt32();
                byte[] data = br.ReadBytes(length);
                br.Close();
                fs.Close();


                IdentityEncyption encrypter = new IdentityEncyption();
                // The rehashed password stays in PassHash and becomes the key for later saves and
                // file operations.
                this._PassHash.Hash = encrypter.HashPassword(this._PassHash.HashType,password);
                byte[] newdata = encrypter.DecryptData(this._cryptmethod, this._PassHash.Hash, data);

                encrypter = null;
                System.IO.MemoryStream ms = new System.IO.MemoryStream(newdata);
                XmlSerializer serializer = new XmlSerializer(typeof(ClientNetID));
                TextReader reader = new StreamReader(ms);
                ms.Seek(0, SeekOrigin.Begin);
       
                // An exception from decryption or from XML parsing ends in false through the
                // catch.
                ClientNetID datapacket = (ClientNetID)serializer.Deserialize(reader);
                this._PersonalData = datapacket.PersonalData;
                this._NetIDNumber = datapacket.NetIDNumber;
                this._IdentityName = datapacket.IdentityName;
                this._AuthHost = datapacket.AuthHost;

                // The lists are cleared and refilled rather than replaced, so references returned
                // earlier by GetOtherDataStrings and GetOtherDataFiles still see the loaded data.
                _LoginData.Clear();
                for (int i = 0; i < datapacket.LoginData.Length; i++)
                    _LoginData.Add(datapacket.LoginData[i]);

                _OtherDataText.Clear();
                for (int i = 0; i < datapacket.OtherStrings.Length; i++)
                    _OtherDataText.Add(datapacket.OtherStrings[i]);

                _OtherDataFiles.Clear();

                // File entries whose encrypted copy is missing from the Files folder are dropped,
                // so the next save leaves them out of the stored file too.
                for (int i = 0; i < datapacket.OtherFiles.Length; i++)
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + datapacket.OtherFiles[i].FileName) == true)
                        _OtherDataFiles.Add(datapacket.OtherFiles[i]);
                
                return true;
            }
            catch
            {
                if (fs != null) fs.Close();
                if (br != null) br.Close();
            }
            return false;
        }

        /// <summary>
        /// Takes the same steps as DeserializeIdentity but reads the header and ciphertext from a
        /// byte array in the layout SerializeIdentity writes. IdentityPath is left untouched, so a
        /// following SaveIdentity uses the path already set, or the default path for the loaded
        /// name.
        /// </summary>
        public bool DeserializeIdentityFromMemory(string password, byte[] data)
        {
            MemoryStream fs = null;
            BinaryReader br = null;

            try
            {

                fs = new MemoryStream(data);
                br = new BinaryReader(fs);

                this._IdentityVersion = br.ReadInt32();
                this._cryptmethod = (CryptMethod)br.ReadInt32();
                this._PassHash.HashType = (HashTypes)br.ReadInt32();

                int length = br.ReadInt32();
                byte[] tempdata = br.ReadBytes(length);
                br.Close();
                fs.Close();


                IdentityEncyption encrypter = new IdentityEncyption();
                this._PassHash.Hash = encrypter.HashPassword(this._PassHash.HashType, password);
                byte[] newdata = encrypter.DecryptData(this._cryptmethod, this._PassHash.Hash, tempdata);

                encrypter = null;
                System.IO.MemoryStream ms = new System.IO.MemoryStream(newdata);
                XmlSerializer serializer = new XmlSerializer(typeof(ClientNetID));
                TextReader reader = new StreamReader(ms);
                ms.Seek(0, SeekOrigin.Begin);

                ClientNetID datapacket = (ClientNetID)serializer.Deserialize(reader);
                this._PersonalData = datapacket.PersonalData;
                this._NetIDNumber = datapacket.NetIDNumber;
                this._IdentityName = datapacket.IdentityName;
                this._AuthHost = datapacket.AuthHost;

                _LoginData.Clear();
                for (int i = 0; i < datapacket.LoginData.Length; i++)
                    _LoginData.Add(datapacket.LoginData[i]);

                _OtherDataText.Clear();
                for (int i = 0; i < datapacket.OtherStrings.Length; i++)
                    _OtherDataText.Add(datapacket.OtherStrings[i]);

                _OtherDataFiles.Clear();
                for (int i = 0; i < datapacket.OtherFiles.Length; i++)
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Data\\" + _IdentityName + "\\Files\\" + datapacket.OtherFiles[i].FileName) == true)
                        _OtherDataFiles.Add(datapacket.OtherFiles[i]);

                return true;
            }
            catch
            {
                if (fs != null) fs.Close();
                if (br != null) br.Close();
            }
            return false;
        }

        /// <summary>
        /// Compares case-insensitively. Entries that match both name and type take precedence;
        /// name-only matches are returned only when there are none. For example, asking for (mail,
        /// web) with entries (Mail, WEB) and (mail, imap) returns just the first. May return an
        /// empty list, never null.
        /// </summary>
        public ArrayList GetLoginDataByServiceProperties(string servicename, string servicetype)
        {
            ArrayList list = new ArrayList();
            ArrayList listname = new ArrayList();

            foreach (NetIDLoginData ld in _LoginData)
            {
                if ((ld.ServiceName.ToLower() == servicename.ToLower()) && (ld.ServiceType.ToLower() == servicetype.ToLower()))
                {
                    list.Add(ld);
                }
                else if (ld.ServiceName.ToLower() == servicename.ToLower())
                    listname.Add(ld);
            }

            if (list.Count > 0)
                return list;
            return listname;
        }
        /// <summary>
        /// Each side loses one trailing slash and the two are compared case-insensitively, so a/b/
        /// matches a stored A/B. Only URLs with non-empty AdditionalData give results; each result
        /// wraps the URL with the entry's login and password. Returns null when nothing matches.
        /// </summary>
        public ArrayList GetLoginDataByUrl(string servicename, string url)
        {
            string loginurl = "";
            if (url.EndsWith("/") == true)
                loginurl = url.Substring(0, url.Length - 1);
            else
                loginurl = url;

            ArrayList toret = new ArrayList();
            
            foreach (NetIDLoginData ld in this._LoginData)
            {
                if (ld.ServiceName.ToLower() == servicename.ToLower())
                {
                    if (ld.LoginUrls != null)
                        if (ld.LoginUrls.Length > 0)
                        {
                            for (int i = 0; i < ld.LoginUrls.Length; i++)
                            {
                                string tempurl=null;
                                if (ld.LoginUrls[i].URL.EndsWith("/") == true)
                                    tempurl = ld.LoginUrls[i].URL.Substring(0, ld.LoginUrls[i].URL.Length - 1);
                                else
                                    tempurl = ld.LoginUrls[i].URL;

                                if (tempurl.ToLower() == loginurl.ToLower())
                                {
                                    if (ld.LoginUrls[i].AdditionalData.Length > 0)
                                    {
                                        NetIDLoginUrl login = new NetIDLoginUrl();
                                        login.lurl = ld.LoginUrls[i];
                                        login.login = ld.Login;
                                        login.pass = ld.Password;
                                        toret.Add(login);
                                    }
                                }
                            }
                        }
                }
                
            }

            if (toret.Count > 0)
                return toret;
            return null;
        }

        /// <summary>
        /// The length is 12 plus a random byte mod 18, so 12 to 29 characters; a byte of 200 gives
        /// 12 + 2 = 14. Each character is 40 plus a byte mod 70, codes 40 to 109, '(' to 'm'; a
        /// byte of 25 gives 65, 'A'. Rejected characters &lt; &gt; ; / \ : are drawn again without
        /// being counted.
        /// </summary>
        public string GeneratePassword()
        {
            string password = "";
            System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] randombyte = new byte[1];
            random.GetBytes(randombyte);
            int maxcharacters = 12 + randombyte[0] % 18;
            int tempcharacters = 0;
            while (tempcharacters < maxcharacters)
            {
                random.GetBytes(randombyte);
                char tempchar = (char)(40 + randombyte[0] % 70);
                
                if (tempchar != '<' && tempchar != '>' && tempchar != ';' && tempchar != '/' && tempchar != '\\' && tempchar != ':')
                { password += tempchar; tempcharacters++; }
            }
            return password;
        }

        /// <summary>
        /// The service name is compared case-sensitively; Login and Password are stored as bytes
        /// and decoded as UTF-8 before they are compared with the given text.
        /// </summary>
        public bool CheckLoginDataExist(string servicename, string login, string password)
        {
            foreach (NetIDLoginData ld in this._LoginData)
            {
                if (ld.ServiceName == servicename)
                    if (System.Text.Encoding.UTF8.GetString(ld.Login) == login)
                        if (System.Text.Encoding.UTF8.GetString(ld.Password) == password)
                            return true;
            }
            return false;
        }


        //-------------------------------------------------------------------
        //------------------BACKUP DATA
        private void BackupData()
        {
            
            // Runs the upload on its own thread, so the save returns without waiting for the
            // network.
            Thread thread = new Thread(new ThreadStart(this.PerformBackupData));
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }

        /// <summary>
        /// Copies backupdata under the shared lock, then connects to the auth host, fetches the
        /// server public key, logs in with the NetID number and server password, and uploads; each
        /// step runs only if the previous one returned true. Exceptions are swallowed.
        /// </summary>
        private void PerformBackupData()
        {
            try
            {
                lock (this.lockbackup)
                {
                    byte[] databackup = new byte[this.backupdata.Length];
                    this.backupdata.CopyTo(databackup, 0);
                    NetID.server.ServerOperation server = new NetID.server.ServerOperation(System.Text.Encoding.UTF8.GetString(this._PersonalData.Keys.PublicKey), System.Text.Encoding.UTF8.GetString(this._PersonalData.Keys.PrivateKey));
                    if (server.ConnectToServer(this._AuthHost.AuthHostIP) == true)
                        if (server.GetPublicKey() == true)
                            if (server.Login(this._NetIDNumber, this._PersonalData.ServerPassword) == true)
                            {
                                // Only a successful upload updates LastBackupDataDate, using the
                                // local clock in the default string form.
                                if (server.BackupData(databackup))
                                    this._PersonalData.LastBackupDataDate = DateTime.Now.ToString();
                            }
                    server.Disconect();
                    server = null;
                    databackup = null;
                }
            }
            catch { }

            // Saves again with backuptoserver false to store the new backup date without
            // scheduling another upload, which would otherwise start an endless chain of uploads.
            // This runs even when the upload failed or threw.
            this.SerializeIdentity(false);
            
            GC.Collect();
            Thread.CurrentThread.Join(200);
        }


    }
}
