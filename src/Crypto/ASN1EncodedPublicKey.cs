/*
 * Converts RSA public keys between RSAParameters and a base64 ASN.1 SEQUENCE of two INTEGERs,
 * modulus then exponent. The string constructor and the ASN1EncodedData setter parse into the
 * stored RSAParameters, the other constructor stores one directly, and the explicit cast returns
 * it. The getter writes backwards from the end of a buffer, so each length is known before its
 * header goes in front.
 */
namespace CDDataService.Crypto
{
    using System;
    using System.Security.Cryptography;

    public class ASN1EncodedPublicKey
    {      
        private RSAParameters parameters;

        public static explicit operator RSAParameters(ASN1EncodedPublicKey key)
        {
            return key.parameters;
        }

        /// <summary>
        /// Reads a length at idx and advances idx past it. A byte below 0x80 is the length itself,
        /// 0x81 takes the next byte, and 0x82 takes the next two big-endian: 82 01 0A gives 266 and
        /// moves idx by 3. Any other form throws.
        /// </summary>
        private static int _ASN1DecodeLength(byte[] data, ref int idx)
        {
            int length = 0;
            if ((data[idx] & 0x80) == 0x00)
            {
                length = data[idx];
                ++idx;
            }
            else if ((data[idx] & 0x7f) == 0x01)
            {
                length = data[idx + 1];
                idx += 2;
            }
            else if ((data[idx] & 0x7f) == 0x02)
            {
                length = (data[idx + 1] << 8) | data[idx + 2];
                idx += 3;
            }
            else
            {
                throw new Exception("Invalid public key data.");
            }
            return length;
        }

        /// <summary>
        /// Writes the length in the forms _ASN1DecodeLength reads, ending just before idx and
        /// moving idx back; lengths above 0xffff throw.
        /// </summary>
        private static void _ASN1EncodeLength(int length, byte[] data, ref int idx)
        {
            if (length < 128)
            {
                data[--idx] = (byte)length;
            }
            else if (length <= 0xff)
            {
                data[--idx] = (byte)length;
                data[--idx] = 0x81;
            }
            else if (length <= 0xffff)
            {
                data[--idx] = (byte)(length & 0xff);
                data[--idx] = (byte)((length >> 8) & 0xff);
                data[--idx] = 0x82;
            }
            else
            {
                throw new Exception("Invalid public key data.");
            }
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
            set
            {
                parameters = new RSAParameters();
                byte[] binaryKey = Convert.FromBase64String(value);
                int index = 0;
                // The SEQUENCE length must equal exactly the bytes left, so trailing or missing
                // data is rejected.
                if (binaryKey[index++] != 0x30)
                {
                    throw new Exception("Invalid public key data.");
                }

                if (_ASN1DecodeLength(binaryKey, ref index) != (binaryKey.Length - index))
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
                index += modulusLength;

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
            get
            {
                // Leaves room for worst-case headers plus one sign byte per integer. Take a
                // 128-byte modulus with its top bit set and a 3-byte exponent: the buffer is 145
                // bytes, the integers take 132 and 5, and the header 30 81 89 adds 3. That gives
                // 140 bytes, returned from index 5.
                byte[] binaryKey = new byte[8 + parameters.Modulus.Length + 1 + 4 + parameters.Exponent.Length + 1];
                int idx = binaryKey.Length;
                // The exponent is written first because filling runs from the end, so it lands
                // after the modulus.
                _ASN1EncodeUnsigned(parameters.Exponent, binaryKey, ref idx);
                _ASN1EncodeUnsigned(parameters.Modulus, binaryKey, ref idx);
                _ASN1EncodeLength(binaryKey.Length - idx, binaryKey, ref idx);
                binaryKey[--idx] = 0x30;
                return Convert.ToBase64String(binaryKey, idx, (binaryKey.Length - idx));
            }
        }
    }
}
