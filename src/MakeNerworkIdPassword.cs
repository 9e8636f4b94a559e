/*
 * Derives a ten-character password from a string. The input plus a fixed suffix is hashed with
 * SHA-512, the Base64 text of that hash is hashed again with SHA-512, and the second Base64 result
 * is cut down. The same input always gives the same password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DgUpdater
{
	// パスワード生成処理
	class MakeNerworkIdPassword
	{
		// セキュリティコード
		private static readonly String SecurityCode = "SECURITY_CODE_PLACEHOLDER";

		// パスワード生成処理
		public static string makeNetworkPassword(string input_string)
		{
		    SHA512 hashSHA512 = SHA512.Create();
		    SHA256 hash2SHA256 = SHA256.Create();
		
		    if (hashSHA512 == null || hash2SHA256 == null)
		    {
		        return null;
		    }
		
		    byte[] hashSHA512_Bytes = hashSHA512.ComputeHash(Encoding.UTF8.GetBytes(input_string + SecurityCode));
		    byte[] hash2Bytes = hashSHA512.ComputeHash(Encoding.UTF8.GetBytes(Convert.ToBase64String(hashSHA512_Bytes)));
		    string hash2Str = Convert.ToBase64String(hash2Bytes);
		
		    // The Base64 symbols +, / and = become @, # and $. A 64-byte hash gives 88 Base64
		    // characters, so taking the first ten is always in range.
		    hash2Str = hash2Str.Replace('+', '@');
		    hash2Str = hash2Str.Replace('/', '#');
		    hash2Str = hash2Str.Replace('=', '$');
		
		    return hash2Str.Substring(0, 10);
		}
	}
}
