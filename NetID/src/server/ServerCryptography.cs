/*
 * Static helpers for RSA encryption and SHA1 signatures with keys given as XML strings, and for
 * Rijndael symmetric encryption whose key and IV are packed together in one byte array. EncryptRSA
 * pairs with DecryptRSA, EncryptRijandel with DecryptRijandel using the same key array and
 * keylength, and SignDataSHA1RSA with VerifySignedDataSHA1RSA. Every method builds a fresh
 * provider, so no state is shared between calls.
 */
using System.Security.Cryptography;
using System.IO;

namespace NetID.server
{
    class ServerCryptography
	{
        public ServerCryptography() { }

        /// <summary>
        /// Encrition with public key
        /// </summary>
        public static byte[] EncryptRSA(byte[] toencrypt, string key)
        {
            RSACryptoServiceProvider _objRSAEncrypt = new RSACryptoServiceProvider();
            // The key is loaded outside the try, so a malformed XML key throws instead of yielding
            // null; any failure inside Encrypt returns null, and false selects PKCS#1 v1.5 padding
            // rather than OAEP.
            _objRSAEncrypt.FromXmlString(key);

            try
            {
                return _objRSAEncrypt.Encrypt(toencrypt, false);
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Decrition with private key
        /// </summary>
        public static byte[] DecryptRSA(byte[] todecrypt, string key)
        {
            RSACryptoServiceProvider _objRSADecrypt = new RSACryptoServiceProvider();
            // As in EncryptRSA, a bad key string throws, while a failed decryption, such as data
            // encrypted under a different key pair, returns null.
            _objRSADecrypt.FromXmlString(key);
            try
            {

                return _objRSADecrypt.Decrypt(todecrypt, false);
            }
            catch
            {
                return null;

            }

        }

        /// <summary>
        /// Rijandel encryptiong with the given key and block length
        /// </summary>
        public static byte[] EncryptRijandel(byte[] key, byte[] toencrypt, int keylength)
        {
            byte[] _rijandel_key = null;
            byte[] _rijandel_iv = null;

            // The first half of key becomes the Rijndael key and the second half the IV: with
            // keylength 128 the array must be 32 bytes, giving a 16-byte key and a 16-byte IV; an
            // odd length makes the IV loop index one past its array.
            _rijandel_key = new byte[key.Length/2];
            _rijandel_iv = new byte[key.Length / 2];
            for (int x = 0; x < key.Length / 2; ++x)
            {
                _rijandel_key[x] = key[x];
            }

            for (int x = key.Length / 2; x < key.Length; ++x)
            {
                _rijandel_iv[x - key.Length / 2] = key[x];
            }
            RijndaelManaged _rijandel = new RijndaelManaged();
            _rijandel.BlockSize = keylength;
            // keylength is in bits and sets both the block size and the key size, so each half of
            // key must be that many bits; the sizes are set before Key and IV are assigned.
            _rijandel.KeySize = keylength;
            _rijandel.Key = _rijandel_key;
            _rijandel.IV = _rijandel_iv;
           
            

            ICryptoTransform _rijandelCryptor = _rijandel.CreateEncryptor(_rijandel_key, _rijandel_iv);
       
            MemoryStream _encStream = new MemoryStream();
            CryptoStream _crStream = new CryptoStream(_encStream, _rijandelCryptor, CryptoStreamMode.Write);
          
            //Encrypt the data on stream to write
            _crStream.Write(toencrypt, 0, toencrypt.Length);
            // FlushFinalBlock pads and writes the last block; without it, the final block would be
            // missing from the MemoryStream.
            _crStream.FlushFinalBlock();
          
            //Move encrypted data to byte array
            return _encStream.ToArray();
        }
        /// <summary>
        /// Rijandel decryption with the given key and block length
        /// </summary>
        public static byte[] DecryptRijandel(byte[] key, byte[] todecrypt, int keylength)
        {
            byte[] _decData = null;

            byte[] _rijandel_key = null;
            byte[] _rijandel_iv = null;

            _rijandel_key = new byte[key.Length / 2];
            _rijandel_iv = new byte[key.Length / 2];
			for (int x = 0; x < key.Length/2; ++x)
			{
				_rijandel_key[x] = key[x];
			}

			for(int x = key.Length/2; x < key.Length; ++x)
			{
				_rijandel_iv[x - key.Length/2] = key[x];
			}
            RijndaelManaged _rijandel = new RijndaelManaged();
            
            _rijandel.BlockSize = keylength;
            _rijandel.KeySize = keylength;
            _rijandel.Key = _rijandel_key;
            _rijandel.IV = _rijandel_iv;

            ICryptoTransform _rijandelDecryptor = _rijandel.CreateDecryptor(_rijandel_key, _rijandel_iv);

            MemoryStream _encStream = new MemoryStream(todecrypt);
            CryptoStream _crStream = new CryptoStream(_encStream, _rijandelDecryptor, CryptoStreamMode.Read);
            

            // Once padding is removed, the plaintext is never longer than the ciphertext, so a
            // buffer of the ciphertext's length suffices, and it is then trimmed to the count Read
            // reported.
            _decData = new byte[todecrypt.Length]; 
            int _read = _crStream.Read(_decData, 0, _decData.Length);
            System.Array.Resize(ref _decData, _read);
            return _decData;

        }

        /// <summary>
        /// Create SHA1 digest signature for given Data.
        /// </summary>
        public static byte[] SignDataSHA1RSA(string key, byte[] data)
        {
            SHA1 sha1 = new SHA1Managed();
            byte[] hash = sha1.ComputeHash(data);

            RSACryptoServiceProvider _RSA = new RSACryptoServiceProvider();
            _RSA.FromXmlString(key);

            // Signs the precomputed SHA1 digest, so the XML key must contain the private RSA
            // components.
            return _RSA.SignHash(hash, CryptoConfig.MapNameToOID("SHA1"));
        }

        /// <summary>
        /// Verify SHA1 digest signature for given Data.
        /// </summary>
        public static bool VerifySignedDataSHA1RSA(string key, byte[] data, byte[] hash)
        {
            SHA1 sha1 = new SHA1Managed();
            byte[] nhash = sha1.ComputeHash(data);

            RSACryptoServiceProvider _RSA = new RSACryptoServiceProvider();
            _RSA.FromXmlString(key);

            // The third argument is the signature produced by SignDataSHA1RSA; the data is
            // rehashed and checked against it with the public key.
            return _RSA.VerifyHash(nhash, CryptoConfig.MapNameToOID("SHA1"), hash);
        }
        
    }
}
