/*
 * Helpers that build a SqlParameter, mapping a null value to DBNull, and turn a string into a
 * lowercase hex MD5 digest.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

using System.Data;
namespace quanelin.Core3.Web.bralevia.Extension.QueryBase.Utilities
{
	public static class SqlUtility
	{
		public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
		{
			var param = new SqlParameter(paramName, dbType);

			if (objValue == null)
			{
				param.IsNullable = true;
				param.Value = DBNull.Value;
				return param;
			}

			param.Value = objValue;
			return param;
		}

		public static String GetMD5(String str)
		{
			// Encoding.Default is the system ANSI code page, so the digest of non-ASCII text
			// depends on the machine's settings.
			Byte[] encodedBytes = Encoding.Default.GetBytes(str);
			MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
			Byte[] hash = md5CSP.ComputeHash(encodedBytes);
			String retour = "";

			foreach (byte b in hash)
			{
				//Umwandlung in Hex
				if (b < 16)
				{
					// Bytes below 16 get a leading zero so that each byte gives two hex digits;
					// for example, 10 becomes "0a", for 32 digits in all.
					retour = retour + "0" + b.ToString("x");
				}
				else
				{
					retour += b.ToString("x");
				}
			}
			return retour;
		}
	}
}
