/*
 * Abstract base for formats that read strings into objects and write objects back, plus a static
 * helper that turns a string into a lowercase hex MD5 digest.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace quanelin.Core3.Web.MapResources.Formats
{
    public abstract class MapResourceFormat
    {
        public abstract object Read(string data);
        public abstract object Read(string data, params Type[] jsontype);
        public abstract object Write(object data);

        public static string StringToMD5(string str)
        {
            var bstr = Encoding.Default.GetBytes(str);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] bhash = md5.ComputeHash(bstr);
            string hex = "";
            foreach (byte bhashbyte in bhash)
            {
                // Formatting with "x" gives a single digit below 16, so byte 10 becomes "a"; the
                // prefixed zero makes "0a" and keeps every digest 32 characters long.
                if (bhashbyte < 16)//chr(16) = "- " -> HexStr wird nicht mit 0 aufgefüllt!!!
                    hex += "0" + bhashbyte.ToString("x");
                else
                    hex += bhashbyte.ToString("x");
            }
            return hex;
        }
    }
     

}
