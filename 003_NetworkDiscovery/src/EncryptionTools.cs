/*
 * Two static helpers that share no state and never let an exception reach the caller. One turns a
 * TripleDES-encrypted byte array back into an ASCII string. The other gives a content fingerprint
 * of any XML-serializable object as a Base64 SHA-1 hash. A decryption failure yields null, and a
 * fingerprint failure yields an empty string.
 */
namespace NetworkDiscovery
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml.Serialization;
    using UnmanagedInterface;

    internal class EncryptionTools
    {
        /// <summary>
        /// Decrypts in ECB mode with PKCS7 padding, using as the key the ASCII bytes of a fixed
        /// 24-character string. TransformFinalBlock handles the whole ciphertext in one pass, so
        /// the input must be the complete message and a multiple of the 8-byte block size.
        /// </summary>
        public static string DecryptPassword(byte[] a_EncrypPassword)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::DecryptPassword");

            byte[] l_KeyBytes = Encoding.ASCII.GetBytes("REPLACE_WITH_24BYTE_KEY!");
            byte[] l_DecryptState = null;
            string l_DecryptedPassword = null;
            try
            {
                using (TripleDESCryptoServiceProvider l_TripleDESProvider = new TripleDESCryptoServiceProvider())
                {
                    l_TripleDESProvider.Key = l_KeyBytes;
                    l_TripleDESProvider.Mode = CipherMode.ECB;
                    l_TripleDESProvider.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform l_TransformState = l_TripleDESProvider.CreateDecryptor())
                    {
                        // A wrong key, bad padding, a length that is not a multiple of 8, or a
                        // null array all throw here. The catch below logs the error and leaves the
                        // result null.
                        l_DecryptState = l_TransformState.TransformFinalBlock(a_EncrypPassword, 0, a_EncrypPassword.Length);
                        // ASCII decoding turns any byte above 127 into '?', so only ASCII
                        // passwords come back unchanged.
                        l_DecryptedPassword = Encoding.ASCII.GetString(l_DecryptState);
                    }
                }
            }
            catch (Exception l_Ex)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Error happed in DecryptPassword System Description {0}", l_Ex.Message));
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::DecryptPassword");

            return l_DecryptedPassword;
        }

        /// <summary>
        /// Null input returns an empty string, and so does any serialization or hashing failure, so
        /// a caller cannot tell these cases apart by the result.
        /// </summary>
        public static string SH1Object(object a_Obj)
        {
            string l_szResult = null;
            XmlSerializer l_Serializer = null;
            MemoryStream l_MemoryStreamObject = null;

            try
            {
                if (null == a_Obj)
                {
                    l_szResult = string.Empty;
                    return l_szResult;
                }
                l_Serializer = new XmlSerializer(a_Obj.GetType());
                using (l_MemoryStreamObject = new MemoryStream())
                {
                    using (SHA1CryptoServiceProvider l_SHA1CryptoServiceProviderObject = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                    {
                        l_Serializer.Serialize(l_MemoryStreamObject, a_Obj);
                        // GetBuffer returns the stream's whole internal array, which can be longer
                        // than the written XML, so the hash is limited to Length bytes. SHA-1
                        // gives 20 bytes, which encode to 28 Base64 characters.
                        l_szResult = Convert.ToBase64String(l_SHA1CryptoServiceProviderObject.ComputeHash(l_MemoryStreamObject.GetBuffer(), 0, (int)l_MemoryStreamObject.Length));
                    }
                }
            }
            catch (System.Exception)
            {
                l_szResult = string.Empty;
            }

            return l_szResult;
        }
    }
}
