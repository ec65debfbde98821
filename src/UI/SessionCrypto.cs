/*
 * The session file's encryption: the text is encrypted with AES (CBC, PKCS7, a fresh IV each
 * time) and sealed with an HMAC-SHA256, behind a magic marker. Layout: magic, IV (16 bytes),
 * ciphertext, HMAC (32 bytes) over IV and ciphertext. Decrypt throws on any damage.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace USBPolygraph2.UI
{
    public static class SessionCrypto
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("UPGSESS1");
        /// <summary>
        /// Both keys are the SHA-256 of fixed labels, 32 bytes each, so AES runs with a 256-bit key
        /// and the same keys come out on every run.
        /// </summary>
        private static readonly byte[] Key = derive("USBPolygraph2 session key");
        private static readonly byte[] MacKey = derive("USBPolygraph2 session seal");

        private static byte[] derive(string label)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(label));
        }

        public static byte[] Encrypt(string plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                // A new IV on each call makes the same text encrypt to different bytes.
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
                byte[] cipher;
                using (ICryptoTransform t = aes.CreateEncryptor()) cipher = t.TransformFinalBlock(data, 0, data.Length);
                MemoryStream ms = new MemoryStream();
                ms.Write(Magic, 0, Magic.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                ms.Write(cipher, 0, cipher.Length);
                // The MAC covers the IV and ciphertext, from offset 8 after the marker. E.g. 5
                // bytes of text pad to one 16-byte block, giving 8 + 16 + 16 + 32 = 72 bytes.
                byte[] mac = seal(ms.ToArray(), Magic.Length, aes.IV.Length + cipher.Length);
                ms.Write(mac, 0, mac.Length);
                return ms.ToArray();
            }
        }

        /// <summary>Position of the magic marker in raw, or -1.</summary>
        public static int IndexOfMagic(byte[] raw)
        {
            // Plain forward search that returns the first match; null or too-short input gives -1.
            for (int i = 0; raw != null && i + Magic.Length <= raw.Length; i++)
            {
                int m = 0;
                while (m < Magic.Length && raw[i + m] == Magic[m]) m++;
                if (m == Magic.Length) return i;
            }
            return -1;
        }

        /// <summary>Decrypts bytes that start at the magic marker.</summary>
        public static string Decrypt(byte[] sealedData)
        {
            // body is the length of the IV plus the ciphertext; under 32 means less than the IV
            // and one block. For the 72-byte example, 72 - 8 - 32 = 32.
            int body = sealedData.Length - Magic.Length - 32;
            // The marker must sit at offset 0; IndexOfMagic gives the offset to cut from when
            // bytes come before it.
            if (IndexOfMagic(sealedData) != 0 || body < 32) throw new CryptographicException("Not a session file");
            byte[] mac = seal(sealedData, Magic.Length, body);
            int diff = 0;
            // ORs together the differences of all 32 bytes before deciding, so the comparison
            // never stops early.
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ sealedData[Magic.Length + body + i];
            // The seal is checked before decrypting, so altered bytes never reach the decryptor.
            if (diff != 0) throw new CryptographicException("The session file is damaged");
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(sealedData, Magic.Length, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(sealedData, Magic.Length + 16, body - 16));
            }
        }

        private static byte[] seal(byte[] data, int offset, int count)
        {
            using (HMACSHA256 h = new HMACSHA256(MacKey)) return h.ComputeHash(data, offset, count);
        }
    }
}
