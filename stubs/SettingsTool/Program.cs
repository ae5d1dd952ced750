// Stand-in dello strumento del rivenditore che scrive settings.dat: produce il file nel formato che
// PelteMex.SettingsManager.PelteMexSettings legge (chiave di 16 byte, SHA-1 dei dati in chiaro, dati
// cifrati AES-256-CBC con chiave e IV derivati dalla chiave; 640 byte di campi del rivenditore, chiave
// e IV delle impostazioni, impostazioni cifrate come record lunghezza chiave, lunghezza valore, chiave, valore).
// Uso: mono SettingsTool.exe settings.dat domain=http://... vatCode=... companyName=... address=... zipCode=...
//      city=... province=... webSiteUrl=... companyLogoUrl=... [altra=impostazione ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelteMex.Stubs.SettingsTool
{
    public static class Program
    {
        #region Private Members
        // Posizione e lunghezza dei campi del rivenditore (ResellerInfo.ParseFields)
        private static readonly string[] ResellerFields = { "vatCode", "companyName", "address", "zipCode", "city", "province", "webSiteUrl", "companyLogoUrl" };
        private static readonly int[] ResellerOffsets = { 0, 11, 51, 91, 96, 126, 128, 384, 640 };

        // Chiave e IV derivati dalla chiave del file: un valore >= 0 e' fisso, -1 - i e' il byte i della chiave
        private static readonly int[] KeyMap = { 68, -16, 110, -1, 125, -3, 41, -2, 243, -4, 113, -6, 114, -14, 184, -9, -5, -11, 45, 201, -15, 70, 113, -7, 134, -13, 152, -12, 255, 1, -8, -10 };
        private static readonly int[] IVMap = { 134, 93, -4, 218, 211, -1, 131, 248, -3, 131, -13, 80, 129, -10, 3, 46 };
        #endregion

        public static void Main(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                int pos = args[i].IndexOf('=');
                values[args[i].Substring(0, pos)] = args[i].Substring(pos + 1);
            }
            Write(args[0], values);
            Console.WriteLine("Scritto {0}", args[0]);
        }

        public static void Write(string path, IDictionary<string, string> values)
        {
            MemoryStream plain = new MemoryStream();
            for (int i = 0; i < ResellerFields.Length; i++)
            {
                string value;
                values.TryGetValue(ResellerFields[i], out value);
                plain.Write(Field(value, ResellerOffsets[i + 1] - ResellerOffsets[i]), 0, ResellerOffsets[i + 1] - ResellerOffsets[i]);
            }

            byte[] extraKey = Random(32);
            byte[] extraIV = Random(16);
            plain.Write(extraKey, 0, 32);
            plain.Write(extraIV, 0, 16);

            MemoryStream records = new MemoryStream();
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (Array.IndexOf(ResellerFields, pair.Key) >= 0) continue;
                byte[] k = Encoding.UTF8.GetBytes(pair.Key);
                byte[] v = Encoding.UTF8.GetBytes(pair.Value);
                records.WriteByte((byte)k.Length);
                records.Write(BitConverter.GetBytes((ushort)v.Length), 0, 2);
                records.Write(k, 0, k.Length);
                records.Write(v, 0, v.Length);
            }
            byte[] settings = Encrypt(records.ToArray(), extraKey, extraIV);
            plain.Write(settings, 0, settings.Length);

            byte[] data = plain.ToArray();
            byte[] key = Random(16);
            using (FileStream fs = File.Create(path))
            {
                fs.Write(key, 0, 16);
                fs.Write(new SHA1Managed().ComputeHash(data), 0, 20);
                byte[] enc = Encrypt(data, Derive(KeyMap, key), Derive(IVMap, key));
                fs.Write(enc, 0, enc.Length);
            }
        }

        private static byte[] Field(string value, int length)
        {
            byte[] field = Encoding.UTF8.GetBytes((value ?? String.Empty).PadRight(length));
            Array.Resize(ref field, length);
            return field;
        }

        private static byte[] Derive(int[] map, byte[] key)
        {
            byte[] result = new byte[map.Length];
            for (int i = 0; i < map.Length; i++)
            {
                result[i] = map[i] >= 0 ? (byte)map[i] : key[-1 - map[i]];
            }
            return result;
        }

        private static byte[] Random(int length)
        {
            byte[] result = new byte[length];
            RandomNumberGenerator.Create().GetBytes(result);
            return result;
        }

        private static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (RijndaelManaged rm = new RijndaelManaged { KeySize = key.Length * 8, Key = key, IV = iv })
            using (ICryptoTransform enc = rm.CreateEncryptor())
            {
                return enc.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
