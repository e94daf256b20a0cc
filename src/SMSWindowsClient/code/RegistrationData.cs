/*
 * Holds the gateway login. The password is stored as given, but it is read back only as an MD5
 * digest, and that digest is what the authenticated requests send.
 */
using System.Text;
using System.Security.Cryptography;

namespace program
{
    class RegistrationData
    {
        private string _password;
        private string _userName;
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
            }
        }

        public string Password
        {
            get
            {
                // Each read hashes the stored password again. Encoding.ASCII turns any non-ASCII
                // character into '?' before hashing.
                return GetMd5Sum(_password);
            }
            set
            {
                _password = value;
            }
        }

        private string GetMd5Sum(string str)
        {
            byte[] dataToHash = Encoding.ASCII.GetBytes(str);
            byte[] hash = new MD5CryptoServiceProvider().ComputeHash( dataToHash );

            return ByteArrayToString(hash);
        }

        /// <summary>
        /// "X2" gives two upper-case hex digits per byte, so a 16-byte MD5 hash becomes a
        /// 32-character string such as "0A1B...".
        /// </summary>
        private string ByteArrayToString(byte[] tmpHash)
        {
            int i;
            StringBuilder sb = new StringBuilder(tmpHash.Length);
            for (i = 0; i < tmpHash.Length; i++)
            {
                sb.Append(tmpHash[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
