using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
	public class Helper_Encryption
	{
		Messages m_Messages { get; set; }

		readonly string m_ModuleName = "Helper_Encryption";

		public Helper_Encryption(Messages messages)
		{
			m_Messages = messages;
		}

		public async Task TestStingHexAsync()
		{ 
			try
			{
				// Example usage
				string originalString = "{\r\nHello, World!}";
				string encodedString = await StringToHexAsync(originalString);
				string decodedString = await HexToStringAsync(encodedString);

				Console.WriteLine("Original String: " + originalString);
				Console.WriteLine("Encoded String: " + encodedString);
				Console.WriteLine("Decoded String: " + decodedString);
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "TestStingHexAsync"); }
		}

		// Function to convert decimal to hexadecimal and left-pad it with zero's.
		private async Task<string> DecimalToHexAsync(decimal dec)
		{
			try
			{
				decimal tempDec = dec;
				StringBuilder sb = new StringBuilder();

				while (tempDec >= 1 || sb.Length == 0)
				{
					int remainder = (int)(tempDec % 16);
					tempDec = tempDec / 16;
					string hexChar;
					if (dec < 16)
						hexChar = string.Format("{0,2:X2}", remainder);
					else
						hexChar = remainder.ToString("X");
					sb.Insert(0, hexChar);
				}
				return sb.ToString();
			}
			catch (Exception ex) 
			{ 
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "DecimalToHexAsync");
				return "";
			}
		}

		// Function to convert a byte array to string (no space between bytes)
		private async Task<string> ByteArrToHexAsync(byte[] values)
		{
			try
			{ 
				StringBuilder result = new StringBuilder();
				foreach (byte b in values)
				{
					string hexVal = await DecimalToHexAsync(b);
					result.Append(hexVal);
				}
				return result.ToString();
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "ByteArrToHexAsync");
				return "";
			}
		}

		// Convert a string to its hex representation
		public async Task<string> StringToHexAsync(string inputString)
		{
			try
			{
				// UTF-32 yields four bytes per character, and each byte is passed on separately
				// for hex conversion.
				byte[] bytes = Encoding.UTF32.GetBytes(inputString);
				return await ByteArrToHexAsync(bytes);
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "StringToHexAsync");
				return "";
			}
		}

		// Convert hex string back to the original string
		public async Task<string> HexToStringAsync(string hexString)
		{
			try
			{ 
				List<byte> result = new List<byte>();
				for (int i = 0; i < hexString.Length; i += 2)
				{
					// Reads two hex digits at a time and appends each pair as one byte. An
					// odd-length input makes Substring throw, so the result is "".
					if (int.TryParse(hexString.Substring(i, 2), NumberStyles.HexNumber, null, out var b))
					{
						result.Add((byte)b);
					}
				}
				// The bytes are UTF-32, as StringToHexAsync wrote them.
				return Encoding.UTF32.GetString(result.ToArray());
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "HexToStringAsync");
				return "";
			}
		}

		public async Task TestEncryptionAsync()
		{
			try
			{
				// Example usage
				string originalString = "{\r\nHello, World!}";
				string key = "KEY_PLACEHOLDER_"; // 16 bytes for AES-128
				string iv = "IV_PLACEHOLDER__";  // 16 bytes for AES

				byte[] encryptedBytes = await EncryptStringAsync(originalString, key, iv);

				Console.WriteLine("Original String: " + originalString);
				string decryptedString = await DecryptStringAsync(encryptedBytes, key, iv);
				Console.WriteLine("Decrypted String: " + decryptedString);

			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "TestEncryptionAsync"); }
		}

		// Method to encrypt a string and return the encrypted string as byte[]
		public async Task<byte[]> EncryptStringAsync(string plainText, string key, string iv)
		{
			try
			{
				using (Aes aesAlg = Aes.Create())
				{
					// The key must encode to 16, 24 or 32 UTF-8 bytes and the IV to 16. Otherwise
					// the setter throws and null is returned.
					aesAlg.Key = Encoding.UTF8.GetBytes(key);
					aesAlg.IV = Encoding.UTF8.GetBytes(iv);

					ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

					using (MemoryStream msEncrypt = new MemoryStream())
					{
						using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
						{
							// Disposing the writer flushes the CryptoStream, which writes the
							// final padded block. ToArray must come after that.
							using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
							{
								swEncrypt.Write(plainText);
							}
						}
						return msEncrypt.ToArray();
					}
				}
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "EncryptStringAsync");
				return null;
			}
		}

		// Method to decrypt an encrypted string (as byte[]) and return the plain string
		public async Task<string> DecryptStringAsync(byte[] encryptedBytes, string key, string iv)
		{
			try
			{
				using (Aes aesAlg = Aes.Create())
				{
					aesAlg.Key = Encoding.UTF8.GetBytes(key);
					aesAlg.IV = Encoding.UTF8.GetBytes(iv);

					ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

					using (MemoryStream msDecrypt = new MemoryStream())
					{
						// In write mode, disposing the CryptoStream emits the last block and
						// strips padding. ToArray still works on the closed MemoryStream.
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
						{
							csDecrypt.Write(encryptedBytes, 0, encryptedBytes.Length);
						}

						// UTF-8 matches the StreamWriter default used when encrypting. A wrong key
						// or IV usually fails on padding and returns "".
						return Encoding.UTF8.GetString(msDecrypt.ToArray());
					}
				}
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "DecryptStringAsync");
				return "";
			}
		}
	}
}
