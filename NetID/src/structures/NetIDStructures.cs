/*
 * A transport carries serialized bytes, and a server command or service request names an action
 * with field/value attributes. ClientNetID gathers everything stored for one identity. The fields
 * are public and the types have no constructors, so unset members stay null or zero.
 */
namespace NetIDStructures
{
    /// <summary>
    /// Data structures shared by the identities, the browser listener and the NetID server
    /// protocol; all of them are written and read by XmlSerializer.
    /// </summary>
    public enum CryptMethod { AES256, AES128 }

    /// <summary>
    /// Sent as its integer value: RSA2048 goes out as "AsymetricCryptMethod=1".
    /// </summary>
    public enum AsymCryptMethod { RSA1024, RSA2048 }

    public enum HashTypes { SHA512 }

    /// <summary>
    /// A command field: RequestedField names it, and ReturnField holds its value as bytes (UTF-8
    /// text in the add-on). The add-on splits "a=b=c" at the first '=', giving field a and value
    /// "b=c".
    /// </summary>
    public struct NetIDServerAttribute
    {
        public string RequestedField;
        public byte[] ReturnField;
    }

    public class NetIDServerCommand
    {
        public string Command;
        public NetIDServerAttribute[] Attributes;
    }

    public struct PublicEnvelope
    {
        /// <summary>
        /// RSA-encrypted Rijndael key followed by the IV. AES256 gives 32+32=64 bytes and AES128
        /// gives 16+16=32. The envelope stays null in the plain getpublickey transport.
        /// </summary>
        public byte[] Data;
    }

    public struct NetIDSign
    {
        public HashTypes HashType;
        public byte[] Sign;
    }

    public struct NetIDTransport
    {
        /// <summary>
        /// Data is the serialized command, encrypted with Rijndael under the key in Envelope. Sign
        /// is computed over that encrypted Data.
        /// </summary>
        public PublicEnvelope Envelope;
        public NetIDSign Sign;
        public byte[] Data;
    }

    public struct NetIDHashPassword
    {
        public HashTypes HashType;
        public byte[] Hash;
    }

    public struct NetIDPersonalKeys
    {
        /// <summary>
        /// Filled by GeneratePersonalKeys when Form1 makes a new identity.
        /// </summary>
        public AsymCryptMethod CryptMethod;
        public byte[] PrivateKey;
        public byte[] PublicKey;
    }

    public struct NetIDPersonalData
    {
        public string ServerPassword;
        public string ActivationExpirationDate;
        public string LastBackupDataDate;
        public string DefaultLogin;
        public string FirstName;
        public string LastName;
        public string Street;
        public string City;
        public string Zipcode;
        public string Region;
        public string Country;
        /// <summary>
        /// Form1 stores this in the "s" format. The three lists below hold zero or one entry when
        /// Form1 creates the identity.
        /// </summary>
        public string DateOfBirth;
        public string[] emails;
        public string[] Phones;
        public string[] Mobiles;
        public NetIDPersonalKeys Keys;
    }

    public struct NetIDAuthHost
    {
        public string AuthHostIP;
    }

    public struct NetIDAdditionalData
    {
        public string Name;
        public byte[] Data;
        public string Type;
    }

    public class NetIDLoginURL
    {
        public string URL;
        public NetIDAdditionalData[] AdditionalData;
    }

    public class NetIDLoginData
    {
        public string ServiceName;
        /// <summary>
        /// Form1 groups logins under their ServiceType, and decodes Login as UTF-8 to show it.
        /// </summary>
        public string ServiceType;
        public string ServiceDescription;
        public byte[] Login;
        public byte[] Password;
        public NetIDLoginURL[] LoginUrls;
        public NetIDAdditionalData[] AdditionalData;
    }

    public struct NetIDLoginUrl
    {
        public NetIDLoginURL lurl;
        public byte[] login;
        public byte[] pass;
    }

    public struct NetIDOtherDataStrings
    {
    }

    public struct NetIDOtherDataFileList
    {
        public string FileName;
    }

    public struct NetIDAttribute
    {
        public string RequestedField;
        /// <summary>
        /// Unlike NetIDServerAttribute, this value is a string.
        /// </summary>
        public string ReturnField;
    }

    public struct NetIDCommand
    {
        public string Command;
        public NetIDAttribute[] Attributes;
    }

    public class NetIDServiceRequest
    {
        public string ServiceName;
        public string ServiceType;
        public NetIDCommand[] Commands;
    }

    public struct ReturnAttribute
    {
        public string Name;
        public byte[] Value;
    }

    public class ReturnValues
    {
        public ReturnAttribute[] Attributes;
    }

    public class LoginFromFileAttr
    {
        public string NetIDNumber;
        public bool isblocked;
    }

    /// <summary>
    /// One identity's full record: its host, name and number, personal data and keys, logins and
    /// other data.
    /// </summary>
    public class ClientNetID
    {
        public NetIDAuthHost AuthHost;
        public string IdentityName;
        public string NetIDNumber;
        public NetIDPersonalData PersonalData;
        public NetIDLoginData[] LoginData;
        public NetIDOtherDataStrings[] OtherStrings;
        public NetIDOtherDataFileList[] OtherFiles;
    }
}
