/*
 * Static helpers for password-based key derivation, SHA-256/512 hashing, random bytes, RSA key
 * creation, encryption and SHA-1 signing, and AES-256 encryption of byte arrays and streams. The
 * AES methods derive both key and IV from the password with PBKDF2, using a hash of the password
 * itself as salt. The same password therefore always gives the same key and IV, and neither a salt
 * nor an IV is stored with the ciphertext. The byte-array overloads salt with SHA-256 of the raw
 * bytes, while the stream overloads use SHA-512 of the UTF-16 bytes, so data must be decrypted
 * with the overload kind that encrypted it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelviRio
{
	[System.Diagnostics.DebuggerStepThrough]
	public static class Encryptor
	{
		#region Key Creation
		
		/// <summary>
		/// The salt is the SHA-512 hash of the UTF-16 password bytes, so the result depends only on
		/// password and length.
		/// </summary>
		public static byte[] CreateKey(string password, int length)
		{
			return CreateKey(password, Compute512Hash(Encoding.Unicode.GetBytes(password)), length);
		}

		/// <summary>
		/// Copies the ints' raw memory into bytes, 4 per int in machine byte order; for example a
		/// 3-int salt gives 12 bytes. Those bytes are then hashed with SHA-512 to form the 64-byte
		/// PBKDF2 salt.
		/// </summary>
		public static byte[] CreateKey(string password, int[] salt, int length)
		{
			byte[] bytes = new byte[salt.Length * 4];
			Buffer.BlockCopy(salt, 0, bytes, 0, bytes.Length);
			return CreateKey(password, Compute512Hash(bytes), length);
		}

		/// <summary>
		/// Uses PBKDF2 with 1000 iterations. A fresh deriver is used on each call, so the output
		/// always starts from the first derived byte.
		/// </summary>
		private static byte[] CreateKey(string password, byte[] salt, int length)
		{
			var deriver = new Rfc2898DeriveBytes(password, salt, 1000);
			return deriver.GetBytes(length);
		}

		#endregion

		#region SHA

		/// <summary>
		/// The return value of ComputeHash is ignored, because Hash holds the same 32-byte digest
		/// afterwards.
		/// </summary>
		public static byte[] Compute256Hash(byte[] value)
		{
			using (var hasher = new SHA256Managed())
			{
				hasher.ComputeHash(value);
				return hasher.Hash;
			}
		}

		/// <summary>
		/// Same pattern as Compute256Hash, giving a 64-byte digest.
		/// </summary>
		public static byte[] Compute512Hash(byte[] value)
		{
			using (var hasher = new SHA512Managed())
			{
				hasher.ComputeHash(value);
				return hasher.Hash;
			}
		}

		/// <summary>
		/// GetNonZeroBytes means no output byte is ever 0, so each byte has 255 possible values
		/// rather than 256.
		/// </summary>
		public static byte[] GenerateRandom(int length)
		{
			using (var generator = RandomNumberGenerator.Create())
			{
				byte[] value = new byte[length];
				generator.GetNonZeroBytes(value);
				return value;
			}
		}
		#endregion

		#region RSA

		/// <summary>
		/// Generates a new key pair of the provider's default size and exports it with its private
		/// parts. EncryptWithRsa and VerifyRsaSignature only read the public modulus and exponent
		/// from it.
		/// </summary>
		public static RSAParameters CreatePrivateRsaKey()
		{
			using (var provider = new RSACryptoServiceProvider())
			{
				return provider.ExportParameters(true);
			}
		}
		
		public static byte[] EncryptWithRsa(RSAParameters publicKey, byte[] source)
		{
			using (var provider = new RSACryptoServiceProvider())
			{
				provider.ImportParameters(publicKey);
				// Passing false selects PKCS#1 v1.5 padding rather than OAEP, and DecryptWithRsa
				// uses the same setting.
				return provider.Encrypt(source, false);
			}
		}

		public static byte[] DecryptWithRsa(RSAParameters privateKey, byte[] source)
		{
			using (var provider = new RSACryptoServiceProvider())
			{
				provider.ImportParameters(privateKey);
				return provider.Decrypt(source, false);
			}
		}

		public static byte[] SignWithRsa(byte[] source, RSAParameters privateKey)
		{
			using (var provider = new RSACryptoServiceProvider())
			{
				provider.ImportParameters(privateKey);
				// Signs a SHA-1 digest of source, so VerifyRsaSignature must also hash with SHA-1.
				return provider.SignData(source, new SHA1CryptoServiceProvider());
			}
		}

		public static bool VerifyRsaSignature(byte[] source, byte[] signature, RSAParameters publicKey)
		{
			using (var provider = new RSACryptoServiceProvider())
			{
				provider.ImportParameters(publicKey);
				return provider.VerifyData(source, new SHA1CryptoServiceProvider(), signature);
			}
		}
		#endregion

		#region AES

		public static byte[] EncryptWithAes(byte[] source, byte[] password)
		{
			using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 128 })
			{
				// DeriveBytes class will be used to derive the Key and IV
				// from the starting key string and the salt
				using (var derivedBytes = new Rfc2898DeriveBytes(Encoding.Unicode.GetString(password),
																	 Compute256Hash(password)))
				{
					// The key (32 bytes) is taken first and the IV (16 bytes) next from the same
					// derived stream. Swapping this order changes both values, and data encrypted
					// before the swap would no longer decrypt.
					aes.Key = derivedBytes.GetBytes(aes.KeySize / 8);
					aes.IV = derivedBytes.GetBytes(aes.BlockSize / 8);

					using (var memoryInStream = new MemoryStream(source))
					{
						using (var memoryOutStream = new MemoryStream())
						{
							using (var cs = new CryptoStream(memoryOutStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
							{
								Utilities.CopyStream(memoryInStream, cs);
								// FlushFinalBlock writes the padded last block; without it the
								// output would lack its final block. The array is read before the
								// CryptoStream is disposed.
								cs.FlushFinalBlock();

								return memoryOutStream.ToArray();
							}
						}
					}
				}
			}
		}

		public static void EncryptWithAes(Stream sourceStream, Stream targetStream, string password)
		{
			using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 128 })
			{
				// DeriveBytes class will be used to derive the Key and IV
				// from the starting key string and the salt
				using (var derivedBytes = new Rfc2898DeriveBytes(password, Compute512Hash(Encoding.Unicode.GetBytes(password))))
				{
					aes.Key = derivedBytes.GetBytes(aes.KeySize / 8);
					aes.IV = derivedBytes.GetBytes(aes.BlockSize / 8);

					// leaveOpen true keeps targetStream usable after the CryptoStream is disposed,
					// so the caller still owns both streams.
					using (var cs = new CryptoStream(targetStream, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
					{
						Utilities.CopyStream(sourceStream, cs);
						cs.FlushFinalBlock();
					}
				}
			}
		}

		public static byte[] DecryptWithAes(byte[] source, byte[] password)
		{
			using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 128 })
			{
				// DeriveBytes class will be used to derive the Key and IV
				// from the starting key string and the salt
				using (var derivedBytes = new Rfc2898DeriveBytes(Encoding.Unicode.GetString(password),
																	 Compute256Hash(password)))
				{
					aes.Key = derivedBytes.GetBytes(aes.KeySize / 8);
					aes.IV = derivedBytes.GetBytes(aes.BlockSize / 8);

					using (var memoryInStream = new MemoryStream(source))
					{
						using (var memoryOutStream = new MemoryStream())
						{
							// Decrypts by reading through the CryptoStream. A wrong password or
							// corrupt input surfaces when the padding is checked at the end of the
							// data.
							using (var cs = new CryptoStream(memoryInStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
							{
								Utilities.CopyStream(cs, memoryOutStream);
								cs.Flush();

								return memoryOutStream.ToArray();
							}
						}
					}
				}
			}
		}
		
		public static void DecryptWithAes(Stream sourceStream, Stream targetStream, string password)
		{
			using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 128 })
			{
				// DeriveBytes class will be used to derive the Key and IV
				// from the starting key string and the salt
				using (var derivedBytes = new Rfc2898DeriveBytes(password, Compute512Hash(Encoding.Unicode.GetBytes(password))))
				{
					aes.Key = derivedBytes.GetBytes(aes.KeySize / 8);
					aes.IV = derivedBytes.GetBytes(aes.BlockSize / 8);

					// Reads from the current position of sourceStream, and leaveOpen keeps that
					// stream open for the caller.
					using (var cs = new CryptoStream(sourceStream, aes.CreateDecryptor(), CryptoStreamMode.Read, true))
					{
						Utilities.CopyStream(cs, targetStream);
						cs.Flush();
					}
				}
			}
		}
		
		#endregion
	}
}
