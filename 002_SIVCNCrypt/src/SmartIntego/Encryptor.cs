/*
 * Static cryptographic helpers for PBKDF2 key derivation, SHA-256 and SHA-512 hashing, random
 * bytes, RSA key creation, encryption and SHA-1 signing, and AES-256 encryption of byte arrays or
 * streams. Each AES method takes its key and then its IV from one Rfc2898DeriveBytes instance.
 * Encryption and decryption therefore match only within the same overload pair: the byte[] forms
 * salt with SHA-256 of the password bytes, and the string forms salt with SHA-512 of the
 * password's UTF-16 bytes. The RSA methods create a new provider for each call and take keys as
 * RSAParameters.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SmartIntego
{
    /// <summary>
    /// Provides methods that perform cryptography.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public static class Encryptor
    {
        /// <summary>
        /// The salt is the SHA-512 of the password's UTF-16 bytes, so the same password always
        /// gives the same key.
        /// </summary>
        public static byte[] CreateKey(string password, int length)
        {
            return CreateKey(password, Compute512Hash(System.Text.Encoding.Unicode.GetBytes(password)), length);
        }

        /// <summary>
        /// Each int becomes 4 bytes in the platform's byte order (3 ints give 12 bytes), and these
        /// bytes are hashed with SHA-512 to form the salt.
        /// </summary>
        public static byte[] CreateKey(string password, int[] salt, int length)
        {
            var saltAsBytes = new byte[salt.Length * 4];
            Buffer.BlockCopy(salt, 0, saltAsBytes, 0, saltAsBytes.Length);
            return CreateKey(password, Compute512Hash(saltAsBytes), length);
        }

        #region Others

        /// <summary>
        /// PBKDF2 with 1000 iterations, returning length bytes; for example, 32 bytes for an
        /// AES-256 key.
        /// </summary>
        private static byte[] CreateKey(string password, byte[] salt, int length)
        {
            var key = new Rfc2898DeriveBytes(password, salt, 1000);
            return key.GetBytes(length);
        }

        public static byte[] Compute256Hash(byte[] value)
        {
            using (var hash = new SHA256Managed())
            {
                hash.ComputeHash(value);
                return hash.Hash;
            }
        }

        public static byte[] Compute512Hash(byte[] value)
        {
            using (var hash = new SHA512Managed())
            {
                hash.ComputeHash(value);
                return hash.Hash;
            }
        }

        /// <summary>
        /// GetNonZeroBytes gives every byte a value from 1 to 255.
        /// </summary>
        public static byte[] GenerateRandom(int length)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var random = new byte[length];
                rng.GetNonZeroBytes(random);
                return random;
            }
        }
        #endregion Others

        #region RSA

        /// <summary>
        /// Exports the private parameters of a new key pair of the provider's default size, and the
        /// provider is disposed straight after.
        /// </summary>
        public static RSAParameters CreatePrivateRsaKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                return rsa.ExportParameters(true);
            }
        }

        /// <summary>
        /// false selects PKCS#1 v1.5 padding rather than OAEP; DecryptWithRsa passes the same value
        /// so the two match.
        /// </summary>
        public static byte[] EncryptWithRsa(RSAParameters publicKey, byte[] source)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(publicKey);
                return rsa.Encrypt(source, false);
            }
        }

        public static byte[] DecryptWithRsa(RSAParameters privateKey, byte[] source)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                return rsa.Decrypt(source, false);
            }
        }

        /// <summary>
        /// Hashes with SHA-1 before signing; VerifyRsaSignature uses the same hash, so the two must
        /// stay paired.
        /// </summary>
        public static byte[] SignWithRsa(byte[] source, RSAParameters privateKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                return rsa.SignData(source, new SHA1CryptoServiceProvider());
            }
        }

        public static bool VerifyRsaSignature(byte[] source, byte[] signature, RSAParameters publicKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(publicKey);
                return rsa.VerifyData(source, new SHA1CryptoServiceProvider(), signature);
            }
        }
        #endregion RSA

        #region AES

        /// <summary>
        /// The password bytes are read as a UTF-16 string for PBKDF2 and also hashed with SHA-256
        /// for the salt, so key and IV depend only on the password, and the same password always
        /// gives the same IV.
        /// </summary>
        public static byte[] EncryptWithAes(byte[] source, byte[] password)
        {
            using (var rijndael = new RijndaelManaged()
            {
                KeySize = 256,
                BlockSize = 128
            })
            {
                using (var deriveBytes = new Rfc2898DeriveBytes(
                    System.Text.Encoding.Unicode.GetString(password), Compute256Hash(password)))
                {
                    // The key (32 bytes) is taken before the IV (16 bytes) from one derivation
                    // stream; the decrypt methods keep this order, and swapping it would change
                    // both values.
                    rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
                    rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
                    using (var sourceStream = new MemoryStream(source))
                    {
                        using (var targetStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(
                                targetStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                Utilities.CopyStream(sourceStream, cryptoStream);
                                // FlushFinalBlock pads the data and writes the last block into
                                // targetStream before ToArray reads it; without it the output
                                // would lack that block.
                                cryptoStream.FlushFinalBlock();
                                return targetStream.ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stream form salted with SHA-512 of the password's UTF-16 bytes, so its output does not
        /// decrypt with the byte[] overload; leaveOpen true keeps targetStream open for the caller.
        /// </summary>
        public static void EncryptWithAes(Stream sourceStream, Stream targetStream, string password)
        {
            using (var rijndael = new RijndaelManaged()
            {
                KeySize = 256,
                BlockSize = 128
            })
            {
                using (var deriveBytes = new Rfc2898DeriveBytes(
                    password, Compute512Hash(System.Text.Encoding.Unicode.GetBytes(password))))
                {
                    rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
                    rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
                    using (var cryptoStream = new CryptoStream(
                        targetStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write, true))
                    {
                        Utilities.CopyStream(sourceStream, cryptoStream);
                        cryptoStream.FlushFinalBlock();
                    }
                }
            }
        }

        /// <summary>
        /// Needs the same password bytes given to EncryptWithAes. Reading the CryptoStream to its
        /// end processes the final block and removes the padding.
        /// </summary>
        public static byte[] DecryptWithAes(byte[] source, byte[] password)
        {
            using (var rijndael = new RijndaelManaged()
            {
                KeySize = 256,
                BlockSize = 128
            })
            {
                using (var deriveBytes = new Rfc2898DeriveBytes(
                    System.Text.Encoding.Unicode.GetString(password), Compute256Hash(password)))
                {
                    rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
                    rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
                    using (var sourceStream = new MemoryStream(source))
                    {
                        using (var targetStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(
                                sourceStream, rijndael.CreateDecryptor(), CryptoStreamMode.Read))
                            {
                                Utilities.CopyStream(cryptoStream, targetStream);
                                cryptoStream.Flush();
                                return targetStream.ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of the stream EncryptWithAes with the same salt and derivation order;
        /// leaveOpen true leaves sourceStream open.
        /// </summary>
        public static void DecryptWithAes(Stream sourceStream, Stream targetStream, string password)
        {
            using (var rijndael = new RijndaelManaged()
            {
                KeySize = 256,
                BlockSize = 128
            })
            {
                using (var deriveBytes = new Rfc2898DeriveBytes(
                    password, Compute512Hash(System.Text.Encoding.Unicode.GetBytes(password))))
                {
                    rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
                    rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
                    using (var cryptoStream = new CryptoStream(
                        sourceStream, rijndael.CreateDecryptor(), CryptoStreamMode.Read, true))
                    {
                        Utilities.CopyStream(cryptoStream, targetStream);
                        cryptoStream.Flush();
                    }
                }
            }
        }
        #endregion AES
    }
}
