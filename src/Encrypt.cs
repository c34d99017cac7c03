/*
 * Turns a string into Base64 text of its UTF-8 bytes and back again, with no shared state between
 * the two methods.
 */
using System;
using System.Text;

namespace Passwords
{
    public static class Encrypt
    {
        public static string encrypt(string ServerName)
        {
            // For example, "Hi" becomes "SGk=".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(ServerName));
        }
        public static string Decrypt(string Servername)
        {
            var decoder = new UTF8Encoding().GetDecoder();

            // A FormatException is thrown if the input is not valid Base64.
            var byteArray = Convert.FromBase64String(Servername);
            var charArray = new char[decoder.GetCharCount(byteArray, 0, byteArray.Length)];
            decoder.GetChars(byteArray, 0, byteArray.Length, charArray, 0);
            return new String(charArray);
        }
    }
}
