using System;
using System.Security.Cryptography;

namespace CDDataService.Crypto
{
    /// <summary>
    /// Holds an RSA public key and converts it to and from a base64 DER SEQUENCE of two INTEGERs,
    /// modulus then exponent.
    /// </summary>
    public class ASN1EncodedPublicKey
    {
        private RSAParameters parameters;

        /// <summary>
        /// Returns the stored parameters; the conversion takes no copy of the modulus and exponent
        /// arrays.
        /// </summary>
        public static explicit operator RSAParameters(ASN1EncodedPublicKey key)
        {
            return key.parameters;
        }

		/// <summary>
		/// ASN1 decoding RSA public key from .cert file
		/// </summary>
		private static int _ASN1DecodeLength( byte[] data, ref int idx )
		{
			// Reads a DER length at idx and advances idx past it; only the short form and one- or
			// two-byte long forms are accepted.
			int length = 0;

			// If the high bit is not set, there's only one byte to this length.
			// Otherwise, the one byte tells us how many bytes encode the length.
			if ( ( data[ idx ] & 0x80 ) == 0 )
			{
				length = data[ idx ];
				idx++;
			}
			else
			{
				// The low seven bits give how many length bytes follow, so 0x82 0x01 0x0F means a
				// length of 271.
				switch ( data[ idx ] & 0x7F )
				{
					case 1:
						length = data[ idx + 1 ];
						idx += 2;
						break;
					case 2:
						length = ( ( data[ idx + 1 ] << 8 ) | data[ idx + 2 ] );
						idx += 3;
						break;
					default:
						// Lengths needing three or more bytes, and the indefinite form 0x80, are
						// rejected.
						throw new Exception( "Invalid public key data." );
				}
			}
			return length;
		}

		/// <summary>
		/// Writes a length backwards, ending just before idx, because the encoder fills its buffer
		/// from the end toward the front.
		/// </summary>
		private static void _ASN1EncodeLength( int length, byte[] data, ref int idx )
		{
			if ( length < 128 )
			{
				data[ --idx ] = ( byte )length;
			}
			else if ( length <= 0xFF )
			{
				// The 0x81 prefix goes in after the length byte, since writing moves toward lower
				// indexes.
				data[ --idx ] = ( byte )length;
				data[ --idx ] = 0x81;
			}
			else if ( length <= 0xFFFF )
			{
				data[ --idx ] = ( (byte) ( length & 0xFF ) );
				data[ --idx ] = ( ( byte ) ( ( length >> 8 ) & 0xFF ) );
				data[ --idx ] = 0x82;
			}
			else
			{
				// Content longer than 65535 bytes cannot be encoded by this method.
				throw new Exception( "Invalid public key data." );
			}
			return;
		}

        /// <summary>
        /// Writes a whole INTEGER (tag, length, value) ending before idx. A zero byte goes in front
        /// when the top bit is set, so the value reads as positive: exponent 01 00 01 becomes 02 03
        /// 01 00 01.
        /// </summary>
        private static void _ASN1EncodeUnsigned(byte[] unsigned, byte[] data, ref int idx)
        {
            idx -= unsigned.Length;
            Buffer.BlockCopy(unsigned, 0, data, idx, unsigned.Length);
            int length = unsigned.Length;
            if (unsigned[0] > 127)
            {
                data[--idx] = 0x00;
                ++length;
            }
            _ASN1EncodeLength(length, data, ref idx);
            data[--idx] = 0x02;
        }

        /// <summary>
        /// Decodes at once through the setter, so a malformed key throws from the constructor.
        /// </summary>
        public ASN1EncodedPublicKey(string base64EncodedASN1Key)
        {
            this.ASN1EncodedData = base64EncodedASN1Key;
        }

        public ASN1EncodedPublicKey(RSAParameters parameters)
        {
            this.parameters = parameters;
        }

        public string ASN1EncodedData
        {
            get
            {
                // Sized for the worst case of a four-byte header on each INTEGER and on the
                // SEQUENCE, plus one sign byte on each INTEGER; a 256-byte modulus with a 3-byte
                // exponent gives 273 bytes, and the unused front is dropped at the end.
                byte[] binaryKey = new byte[8 +
                                            parameters.Modulus.Length + 1 +
                                            4 +
                                            parameters.Exponent.Length + 1];
                // idx moves from the end toward the front, so the exponent is written first and
                // the SEQUENCE tag last.
                int idx = binaryKey.Length;
                _ASN1EncodeUnsigned(parameters.Exponent, binaryKey, ref idx);
                _ASN1EncodeUnsigned(parameters.Modulus, binaryKey, ref idx);
                // The SEQUENCE length covers everything already written after position idx.
                _ASN1EncodeLength(binaryKey.Length - idx, binaryKey, ref idx);
                binaryKey[--idx] = 0x30;
                // Only the bytes from idx to the end are encoded, skipping the unused leading
                // space.
                return Convert.ToBase64String(binaryKey, idx, binaryKey.Length - idx);
            }
            set
            {
                // Starts from empty parameters so nothing from a previous key survives a partial
                // decode.
                parameters = new RSAParameters();

                byte[] binaryKey = Convert.FromBase64String(value);

                // Decode DER into parameters
                int index = 0;
                if (binaryKey[index++] != 0x30)
                {
                    throw new Exception("Invalid public key data.");
                }
                // The outer length must match the rest of the buffer exactly, so trailing or
                // missing bytes are rejected.
                if (_ASN1DecodeLength(binaryKey, ref index) != binaryKey.Length - index)
                {
                    throw new Exception("Invalid public key data");
                }
                if (binaryKey[index++] != 0x02)
                {
                    throw new Exception("Invalid public key data");
                }
                int modulusLength = _ASN1DecodeLength(binaryKey, ref index);
                if (modulusLength <= 0)
                {
                    throw new Exception("Invalid public key data");
                }
                // The leading zero byte that DER adds to keep the modulus positive is not copied.
                if (binaryKey[index] == 0x00)
                {
                    index++;
                    modulusLength--;
                }
                parameters.Modulus = new byte[modulusLength];
                Buffer.BlockCopy(binaryKey, index, parameters.Modulus, 0, modulusLength);
                index = index + modulusLength;
                if (binaryKey[index++] != 0x02)
                {
                    throw new Exception("Invalid public key data");
                }
                int exponentLength = _ASN1DecodeLength(binaryKey, ref index);
                if (exponentLength <= 0)
                {
                    throw new Exception("Invalid public key data");
                }
                parameters.Exponent = new byte[exponentLength];
                Buffer.BlockCopy(binaryKey, index, parameters.Exponent, 0, exponentLength);
            }
        }
    }
}
