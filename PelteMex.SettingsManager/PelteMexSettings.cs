/*
 * Loads a binary settings file in two decryption stages and exposes the result as reseller details
 * plus a string-to-string settings map. The constructor runs LoadSettingsFile, which reads a
 * 16-byte file key and a 20-byte SHA-1 checksum, decrypts the rest with a key and IV built from
 * that file key, and accepts it only when the plaintext hashes to the checksum. The first 640
 * plaintext bytes go to ResellerInfo.ParseFields, and the next 48 are a second key and IV that
 * decrypt the remaining bytes into length-prefixed key/value records. Failures are logged and
 * leave IsValid false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace PelteMex.SettingsManager
{
    public class PelteMexSettings
    {
        #region Private Static Properties
        private static readonly ILog logger = LogManager.GetLogger(typeof(PelteMexSettings));
        #endregion

        #region Private Fields
        /// <summary>
        /// Filled in place by ParseFields; keeps its empty-string defaults when the outer block
        /// never decrypts.
        /// </summary>
        private ResellerInfo reseller;
        private Dictionary<String, String> settings;
        /// <summary>
        /// Starts as the 16 bytes read from the head of the file; the checksum overload of Decrypt
        /// zeroes it in its finally block, so after loading it no longer holds the file's bytes.
        /// </summary>
        private byte[] key;
        /// <summary>
        /// Set true only part-way through LoadSettingsFile and reset to false on any later failure.
        /// </summary>
        private bool valid;
        #endregion

        #region Ctor
        /// <summary>
        /// Default Ctor
        /// </summary>
        /// <param name="settingsPath">Percorso file impostazioni</param>
        public PelteMexSettings(String settingsPath)
        {
            this.reseller = new ResellerInfo();
            this.settings = new Dictionary<string, string>();
            this.key = new byte[16];
            this.valid = false;

            // LoadSettingsFile catches every exception, so construction does not throw on a
            // missing or damaged file; callers must check IsValid.
            this.LoadSettingsFile(settingsPath);
        }
        #endregion



        #region Properties
        public ResellerInfo Reseller
        {
            get { return this.reseller; }
        }

        /// <summary>
        /// True when the outer block decrypted, matched its checksum and held at least 688 bytes,
        /// and any settings block after it decrypted and parsed without error.
        /// </summary>
        public bool IsValid
        {
            get { return this.valid; }
        }
        #endregion



        #region Destructor
        /// <summary>
        /// Runs on the garbage-collector's finalizer thread and only drops or clears this object's
        /// own references.
        /// </summary>
        ~PelteMexSettings()
        {
            this.reseller = null;
            this.settings.Clear();
            this.key = null;
            this.valid = false;
        }
        #endregion

        #region Methods
        public bool HasSetting(String key)
        {
            // A null key makes ContainsKey throw ArgumentNullException, which, unlike in
            // GetSetting, is not caught here.
            return this.settings.ContainsKey(key);
        }

        /// <summary>
        /// Returns null both for a missing key and for a null key, whose ArgumentNullException is
        /// logged and swallowed.
        /// </summary>
        public String GetSetting(String key)
        {
            String result = null;
            try
            {
                if (this.settings.ContainsKey(key))
                {
                    result = this.settings[key];
                }
            }
            catch (Exception exc)
            {
                result = null;
                logger.Error(exc);
            }
            return result;
        }
        #endregion

        #region Private Methods
        private void LoadSettingsFile(String path)
        {
            try
            {
                // Reset first so every early exit below (missing file, short read, bad checksum)
                // leaves the object invalid.
                this.valid = false;

                // Apertura file
                if (File.Exists(path))
                {
                    using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        // Lettura chiave cifratura
                        this.key = br.ReadBytes(16);
                        // ReadBytes returns fewer bytes at end of file, so a file shorter than 16
                        // bytes skips all further loading.
                        if (this.key.Length == 16)
                        {
                            // Lettura checksum
                            byte[] checksumBytes = br.ReadBytes(20);
                            if (checksumBytes.Length == 20)
                            {
                                // The raw 20 checksum bytes become lowercase hex without dashes,
                                // the same form the SHA1 helper returns, so the two compare as
                                // strings.
                                String expectedChecksum = BitConverter.ToString(checksumBytes).Replace("-", String.Empty).ToLower();

                                // Lettura dati cifrati
                                byte[] encData = br.ReadBytes(Int32.MaxValue >> 16);

                                // Decifrazione dati
                                byte[] decData = this.Decrypt(encData, expectedChecksum);
                                // 688 is 640 reseller bytes (ParseFields reads up to offset 640)
                                // plus a 32-byte key plus a 16-byte IV; a shorter block, or null
                                // from a failed decrypt or checksum, leaves valid false.
                                if (decData != null && decData.Length >= 108 + 532 + 32 + 16)
                                {
                                    // Riseller info
                                    this.reseller.ParseFields(decData);

                                    // Bytes 640 to 671 of the plaintext are the 256-bit key for
                                    // the settings block.
                                    byte[] extraKey = new byte[32];
                                    Array.Copy(decData, 108 + 532, extraKey, 0, 32);

                                    // Bytes 672 to 687 are the IV paired with that key.
                                    byte[] extraIV = new byte[16];
                                    Array.Copy(decData, 108 + 532 + 32, extraIV, 0, 16);

                                    // Impostazioni pelteMex
                                    this.valid = true;

                                    // Everything after byte 688 is the encrypted settings block;
                                    // when it is empty the file still counts as valid, with no
                                    // settings.
                                    int settingsLen = decData.Length - 108 - 532 - 32 - 16;
                                    this.settings.Clear();
                                    if (settingsLen > 0)
                                    {
                                        byte[] opSettings = new byte[settingsLen];
                                        Array.Copy(decData, 108 + 532 + 32 + 16, opSettings, 0, settingsLen);
                                        // Uses the inner overload directly, with no checksum, so
                                        // only a decryption error is detected here.
                                        byte[] decSettings = this.Decrypt(opSettings, extraKey, extraIV);

                                        if (decSettings != null)
                                        {
                                            // Each record is a 1-byte key length, a 2-byte value
                                            // length in the machine's byte order, then the UTF-8
                                            // key and value; e.g. 03 05 00 'a' 'b' 'c' 'h' 'e' 'l'
                                            // 'l' 'o' yields "abc" = "hello" and advances index by
                                            // 11. A record running past the end, or a repeated key
                                            // hitting Dictionary.Add, throws into the outer catch
                                            // and clears valid, keeping the records added before
                                            // it.
                                            int index = 0;
                                            while (index < decSettings.Length)
                                            {
                                                // Lettura lunghezza chiave
                                                Byte kLen = decSettings[index++];

                                                // Lettura lunghezza valore chiave
                                                UInt16 vLen = BitConverter.ToUInt16(decSettings, index); index += 2;

                                                // Lettura chiave
                                                string key = Encoding.UTF8.GetString(decSettings, index, kLen); index += kLen;

                                                // Letture valore chiave
                                                string value = Encoding.UTF8.GetString(decSettings, index, vLen); index += vLen;

                                                // Inserimento coppia impostazione
                                                this.settings.Add(key, value);
                                            }
                                        }
                                        else
                                        {
                                            // An undecryptable settings block invalidates the
                                            // whole file even though the reseller data was parsed.
                                            this.valid = false;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Catch-all for I/O errors and malformed records; the exception is logged instead
                // of leaving the constructor.
                this.valid = false;
                logger.Error(exc);
            }
        }

        /// <summary>
        /// Builds a 32-byte key and 16-byte IV from this.key, decrypts with them and returns the
        /// plaintext only if its SHA-1 equals expectedChecksum; otherwise it returns null.
        /// </summary>
        private byte[] Decrypt(byte[] data, String expectedChecksum)
        {
            byte[] tmpKey = new byte[32];
            byte[] tmpIV = new byte[16];
            byte[] result = null;

            // Fixed bytes are interleaved with file-key bytes at set positions; changing any
            // position changes the derived key and existing files would no longer decrypt.
            tmpKey[0] = 68;
            tmpKey[1] = this.key[15];
            tmpKey[2] = 110;
            tmpKey[3] = this.key[0];
            tmpKey[4] = 125;
            tmpKey[5] = this.key[2];
            tmpKey[6] = 41;
            tmpKey[7] = this.key[1];
            tmpKey[8] = 243;
            tmpKey[9] = this.key[3];
            tmpKey[10] = 113;
            tmpKey[11] = this.key[5];
            tmpKey[12] = 114;
            tmpKey[13] = this.key[13];
            tmpKey[14] = 184;
            tmpKey[15] = this.key[8];
            tmpKey[16] = this.key[4];
            tmpKey[17] = this.key[10];
            tmpKey[18] = 45;
            tmpKey[19] = 201;
            tmpKey[20] = this.key[14];
            tmpKey[21] = 70;
            tmpKey[22] = 113;
            tmpKey[23] = this.key[6];
            tmpKey[24] = 134;
            tmpKey[25] = this.key[12];
            tmpKey[26] = 152;
            tmpKey[27] = this.key[11];
            tmpKey[28] = 255;
            tmpKey[29] = 1;
            tmpKey[30] = this.key[7];
            tmpKey[31] = this.key[9];

            // The IV is built the same way from fixed bytes and a few file-key bytes.
            tmpIV[0] = 134;
            tmpIV[1] = 93;
            tmpIV[2] = this.key[3];
            tmpIV[3] = 218;
            tmpIV[4] = 211;
            tmpIV[5] = this.key[0];
            tmpIV[6] = 131;
            tmpIV[7] = 248;
            tmpIV[8] = this.key[2];
            tmpIV[9] = 131;
            tmpIV[10] = this.key[12];
            tmpIV[11] = 80;
            tmpIV[12] = 129;
            tmpIV[13] = this.key[9];
            tmpIV[14] = 3;
            tmpIV[15] = 46;

            try
            {
                result = this.Decrypt(data, tmpKey, tmpIV);
                // If decryption failed, result is null, SHA1 returns null and the comparison below
                // fails, so the null path also ends in the catch.
                String checksum = this.SHA1(result);
                if (checksum != expectedChecksum) throw new Exception("Checksum non corretto");
            }
            catch (Exception exc)
            {
                result = null;
                logger.Error(exc);
            }
            finally
            {
                // Runs on success and failure alike, so this method relies on being called once
                // per key read from the file.
                if (this.key != null) Array.Clear(this.key, 0, this.key.Length);
                if (tmpKey != null) Array.Clear(tmpKey, 0, tmpKey.Length);
                if (tmpIV != null) Array.Clear(tmpIV, 0, tmpIV.Length);
            }

            return result;
        }

        /// <summary>
        /// Decrypts with Rijndael using the given key and IV and the class defaults for block size,
        /// mode and padding; any error, such as wrong padding from a wrong key, is logged and
        /// yields null.
        /// </summary>
        private byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;

            try
            {
                RijndaelManaged rm = new RijndaelManaged();
                // Key size follows the array length, 32 bytes giving 256 bits, so the key must be
                // a length Rijndael accepts.
                rm.KeySize = key.Length * 8;
                rm.Key = key;
                rm.IV = iv;

                ICryptoTransform ict = rm.CreateDecryptor();

                using (MemoryStream msIn = new MemoryStream(data))
                using (CryptoStream csIn = new CryptoStream(msIn, ict, CryptoStreamMode.Read))
                using (BinaryReader brIn = new BinaryReader(csIn))
                {
                    // Output past this many bytes is not read, which caps each decrypted block.
                    result = brIn.ReadBytes(Int32.MaxValue >> 16); // 32767
                    brIn.Close();
                }
            }
            catch (Exception exc)
            {
                result = null;
                logger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Returns the SHA-1 of data as 40 lowercase hex characters, or null for null input or a
        /// hashing error.
        /// </summary>
        private String SHA1(byte[] data)
        {
            String result = null;

            try
            {
                if (data != null)
                {
                    SHA1Managed sha1 = new SHA1Managed();
                    byte[] checksum = sha1.ComputeHash(data);
                    result = BitConverter.ToString(checksum).Replace("-", String.Empty).ToLower();
                }
            }
            catch (Exception exc)
            {
                result = null;
                logger.Error(exc);
            }
            return result;
        }
        #endregion
    }
}
