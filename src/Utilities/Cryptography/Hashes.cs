using System;
using System.Security.Cryptography;
using System.Text;

namespace QuickImage.Utilities.Cryptography
{
    public static class Hashes
    {
        /// <summary>
        /// The lowercase hexadecimal MD5 of the string's UTF-8 bytes (the string itself, not a
        /// file it may name).
        /// </summary>
        public static string MD5Hash(string input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
