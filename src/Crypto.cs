using System;
using System.Security.Cryptography;
using System.Text;

namespace Crypto
{
    /// <summary>
    /// TripleDES over Base64 text, with a key made from the MD5 hash of the key text.
    /// </summary>
    public static class q
    {
        public static string EncryptTripleDES(string text, string key)
        {
            using (TripleDES des = Make_TripleDES(key))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// Returns "0" when the text is not such a cipher.
        /// </summary>
        public static string DecryptTripleDES(string text, string key)
        {
            try
            {
                using (TripleDES des = Make_TripleDES(key))
                {
                    byte[] bytes = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch (Exception ex)
            {
                return "0";
            }
        }

        private static TripleDES Make_TripleDES(string key)
        {
            TripleDES des = TripleDES.Create();
            using (MD5 md5 = MD5.Create())
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            des.Mode = CipherMode.ECB;
            return des;
        }
    }
}
