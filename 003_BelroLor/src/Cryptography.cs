/*
 * Encrypts and decrypts strings with DES, deriving the key and IV from a fixed string on every
 * call. EncryptData prefixes the text with its five-digit length, encrypts the UTF-8 bytes and
 * returns Base64; DecryptData reverses this and trims the result to the recorded length. Both
 * methods first call InitKey, which rewrites the shared static key and IV fields, and they report
 * failure by returning a string starting with "Error." instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;



using System.IO;

namespace BelroLor
{
	public class Cryptography
	{
		/// <summary>
		/// Filled by InitKey from hash bytes and shared by every instance.
		/// </summary>
		static byte[] m_Key = new byte[8];
		static byte[] m_IV = new byte[8];

		//Encrypt Data using DES Algorithm
		public string EncryptData(string strData)
		{
			string LicenseKey = "LICENSE_KEY_PLACEHOLDER";//change here for every new client

			// 90 * 1024 is 92160 characters, so the length always fits the five-digit prefix.
			if (strData.Length > 90 * 1024)
				return "Error. Data String too large. Keep within 90Kb.";

			if (!InitKey(LicenseKey))
				return "Error. Fail to generate key for encryption";

			//Append length of original data to encrypted data

			strData = string.Format("{0,5:00000}", strData.Length) + strData;

			byte[] byData = Encoding.UTF8.GetBytes(strData);

			//DES Encryption algo 
			DESCryptoServiceProvider EDesCP = new DESCryptoServiceProvider();
			ICryptoTransform ICT = EDesCP.CreateEncryptor(m_Key, m_IV);
			MemoryStream outputStreamFilter = new MemoryStream(byData);
			CryptoStream ES = new CryptoStream(outputStreamFilter, ICT, CryptoStreamMode.Read);
			MemoryStream outStr = new MemoryStream();

			int bytesRead;
			byte[] readBuffer = new byte[1024];
			do
			{
				// Reading through the CryptoStream pulls plaintext from the source and returns
				// ciphertext padded to whole 8-byte blocks, until Read returns 0.
				bytesRead = ES.Read(readBuffer, 0, 1024);
				if (bytesRead != 0)
					outStr.Write(readBuffer, 0, bytesRead);
			}
			while (bytesRead > 0);

			if (outStr.Length == 0)
				return "";

			// GetBuffer can be longer than the data written, so the stream length bounds the
			// conversion.
			return (Convert.ToBase64String(outStr.GetBuffer(), 0, (int)outStr.Length));
		}
		//Functions to decrypt a string: inputs a base64 string, returns the UTF-8 string
		public string DecryptData(string strData)
		{
			string LicenseKey = "LICENSE_KEY_PLACEHOLDER";//change here for every new client

			if (!InitKey(LicenseKey))
				return "Error. Fail to generate key for decryption";

			int bytesProcessed = 0;

			DESCryptoServiceProvider DDesCP = new DESCryptoServiceProvider();
			ICryptoTransform ICT = DDesCP.CreateDecryptor(m_Key, m_IV);
			MemoryStream outStr = new MemoryStream();
			CryptoStream DES = new CryptoStream(outStr, ICT, CryptoStreamMode.Write);
			byte[] byKey = new byte[strData.Length];
			try
			{
				byKey = Convert.FromBase64CharArray(strData.ToCharArray(), 0, strData.Length);
			}
			catch (Exception)
			{
				return "Error. Input Data is not base64 encoded.";
			}
			try
			{
				DES.Write(byKey, 0, byKey.Length);
				DES.FlushFinalBlock();

				strData = Encoding.UTF8.GetString(outStr.GetBuffer(), 0, (int)outStr.Length);

				// These five characters are the zero-padded length written by EncryptData; a
				// shorter string makes Substring throw, which the catch below handles.
				string strLen = strData.Substring(0, 5);
				int iLen = Convert.ToInt32(strLen);

				strData = strData.Substring(5, iLen);

				bytesProcessed = (int)outStr.Length;

				return strData;

			}
			catch (Exception)
			{
				// A wrong key or damaged input surfaces as a padding error or an unreadable
				// prefix, and both land here.
				return "Error. Decryption Failed. Possibly due to incorrect Key or corrputed data";
			}

		}

		//Internal Function to create an 8 byte key and an 8 byte IV from the input string
		static bool InitKey(string strKey)
		{
			try
			{
				byte[] bKey = new byte[strKey.Length];
				ASCIIEncoding AE = new ASCIIEncoding();
				AE.GetBytes(strKey, 0, strKey.Length, bKey, 0);

				SHA1CryptoServiceProvider SHA = new SHA1CryptoServiceProvider();
				// The 20-byte hash supplies bytes 0–7 as the key and bytes 8–15 as the IV.
				byte[] bHash = SHA.ComputeHash(bKey);
				int i = 0;
				for (; i < 8; i++)
					m_Key[i] = bHash[i];
				for (i = 8; i < 16; i++)
					m_IV[i - 8] = bHash[i];
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
