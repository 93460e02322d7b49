/*
 * Turns raw provider configuration entries into typed values, connection strings and file-system
 * paths, and hashes passwords. Each Get method reads one key from the NameValueCollection passed
 * to a provider's Initialize. When the key is absent it returns a default or null; otherwise it
 * validates the value and raises ProviderException with an ErrorMessages text. GetPasswordHash
 * writes salted PBKDF2 hashes, and VerifyPasswordHash checks both that form and the older unsalted
 * MD5 hex form.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using System.Security.Cryptography;

using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Data;

namespace quanelin.Core3.Web.Providers
{
    public class ConfigUtility
    {
        /// <summary>
        /// A missing key returns defaultValue. A present value is parsed ignoring case, so "clear"
        /// and "Clear" give the same member. A name that matches no member makes Enum.Parse throw
        /// rather than fall back to the default, and the runtime type of defaultValue picks the
        /// enum.
        /// </summary>
        public static TEnum GetEnumValue<TEnum>(NameValueCollection config, string valueName, TEnum defaultValue)
        {
            string s = config[valueName];

            if (s == null)
                return defaultValue;

            return (TEnum)Enum.Parse(defaultValue.GetType(), s, true);
        }
        /// <summary>
        /// Only a missing key yields defaultValue. A present value must read "true" or "false" in
        /// any case, so "yes" or an empty string throws.
        /// </summary>
        public static bool GetBooleanValue(NameValueCollection config, string valueName, bool defaultValue)
        {
            bool value;
            string boolean_s = config[valueName];

            if (boolean_s == null)
                return defaultValue;

            if (bool.TryParse(boolean_s, out value))
                return value;

            throw new ProviderException(ErrorMessages.GetString("Value_must_be_boolean", new object[] { valueName }));
        } // GetBooleanValue

        /// <summary>
        /// zeroAllowed chooses between the non-negative and the positive range, and a
        /// maxValueAllowed of zero or less disables the upper bound. Example: "300" with
        /// zeroAllowed false and maxValueAllowed 256 passes the sign check and throws
        /// Value_too_big; with maxValueAllowed 0 it returns 300. Text that is not an Int32,
        /// including out-of-range numbers, gets the range message.
        /// </summary>
        public static int GetIntValue(NameValueCollection config, string valueName,
                                      int defaultValue, bool zeroAllowed, int maxValueAllowed)
        {
            int value;
            string int_s = config[valueName];

            if (int_s == null)
                return defaultValue;

            if (!Int32.TryParse(int_s, out value))
            {
                if (zeroAllowed)
                {
                    throw new ProviderException(ErrorMessages.GetString("Value_must_be_non_negative_integer", new object[] { valueName }));
                }
                else
                {
                    throw new ProviderException(ErrorMessages.GetString("Value_must_be_positive_integer", new object[] { valueName }));
                }
            }

            if (zeroAllowed && value < 0)
                throw new ProviderException(ErrorMessages.GetString("Value_must_be_non_negative_integer", new object[] { valueName }));
            if (!zeroAllowed && value <= 0)
                throw new ProviderException(ErrorMessages.GetString("Value_must_be_positive_integer", new object[] { valueName }));
            if (maxValueAllowed > 0 && value > maxValueAllowed)
                throw new ProviderException(ErrorMessages.GetString("Value_too_big", new object[] { valueName, maxValueAllowed.ToString(CultureInfo.InvariantCulture) }));

            return value;
        } // GetIntValue

        public static string GetString(string key)
        {
            return key;
        }

        /// <summary>
        /// Prefers the hosting virtual path. Outside ASP.NET it uses the process module name cut at
        /// its first dot, so "Worker.Service.exe" gives "Worker". Any exception, or an empty
        /// result, yields "/".
        /// </summary>
        public static string GetDefaultAppName()
        {
            try
            {
                string appName = HostingEnvironment.ApplicationVirtualPath;
                if (String.IsNullOrEmpty(appName))
                {
                    // get the file name of the current exe to use as the application name
                    appName = Process.GetCurrentProcess().MainModule.ModuleName;
                    int indexOfDot = appName.IndexOf('.');
                    if (indexOfDot != -1)
                    {
                        appName = appName.Remove(indexOfDot);
                    }
                }

                if (String.IsNullOrEmpty(appName))
                {
                    return "/";
                }
                else
                {
                    return appName;
                }
            }
            catch
            {
                return "/";
            }
        } // GetDefaultAppName

        /// <summary>
        /// A non-empty connectionString entry wins over connectionStringName. With required true, a
        /// missing name or a name absent from the connectionStrings section throws; with required
        /// false, either case returns null.
        /// </summary>
        public static string GetConnectionString(NameValueCollection config, bool required = true)
        {
            string connstring = config["connectionString"];
            if (!string.IsNullOrEmpty(connstring)) return connstring;
            string connstring_name = config["connectionStringName"];
            if (required && string.IsNullOrEmpty(connstring_name)) throw new ProviderException(ErrorMessages.GetString("Connection_name_not_specified"));
            if (required && System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name] == null) throw new ProviderException(ErrorMessages.GetString("ConnectionString_not_found"));
            if (string.IsNullOrEmpty(connstring_name) || System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name] == null) return null;
            return System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name].ConnectionString;
        }

        /// <summary>
        /// Same rules as the overload above, but the caller names both keys.
        /// </summary>
        public static string GetConnectionString(NameValueCollection config, string connstringKey, string connstringNameKey, bool required = true)
        {
            string connstring = config[connstringKey];
            if (!string.IsNullOrEmpty(connstring)) return connstring;
            string connstring_name = config[connstringNameKey];
            if (required && string.IsNullOrEmpty(connstring_name)) throw new ProviderException(ErrorMessages.GetString("Connection_name_not_specified"));
            if (required && System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name] == null) throw new ProviderException(ErrorMessages.GetString("ConnectionString_not_found"));
            if (string.IsNullOrEmpty(connstring_name) || System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name] == null) return null;
            return System.Configuration.ConfigurationManager.ConnectionStrings[connstring_name].ConnectionString;
        }


        /// <summary>
        /// Mutates the caller's collection: every key in validparams is removed, and if anything is
        /// left, only the first remaining key is named in the exception. A leftover empty key is
        /// not reported.
        /// </summary>
        public static void ClearAndCheckConfig(NameValueCollection config, string[] validparams)
        {
            foreach (string p in validparams)
                config.Remove(p);

            if (config.Count > 0)
            {
                string attribUnrecognized = config.GetKey(0);
                if (!String.IsNullOrEmpty(attribUnrecognized))
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { attribUnrecognized }));
            }
        }


        /// <summary>
        /// An empty path throws when required and returns null otherwise. Paths starting with "~"
        /// are mapped through HttpContext.Current, so they resolve only while a request is being
        /// served. With checkexists false, a FileInfo is returned even for a missing file.
        /// </summary>
        public static FileInfo GetFileInfo(string filepath, bool checkexists, bool required = true)
        {
            if (String.IsNullOrEmpty(filepath))
            {
                if (required)
                    throw new ProviderException(ErrorMessages.GetString("Required_config_not_set"));
                else
                    return null;
            }
            if (filepath.StartsWith("~"))
                filepath = HttpContext.Current.Server.MapPath(filepath);

            FileInfo fi = new FileInfo(filepath);
            if (checkexists && !fi.Exists)
                throw new ProviderException(ErrorMessages.GetString("Provider_file_does_not_exist", new object[] { filepath }));

            return fi;
        }


        /// <summary>
        /// Same rules as GetFileInfo, applied to a directory.
        /// </summary>
        public static DirectoryInfo GetDirInfo(string dirpath, bool checkexists, bool required = true)
        {
            if (String.IsNullOrEmpty(dirpath))
            {
                if (required)
                    throw new ProviderException(ErrorMessages.GetString("Required_config_not_set"));
                else
                    return null;
            }
            if (dirpath.StartsWith("~"))
                dirpath = HttpContext.Current.Server.MapPath(dirpath);

            DirectoryInfo di = new DirectoryInfo(dirpath);
            if (checkexists && !di.Exists)
                throw new ProviderException(ErrorMessages.GetString("Provider_directory_does_not_exist", new object[] { dirpath }));

            return di;
        }

        /// <summary>
        /// The iteration count is not stored with the hash, so changing this value makes every
        /// existing salted hash fail verification.
        /// </summary>
        private const int PasswordHashIterations = 10000;

        /// <summary>
        /// The hash a password is stored as: PBKDF2 (HMAC-SHA256, UTF-8) over a random salt, "salt:hash" in Base64.
        /// </summary>
        public static string GetPasswordHash(string password)
        {
            // A fresh random 16-byte salt per call means hashing the same password twice gives
            // different strings; VerifyPasswordHash reads the salt back from the part before the
            // colon.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            return Convert.ToBase64String(salt) + ":" + getPbkdf2(password, salt);
        }

        /// <summary>
        /// True when the password matches a hash of GetPasswordHash or, in files written before it, an unsalted GetMD5 hash.
        /// </summary>
        public static bool VerifyPasswordHash(string password, string passwordHash)
        {
            if (String.IsNullOrEmpty(passwordHash))
                return false;
            // Base64 never contains a colon, so a salted hash splits into exactly two parts, while
            // an MD5 hex string has none and takes the one-part branch.
            string[] parts = passwordHash.Split(':');
            if (parts.Length != 2)
                return String.Equals(GetMD5(password), passwordHash, StringComparison.OrdinalIgnoreCase);
            // The stored salt is rerun through the same PBKDF2 settings and the Base64 results are
            // compared as exact strings; a malformed salt part makes FromBase64String throw.
            return getPbkdf2(password, Convert.FromBase64String(parts[0])) == parts[1];
        }

        /// <summary>
        /// Derives 32 bytes with HMAC-SHA256 at PasswordHashIterations rounds and returns them as
        /// 44 Base64 characters.
        /// </summary>
        private static string getPbkdf2(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        // The unsalted hash of earlier files' passwords, only verified (VerifyPasswordHash), no longer stored.
        public static string GetMD5(string password)
        {
            // Bytes come from Encoding.Default, so non-ASCII passwords hash as the machine's
            // default code page encodes them.
            byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(password);
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] hash = x.ComputeHash(passwordBytes);
            string result = "";
            for (int i = 0; i < hash.Length; i++)
            {
                // Pads each byte to two lowercase hex digits, e.g. 0x0A becomes "0a", so the
                // result is always 32 characters.
                if (hash[i] < 16)
                    result += "0" + hash[i].ToString("x");
                else
                    result += hash[i].ToString("x");
            }
            return result;
        }
    } // ConfigUtility
}
