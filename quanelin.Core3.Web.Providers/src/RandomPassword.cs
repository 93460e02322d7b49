using System;
using System.Security.Cryptography;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// Generates random passwords (used by SimpleXmlMembershipProvider.ResetPassword).
    /// </summary>
    public static class RandomPassword
    {
        private const string PasswordChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Returns a random password whose length lies between minLength and maxLength (both included).
        /// </summary>
        public static string Generate(int minLength, int maxLength)
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[maxLength + 1];
                rng.GetBytes(bytes);
                int length = minLength + bytes[0] % (maxLength - minLength + 1);
                char[] password = new char[length];
                for (int i = 0; i < length; i++)
                    password[i] = PasswordChars[bytes[i + 1] % PasswordChars.Length];
                return new string(password);
            }
        }
    }
}
