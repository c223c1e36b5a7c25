/*
 * Shared helpers: a comparer that sorts raycast hits by distance, symmetric encryption with a key
 * derived from a password, a time formatter and a reader for packed zero-terminated string tables.
 * Encryption and Decryption build the cipher the same way, so data round-trips only with the same
 * password and salt.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Carving
{
	public static class Utility
	{
		public class RayDistanceCompare : IComparer<RaycastHit>
		{
			public int Compare(RaycastHit x, RaycastHit y)
			{
				if (x.distance < y.distance)
				{
					return -1;
				}
				if (x.distance > y.distance)
				{
					return 1;
				}
				return 0;
			}
		}

		public static readonly RayDistanceCompare RayDistanceComparer = new RayDistanceCompare();

		/// <summary>
		/// The key and the IV come from a single PBKDF2 stream over the UTF-8 salt: the first 16
		/// bytes become the key and the next 16 the IV.
		/// </summary>
		private static RijndaelManaged CreateRijndaelManaged(string pw, string salt)
		{
			RijndaelManaged obj = new RijndaelManaged
			{
				KeySize = 128,
				BlockSize = 128
			};
			byte[] bytes = Encoding.UTF8.GetBytes(salt);
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(pw, bytes)
			{
				IterationCount = 1000
			};
			obj.Key = rfc2898DeriveBytes.GetBytes(obj.KeySize / 8);
			obj.IV = rfc2898DeriveBytes.GetBytes(obj.BlockSize / 8);
			return obj;
		}

		public static byte[] Encryption(byte[] data, string pw, string salt)
		{
			RijndaelManaged rm = CreateRijndaelManaged(pw, salt);
			using (ICryptoTransform cryptoTransform = rm.CreateEncryptor())
			{
				return cryptoTransform.TransformFinalBlock(data, 0, data.Length);
			}
		}

		public static byte[] Decryption(byte[] data, string pw, string salt)
		{
			RijndaelManaged rm = CreateRijndaelManaged(pw, salt);
			using (ICryptoTransform cryptoTransform = rm.CreateDecryptor())
			{
				return cryptoTransform.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Formats seconds as hours:minutes:seconds with the hours padded to three digits; for
		/// example, 3725 gives 001:02:05.
		/// </summary>
		public static string TimeString(int second)
		{
			return $"{second / 60 / 60:d3}:{second / 60 % 60:d2}:{second % 60:d2}";
		}

		/// <summary>
		/// Splits the bytes from stringAddress on zero bytes into UTF-8 strings keyed by their
		/// start offset; for example, the bytes a, b, 0, c, 0 read from offset 0 give {0: ab, 3:
		/// c}.
		/// </summary>
		public static Dictionary<int, string> CreateTableString(byte[] bytes, int stringAddress)
		{
			Dictionary<int, string> dictionary = new Dictionary<int, string>();
			int i = stringAddress;
			int length = bytes.Length;
			while (i < length)
			{
				int j;
				for (j = i; bytes[j] != 0; j++)
				{
				}
				string value = Encoding.UTF8.GetString(bytes, i, j - i);
				dictionary.Add(i, value);
				i = j + 1;
			}
			return dictionary;
		}
	}
}
