/*
 * Decrypts an encoded raw-data stream with Rijndael in read mode and copies each decrypted chunk
 * into a newly created plain file as the caller reads. Callers loop on Read until it returns zero,
 * and that final read also closes the plain file.
 */
#region Using Directives

using System.IO;
using System.Security.Cryptography;

#endregion

namespace QssImport
{	
	/// <summary>
	/// File access (read-only) to an encoded rawdata file.
	/// </summary>
	public class RawDataFS
	{
		//======INSTANCE VARIABLES=====

		private CryptoStream	_cryptoStream;
		private FileStream		_encodedStream;
		private FileStream			_fileStream;

		//======CONSTRUCTORS & DESTRUCTORS=====

		public RawDataFS(FileStream stream, string fileName)
		{

			byte [] key = {
						0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
						0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
						0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
						0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
					};

			byte [] initVect = {
								0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
								0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
						};

			RijndaelManaged rijndaelEncryptionAlgorithm = new RijndaelManaged();
			// With no padding mode, the encoded input must be whole 16-byte blocks, and no padding
			// bytes are stripped from the output.
			rijndaelEncryptionAlgorithm.Padding = PaddingMode.None;
			rijndaelEncryptionAlgorithm.Key = key;
			rijndaelEncryptionAlgorithm.IV = initVect;


			CryptoStreamMode rawDataAccessMode; 

			// Open file for read access only 
			rawDataAccessMode = CryptoStreamMode.Read;
			_encodedStream = stream;

			ICryptoTransform rawDataAccessTransform = rijndaelEncryptionAlgorithm.CreateDecryptor();
			// FileMode.Create empties any existing file at fileName, such as a temp file created
			// beforehand.
			_fileStream = new  FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
			
			
			_cryptoStream = new CryptoStream(_encodedStream, rawDataAccessTransform, rawDataAccessMode);
		}


		//======PUBLIC METHODS=====


		public int Read(byte[] buffer, int offset, int count)//throws IOException
		{
			int bytesRead = 0;
			bytesRead = _cryptoStream.Read(buffer, offset, count);
			// Only the bytes actually decrypted are copied, so a short final read writes no
			// leftover buffer data.
			_fileStream.Write(buffer, offset, bytesRead);
			if (bytesRead == 0)
				_fileStream.Close();
			return bytesRead;
		}
	}
}
