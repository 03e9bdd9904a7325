/*
 * Encrypts a string by splitting its UTF-8 bytes into chunks small enough for OAEP padding,
 * encrypting each and joining their Base64 texts. Decryption cuts the text back into fixed-length
 * Base64 pieces, decrypts each and joins the bytes. Both directions assume every ciphertext block
 * is KeySize/8 bytes, so both ends must use the same key size.
 */
using System;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

namespace CDDataService.Crypto
{
	public class RSACrypt
	{
		private RSACryptoServiceProvider provider;

		public RSACrypt( RSACryptoServiceProvider provider )
		{
			this.provider = provider;
		}

		/// <summary>
		/// 解密
		/// </summary>
		public string Decrypt( string inputString )
		{
			// Decrypt string
			byte[] resultArray;
			int keySize = this.provider.KeySize;
			// Length of one block's Base64 text: a 1024-bit key gives 128 bytes, 128/3 = 42 full
			// groups plus one padded group, so 42*4+4 = 172 characters.
			int blockLength = ( ( keySize / 8 ) % 3 != 0 ) ? ( ( ( keySize / 8 ) / 3 ) * 4 ) + 4 : ( ( keySize / 8 ) / 3 ) * 4;
			if ( inputString.Length <= blockLength )
			{
				byte[] result = Convert.FromBase64String( inputString );
				resultArray = this.provider.Decrypt( result, true );
			}
			else
			{
				int groupCount = inputString.Length / blockLength;
				ArrayList byteArrayList = new ArrayList();
				for ( int i = 0; i < groupCount; i++ )
				{
					byte[] result = Convert.FromBase64String( inputString.Substring( blockLength * i, blockLength ) );
					byteArrayList.AddRange( this.provider.Decrypt( result, true ) );
				}
				resultArray = ( byte[] ) byteArrayList.ToArray( typeof( byte ) );
			}
			return Encoding.UTF8.GetString( resultArray );
		}

		/// <summary>
		/// 加密
		/// </summary>
		public string Encrypt( string inputString )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( inputString );

			// OAEP with SHA-1 leaves KeySize/8 - 42 bytes per block: 86 for a 1024-bit key, so 200
			// bytes are sent as chunks of 86, 86 and 28.
			int maxLength = this.provider.KeySize / 8 - 42;
			int groupCount = bytes.Length / maxLength;
			if ( groupCount == 0 )
			{
				// Encrypt string
				byte[] resultArray = provider.Encrypt( bytes, true );
				return Convert.ToBase64String( resultArray );
			}

			StringBuilder result = new StringBuilder();

			for ( int i = 0; i <= groupCount; i++ )
			{
				int offset = maxLength * i;
				int length = bytes.Length - offset > maxLength ? maxLength : bytes.Length - offset;
				byte[] groupByte = new byte[length];
				Buffer.BlockCopy( bytes, offset, groupByte, 0, groupByte.Length );
				// Encrypt string
				byte[] resultArray = provider.Encrypt( groupByte, true );
				result.Append( Convert.ToBase64String( resultArray ) );
			}
			return result.ToString();
		}
	}
}
