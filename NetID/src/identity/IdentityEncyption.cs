/*
 * Provides the symmetric, hashing and RSA operations the identity code relies on. Symmetric work
 * uses Rijndael with a 256-bit key and a 256-bit block; the key and IV are the first and second
 * halves of one byte array, such as the 64-byte SHA-512 output of HashPassword. EncryptData and
 * EncryptFile apply that cipher to byte arrays and whole files, and DecryptData and DecryptFile
 * reverse it. GeneratePersonalKeys and SignData handle RSA keys held as UTF-8 XML.
 */
using System.Text;
using System.Security.Cryptography;
using System.IO;
using NetIDStructures;

namespace NetID.identity
{
    public sealed class IdentityEncyption
    {
        public IdentityEncyption()
        {}

        /// <summary>
        /// Only AES256 is handled; any other method yields null.
        /// </summary>
        public byte[] EncryptData(CryptMethod cryptmethod, byte[] key, byte[] data)
        {
            switch (cryptmethod)
            {
                case CryptMethod.AES256:
                    return EncryptAES256(key, data);
                default:
                    return null;
            }
        }

        public byte[] DecryptData(CryptMethod cryptmethod, byte[] key, byte[] data)
        {
            return DecryptRijandel(key, data);
        }

        private byte[] EncryptAES256(byte[] key, byte[] data)
        {
            return EncryptRijandel(key, data);
        }

        /// <summary>
        /// Splits key in half: a 64-byte SHA-512 hash gives bytes 0 to 31 as the 32-byte key and
        /// bytes 32 to 63 as the IV, which must match the 32-byte block size.
        /// </summary>
        private byte[] EncryptRijandel(byte[] key, byte[] toencrypt)
        {
            byte[] rijndelkey = null;
            byte[] rijnadelIV = null;

            rijndelkey = new byte[key.Length / 2];
            rijnadelIV = new byte[key.Length / 2];

            for (int i = 0; i < key.Length / 2; i++)
            {
                rijndelkey[i] = key[i];
            }
            for (int i = key.Length / 2; i < key.Length; i++)
            {
                rijnadelIV[i - key.Length / 2] = key[i];
            }

            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.BlockSize = 256;
            rijndael.KeySize = 256;
            rijndael.Key = rijndelkey;
            rijndael.IV = rijnadelIV;

            ICryptoTransform encryptor = rijndael.CreateEncryptor(rijndelkey, rijnadelIV);

            // FlushFinalBlock writes the padded last block. The output is the ciphertext alone,
            // with no IV stored, because the IV is rebuilt from the key on decryption.
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            cs.Write(toencrypt, 0, toencrypt.Length);
            cs.FlushFinalBlock();

            return ms.ToArray();
        }

        private byte[] DecryptRijandel(byte[] key, byte[] todecrypt)
        {
            byte[] toret = null;
            byte[] rijndelkey = null;
            byte[] rijnadelIV = null;

            rijndelkey = new byte[key.Length / 2];
            rijnadelIV = new byte[key.Length / 2];

            for (int i = 0; i < key.Length / 2; i++)
            {
                rijndelkey[i] = key[i];
            }
            for (int i = key.Length / 2; i < key.Length; i++)
            {
                rijnadelIV[i - key.Length / 2] = key[i];
            }

            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.BlockSize = 256;
            rijndael.KeySize = 256;
            rijndael.Key = rijndelkey;
            rijndael.IV = rijnadelIV;

            ICryptoTransform decryptor = rijndael.CreateDecryptor(rijndelkey, rijnadelIV);

            System.IO.MemoryStream ms = new System.IO.MemoryStream(todecrypt);
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);

            // Plaintext is never longer than its padded ciphertext, so a buffer of the
            // ciphertext's length is enough; it is then trimmed to the count read.
            toret = new byte[todecrypt.Length];
            int read = cs.Read(toret, 0, toret.Length);
            System.Array.Resize(ref toret, read);

            return toret;            
        }

        /// <summary>
        /// Returns the 64-byte SHA-512 digest of the UTF-8 password, the key material the Rijndael
        /// methods split into key and IV.
        /// </summary>
        public byte[] HashPassword(HashTypes type, string password)
        {
            SHA512Managed sha = new SHA512Managed();
            return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// Creates a new 2048-bit RSA pair; the private XML includes the private parameters, while
        /// the public XML holds only the modulus and exponent.
        /// </summary>
        public NetIDPersonalKeys GeneratePersonalKeys()
        {

            RSACryptoServiceProvider r = new RSACryptoServiceProvider(2048);
            NetIDPersonalKeys toret = new NetIDPersonalKeys();

            toret.CryptMethod = AsymCryptMethod.RSA2048;
            toret.PrivateKey = Encoding.UTF8.GetBytes(r.ToXmlString(true));
            toret.PublicKey = Encoding.UTF8.GetBytes(r.ToXmlString(false));

            return toret;
        }
        /// <summary>
        /// Hashes data with SHA-512 and signs that hash with the RSA key loaded from key, which
        /// must be UTF-8 XML with private parameters, such as PrivateKey from GeneratePersonalKeys.
        /// </summary>
        public byte[] SignData(AsymCryptMethod cryptmethod, byte[] key, byte[] data)
        {
            SHA512Managed sha=new SHA512Managed();
            byte[] hashdata = sha.ComputeHash(data);

            RSACryptoServiceProvider r=new RSACryptoServiceProvider(2048);
            r.FromXmlString(Encoding.UTF8.GetString(key));
            return r.SignHash(hashdata, CryptoConfig.MapNameToOID("SHA512"));
        }

        /// <summary>
        /// Reads the whole source file into memory, encrypts it with EncryptRijandel and writes the
        /// result, replacing any file at newFileName. Any exception closes the open streams and
        /// returns false.
        /// </summary>
        public bool EncryptFile(string FileName, string newFileName, byte[] key, CryptMethod crmethod)
        {
            FileStream fsCrypt=null;
            FileStream fsCrypt2=null;
            try
            {
                fsCrypt = new FileStream(FileName, FileMode.Open, FileAccess.Read);


                byte[] bytes = new byte[fsCrypt.Length];
                fsCrypt.Read(bytes, 0, (int)fsCrypt.Length);
                fsCrypt.Close();

                byte[] newbytes = EncryptRijandel(key, bytes);
                fsCrypt2 = new FileStream(newFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                fsCrypt2.Write(newbytes, 0, newbytes.Length);
                fsCrypt2.Close();

                return true;
            }
            catch
            {
                if (fsCrypt != null) fsCrypt.Close();
                if (fsCrypt2 != null) fsCrypt2.Close();
            }
            return false;
        }


        /// <summary>
        /// Reverses EncryptFile with the same key; the destination is overwritten, and an exception
        /// during reading, decryption or writing ends in false.
        /// </summary>
        public bool DecryptFile(string FileName, string newFileName, byte[] key, CryptMethod crmethod)
        {
            FileStream fsCrypt=null;
            FileStream fsCrypt2=null;
            try
            {
                fsCrypt = new FileStream(FileName, FileMode.Open, FileAccess.Read);


                byte[] bytes =new byte[fsCrypt.Length];
                fsCrypt.Read(bytes, 0, bytes.Length);
                fsCrypt.Close();

                byte[] newbytes = DecryptRijandel(key, bytes);
                fsCrypt2 = new FileStream(newFileName, FileMode.Create, FileAccess.Write);
                fsCrypt2.Write(newbytes, 0, newbytes.Length);
                fsCrypt2.Close();

                return true;
            }
            catch
            {
                if (fsCrypt != null) fsCrypt.Close();
                if (fsCrypt2 != null) fsCrypt2.Close();
            }
            return false;
        }

        
        
        
        
    }

}
