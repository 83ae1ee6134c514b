/*
 * Encrypts and decrypts strings with AES. The password becomes a 16-byte array by taking its UTF-8
 * bytes and then truncating or padding them with byte 48, and that same array serves as both key
 * and IV. Encrypt turns text into UTF-8, then ciphertext, then Base64, and Decrypt reverses those
 * steps, so both methods must derive the key the same way for a round trip to work. Null arguments
 * raise ArgumentNullException, and any other failure is wrapped in SEUMCryptographicException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValteMex.SEUM.Common.Exceptions;

namespace ValteMex.SEUM.Common.Helpers
{

    /// <summary>
    /// Helper class for encrypting and decrypting strings
    /// </summary>
	public class CryptoHelper
	{

        /// <summary>
        /// Decrypts text with given password
        /// </summary>
        /// <param name="data">Text to decrypt.</param>
        /// <param name="password">Password to use when decrypting the <paramref name="data"/>.</param>
        /// <returns>Decrypted text.</returns>
		public static string Decrypt(string data, string password)
		{
		    // These null checks sit outside the try block, so they surface as
		    // ArgumentNullException instead of being wrapped.
		    if (data == null)
		    {
		        throw new ArgumentNullException("data");
		    }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

		    try
            {
                // Initializing
                byte[] buffer = Convert.FromBase64String(data);
                // Padding only adds bytes, so the ciphertext length bounds the plaintext length
                // and this buffer is large enough; its unused tail stays zero.
                byte[] decryptedData = new byte[buffer.Length];
                byte[] credential = new byte[16];
                byte[] passwordData = Encoding.UTF8.GetBytes(password);
                // Passwords longer than 16 bytes are cut, and shorter ones are padded: "abc" gives
                // its 3 bytes followed by 13 bytes of 48.
                int length = Math.Min(passwordData.Length, 16);
                Array.Copy(passwordData, credential, length);
                for (int i = length; i < 16; i++)
                {
                    credential[i] = 48; // 0
                }

                using (var aesProvider = new AesCryptoServiceProvider())
                {
                    aesProvider.IV = credential; // init vector
                    aesProvider.Key = credential;

                    using (var decryptor = aesProvider.CreateDecryptor())
                    using (var memoryStream = new MemoryStream(buffer))
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        cryptoStream.Read(decryptedData, 0, decryptedData.Length);
                        // For example, 5 bytes of text encrypt to one 16-byte block, so 16 bytes
                        // are allocated and 5 are filled; the 11 zero bytes decode to NUL
                        // characters that TrimEnd removes, which also strips any NUL characters
                        // the original text ended with.
                        return Encoding.UTF8.GetString(decryptedData).TrimEnd((char)0);
                    }

                }
            }
            catch (Exception e)
            {
                // Covers invalid Base64 and a padding error when the password differs from the one
                // used to encrypt.
                throw new SEUMCryptographicException("Error decrypting data", e);
            }
		}

        /// <summary>
        /// Encrypts text with given password
        /// </summary>
        /// <param name="data">Text to encrypt.</param>
        /// <param name="password">Password to use when encrypting the <paramref name="data"/>.</param>
        /// <returns>Encrypted text.</returns>
		public static string Encrypt(string data, string password)
		{
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            try
            {
                //Initializing
                var buffer = Encoding.UTF8.GetBytes(data);
                byte[] credential = new byte[16];
                byte[] passwordData = Encoding.UTF8.GetBytes(password);
                int length = Math.Min(passwordData.Length, 16);
                Array.Copy(passwordData, credential, length);
                for (int i = length; i < 16; i++)
                {
                    credential[i] = 48; // 0
                }

                using (var aesProvider = new AesCryptoServiceProvider())
                {
                    aesProvider.IV = credential; // init vector
                    aesProvider.Key = credential;

                    using (var encryptor = aesProvider.CreateEncryptor())
                    using (var memoryStream = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(buffer, 0, buffer.Length);
                        // Writes the final padded block; without it the output lacks its last
                        // block and Decrypt cannot read it back.
                        cryptoStream.FlushFinalBlock();
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
             }
            catch (Exception e)
            {
                throw new SEUMCryptographicException("Error encrypting data", e);
            }
		}
	}
}
