/*
 * Holds a user's login, password and session id, and derives a hex token from them each time the
 * session id is set. The token is an HMAC-SHA256 over the text login + "+" + sid, keyed with the
 * lowercase hex MD5 of the key constant. Changing login or password resets the session id, which
 * in turn drops the token and ContractStartDate, so callers must set login before sid.
 * GetEncodedData serializes the public properties to JSON.
 */
using System.Text;
using Newtonsoft.Json;
using PCLCrypto;

namespace ManagerAPP
{
    public class UserHandler
    {
        const string key = "YOUR_HMAC_KEY";

        string prvLogin;
        string prvPassword;
        string prvSID;
        string prvToken;

        public string login
        {
            get { return prvLogin; }
            // Only a real change resets the session; assigning the same login keeps sid and token.
            set 
            {
                if (prvLogin != value)
                {
                    prvLogin = value;
                    sid = null;
                }
            }
        }
        public string password
        {
            get { return prvPassword; }
            set
            {
                if (prvPassword != value)
                {
                    prvPassword = value;
                    sid = null;
                }
            }
        }
        public string sid
        {
            get { return prvSID; }
            set 
            {
                prvSID = value;
                // Example: login "u1" and sid "42" give the cleartext "u1+42"; the token is 64 hex
                // digits, two per byte of the 32-byte HMAC-SHA256 value.
                if (!string.IsNullOrEmpty(prvLogin) && !string.IsNullOrEmpty(prvSID))
                {
                    string clear = prvLogin + "+" + prvSID;
                    GetHash(key);
                    string hexvalue = ByteArrayToHex(GetHash(key));
                    var keyMaterial = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(hexvalue, Encoding.UTF8);
                    var macAlgorithmProvider = WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(MacAlgorithm.HmacSha256);
                    var hash = macAlgorithmProvider.CreateHash(keyMaterial);
                    hash.Append(WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(clear, Encoding.UTF8));
                    string token = ByteArrayToHex(hash.GetValueAndReset());
                    prvToken = token;
                }
                else
                {
                    prvToken = null;
                    // Wenn die SID wegfaellt, muessen auch die Vertragsstartdaten weg
                    ContractStartDate = null;
                }
            }
        }
        public string token
        {
            get { return prvToken; }
            set
            {
                prvToken = value;
            }
        }

        public UserHandler()
        {
        }
        /// <summary>
        /// Sets the backing fields directly, so no session reset runs; sid, token and
        /// ContractStartDate start as null.
        /// </summary>
        public UserHandler(string login, string password)
        {
            this.prvLogin = login;
            this.prvPassword = password;
        }

        byte[] GetHash(string data)
        {
            var hasher = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Md5);
            byte[] raw = Encoding.UTF8.GetBytes(data);
            return hasher.HashData(raw);
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, e.g. 0x0a becomes "0a", so a 16-byte MD5
        /// gives 32 characters.
        /// </summary>
        static string ByteArrayToHex(byte[] hash)
        {
            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        public string GetEncodedData()
        { 
            return JsonConvert.SerializeObject(this); 
        }



        public string ContractStartDate
        {
            get; set;
        }


    }
}
