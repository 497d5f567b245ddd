/*
 * Decrypts a byte array with Rijndael in CBC mode and no padding, using the caller's key and IV.
 * Only the leading whole 16-byte blocks are deciphered, and any trailing partial block is returned
 * unchanged after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace AirfoilServer.AirTunes.RTP.Audio
{
	class Decrypter
	{
		public static byte[] Decrypt(byte[] data, byte[] Key, byte[] IV)
		{
			using(RijndaelManaged rijndael = new RijndaelManaged())
			{
				rijndael.Key = Key;
				rijndael.IV = IV;
				rijndael.Mode = CipherMode.CBC;
				rijndael.Padding = PaddingMode.None;
				
				using(ICryptoTransform decryptor = rijndael.CreateDecryptor())
				{
                    MemoryStream ms = null;
                    CryptoStream cs = null;
                    BinaryReader sr = null;
                    
                    byte[] decrypted = null;
                    
					// only apply the cypher for as many whole blocks as needed
					{
						// Rounds the length down to a multiple of 16, e.g. 1000 bytes gives 992
						// decrypted bytes and leaves 8 untouched.
						int blockDecryptable = (data.Length / 16) * 16;

						try
						{
							ms = new MemoryStream(data, 0, blockDecryptable);
							cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
							sr = new BinaryReader(cs);
							
							decrypted = sr.ReadBytes(blockDecryptable);
						}
						finally
						{
							if (ms != null)
							{
								ms.Close();
							}
							if (cs != null)
							{
								cs.Close();
							}
							if (sr != null)
							{
								sr.Close();
							}
						}
					}

					byte[] decryptedData;
					// When the length is already a multiple of 16 the decrypted array is returned
					// as is; otherwise the input is cloned and its prefix overwritten, keeping the
					// plain tail.
					if (decrypted.Length == data.Length)
					{
						decryptedData = decrypted;
					}
					else
					{
						decryptedData = (byte[])data.Clone();
						decrypted.CopyTo(decryptedData, 0);
					}

					return decryptedData;
				}
			}
		}
	}
}
