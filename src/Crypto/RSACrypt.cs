/*
 * Encrypts and decrypts UTF-8 text of any length with the given provider under OAEP padding. It
 * cuts the plaintext into blocks that each fit one RSA operation and concatenates their base64
 * ciphertexts. Every ciphertext block is key-sized, so Decrypt slices fixed-width base64 pieces
 * and joins the plaintext bytes before decoding.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Collections;

namespace CDDataService.Crypto
{
    public class RSACrypt
    {
        /// <summary>
        /// RSA加密类
        /// </summary>
        private RSACryptoServiceProvider provider = null;
        /// <summary>
        /// RSA Crypt构造函数，不用设置密钥
        /// </summary>
        public RSACrypt(RSACryptoServiceProvider provider)
        {
            this.provider = provider;
        }

        public string Decrypt(string inputString)
        {
            byte[] resultArray;
            int keySize = provider.KeySize;
            //小数点补齐，向上取整
            int blockLength = keySize / 8 % 3 != 0 ? keySize / 8 / 3 * 4 + 4 : keySize / 8 / 3 * 4;
            if (inputString.Length <= blockLength)
            {
                byte[] result = Convert.FromBase64String(inputString);
                resultArray = provider.Decrypt(result, true);
            }
            else
            {
                int groupCount = inputString.Length / blockLength; ArrayList byteArrayList = new ArrayList();
                for (int i = 0; i < groupCount; i++)
                {
                    byte[] result = Convert.FromBase64String(inputString.Substring(blockLength * i, blockLength));
                    byteArrayList.AddRange(provider.Decrypt(result, true));
                }
                resultArray = (byte[])byteArrayList.ToArray(typeof(byte));
            }
            return Encoding.UTF8.GetString(resultArray);
        }
        public string Encrypt(string inputString)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(inputString);
            // KeySize/8 - 42 is the largest OAEP (SHA-1) plaintext, 86 bytes for a 1024-bit key.
            int maxLength = provider.KeySize / 8 - 11 - 31;
            //含有汉字时，此处要设置小些
            int groupCount = bytes.Length / maxLength;
            if (groupCount == 0)
            {
                return Convert.ToBase64String(provider.Encrypt(bytes, true));
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // Runs quotient+1 times so the remainder is covered: 200 bytes give blocks of 86,
                // 86 and 28. Cutting on bytes may split a UTF-8 character, which Decrypt handles
                // because it decodes only after joining.
                for (int i = 0; i <= groupCount; i++)
                {
                    int offset = maxLength * i;
                    byte[] inByteArr = new byte[bytes.Length - offset > maxLength ? maxLength : bytes.Length - offset];
                    Buffer.BlockCopy(bytes, offset, inByteArr, 0, inByteArr.Length);
                    byte[] outByteArr = provider.Encrypt(inByteArr, true);
                    sb.Append(Convert.ToBase64String(outByteArr));
                }
                return sb.ToString();
            }
        }
    }
}
