/*
 * Encrypts and decrypts strings with Rijndael, using a key and IV derived from a password through
 * PasswordDeriveBytes. EncryptString turns the text's UTF-16 bytes into Base64 ciphertext, and
 * DecryptString reverses this. A round trip works only when both sides use the same password and
 * salt and derive key and IV with the same calls in the same order.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace NFeServices.Application
{
    public class GenericUtils
    {
        private static SecureString getSalt()
        {
            SecureString ss = new SecureString();

            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');
            ss.AppendChar('X');

            return ss;
        }

        /// <summary>
        /// Null or empty input gives an empty string. The defaults are a 128-bit block and PKCS7
        /// padding, so "abc" becomes 6 UTF-16 bytes, is padded to one 16-byte block and comes out
        /// as a 24-character Base64 string.
        /// </summary>
        public static string EncryptString(string InputText, string Password)
        {
            if (string.IsNullOrEmpty(InputText)) return string.Empty;

            RijndaelManaged algorithm = new RijndaelManaged();

            byte[] rawPlaintext = Encoding.Unicode.GetBytes(InputText);
            byte[] salt = Encoding.ASCII.GetBytes(getSalt().ToString());
            PasswordDeriveBytes secretKey = new PasswordDeriveBytes(Password, salt);
            // The first GetBytes(32) call yields a 256-bit key and the next GetBytes(16) yields
            // the IV. Changing the order or the sizes changes both, and data encrypted earlier can
            // no longer be decrypted.
            ICryptoTransform encryptor = algorithm.CreateEncryptor(secretKey.GetBytes(32), secretKey.GetBytes(16));
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(rawPlaintext, 0, rawPlaintext.Length);
            // FlushFinalBlock writes the padded last block, so the memory stream is read only
            // after this call.
            cryptoStream.FlushFinalBlock();
            byte[] cipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            string encryptedData = Convert.ToBase64String(cipherBytes);

            return encryptedData;
        }

        /// <summary>
        /// Empty input gives an empty string. Bad Base64, a wrong password or corrupt data returns
        /// null, or rethrows the original exception when throwExceptionOnFail is true.
        /// </summary>
        public static string DecryptString(string InputText, string Password, bool throwExceptionOnFail = false)
        {
            try
            {
                if (string.IsNullOrEmpty(InputText)) return string.Empty;
                RijndaelManaged algorithm = new RijndaelManaged();
                byte[] rawText = Convert.FromBase64String(InputText);
                byte[] salt = Encoding.ASCII.GetBytes(getSalt().ToString());
                PasswordDeriveBytes secretKey = new PasswordDeriveBytes(Password, salt);
                ICryptoTransform decryptor = algorithm.CreateDecryptor(secretKey.GetBytes(32), secretKey.GetBytes(16));
                MemoryStream memoryStream = new MemoryStream(rawText);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // The buffer is as long as the ciphertext, which padding keeps at least as long as
                // the plaintext, and decryptedCount limits the decoding to the bytes actually
                // read.
                byte[] plainText = new byte[rawText.Length];
                int decryptedCount = cryptoStream.Read(plainText, 0, plainText.Length);
                memoryStream.Close();
                cryptoStream.Close();
                string decryptedData = Encoding.Unicode.GetString(plainText, 0, decryptedCount);
                return decryptedData;
            }
            catch (Exception ex)
            {
                if (throwExceptionOnFail)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }
    }

}
