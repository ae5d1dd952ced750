/*
 * Encrypts strings to DES bytes and decrypts them back, using one fixed eight-byte array as both
 * key and IV, so only DecryptString with that same array can read EncryptString output.
 * ExtractSerialNumber is separate: it tries two fixed-layout regular expressions on a character
 * buffer and returns an empty string when neither matches or matching throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class CryptoUtility
    {
        /// <summary>
        /// Both methods use this array as key and IV, so changing any byte makes all previously
        /// encrypted data unreadable.
        /// </summary>
        static private readonly byte[] EncryptionKeyBytes = new byte[] {
            (byte)0x01, (byte)0x02, (byte)0x03, (byte)0x04,
            (byte)0x05, (byte)0x06, (byte)0x07, (byte)0x08
        };
        static private readonly ILog logger = LogManager.GetLogger(typeof(CryptoUtility));

        /// <summary>
        /// Text passes through a UTF-8 StreamWriter into a CryptoStream over a MemoryStream. With
        /// the provider's default padding the result is whole 8-byte blocks: 3 ASCII characters
        /// give 8 bytes, and exactly 8 give 16.
        /// </summary>
        public static byte[] EncryptString(String data)
        {
            DESCryptoServiceProvider csp = new DESCryptoServiceProvider();
            csp.Key = EncryptionKeyBytes;
            csp.IV = EncryptionKeyBytes;
            ICryptoTransform encryptor = csp.CreateEncryptor();
            MemoryStream stream = new MemoryStream();
            CryptoStream outs = new CryptoStream(stream, encryptor, CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(outs);
            writer.Write(data);
            // Closing the writer closes the CryptoStream too, which writes the final padded block,
            // so ToArray must come after it; ToArray still works on a closed MemoryStream.
            writer.Close();
            outs.Close();
            byte[] res = stream.ToArray();
            stream.Close();
            return res;
        }
        public static String DecryptString(byte[] buffer)
        {
            String value = String.Empty;
            DESCryptoServiceProvider csp = new DESCryptoServiceProvider();
            csp.Key = EncryptionKeyBytes;
            csp.IV = EncryptionKeyBytes;
            ICryptoTransform encryptor = csp.CreateDecryptor();
            MemoryStream stream = new MemoryStream(buffer);
            CryptoStream outs = new CryptoStream(stream, encryptor, CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(outs);
            try
            {
                // A buffer made with another key, or cut short, makes this read throw; the finally
                // block closes the streams and the exception reaches the caller.
                value = reader.ReadToEnd();
            }
            finally
            {
                reader.Close();
                outs.Close();
                stream.Close();
            }
            return value;
        }

        public static string ExtractSerialNumber(char[] buffer)
        {
            string serial = String.Empty;
            string line = new string(buffer);
            try
            {
                // First form: whitespace, 15 digits, an 11-digit serial, then exactly five
                // whitespace characters. A line holding a space, 15 digits, 11 digits and five
                // spaces yields those 11 digits.
                Match m = Regex.Match(line, @"\s+\d{15}(?<serial>\d{11})\s{5}");
                if (m.Success)
                {
                    serial = m.Groups["serial"].Value.Trim();
                }
                else
                {
                    // This form wants 15 digits followed by a 16-character alphanumeric serial,
                    // with nothing required after it. It runs only when the 11-digit form fails,
                    // so a line matching both yields the 11-digit serial.
                    m = Regex.Match(line, @"\s+\d{15}(?<serial>[a-zA-Z0-9]{16})");
                    if (m.Success)
                    {
                        serial = m.Groups["serial"].Value.Trim();
                    }
                }
            }
            catch (Exception e)
            {
                serial = String.Empty;
                logger.Error(e);
            }
            return serial;
        }
    }
}
