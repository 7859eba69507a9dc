/*
 * Builds sealed containers for the tamper tests and copies the built mod into a throwaway folder
 * that tests can alter.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace HoverBikeMod.Tests
{
    // Seals a payload the way the shipped containers were made (README: container format).
    internal static class ContainerSealer
    {
        public static byte[] Seal(byte[] payload, uint crc, byte[] keyShare)
        {
            // A fresh 16-byte salt gives each seal its own encryption and MAC keys from the same
            // key share.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Derive(keyShare, salt, "HBK-ENC");
                aes.GenerateIV();
                byte[] ciphertext = aes.EncryptCbc(payload, aes.IV);
                // Layout: "HBKC", version byte 1, salt (16), IV (16), CRC (4, in BitConverter's
                // machine byte order), then the AES-CBC ciphertext with default PKCS7 padding, so
                // the header is 41 bytes.
                byte[] body = Encoding.ASCII.GetBytes("HBKC").Concat(new byte[] { 1 }).Concat(salt).Concat(aes.IV)
                    .Concat(BitConverter.GetBytes(crc)).Concat(ciphertext).ToArray();
                // The 32-byte HMAC-SHA256 tag covers header and ciphertext and is appended last.
                return body.Concat(HMACSHA256.HashData(Derive(keyShare, salt, "HBK-MAC"), body)).ToArray();
            }
        }

        public static string CopyModFolder()
        {
            string target = Path.Combine(Path.GetTempPath(), "hbk-mod-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(GameFixture.BuiltModFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(GameFixture.BuiltModFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        private static byte[] Derive(byte[] keyShare, byte[] salt, string purpose)
        {
            // HMAC-SHA256 keyed by the share over salt plus purpose gives a 32-byte key, so AES
            // runs with a 256-bit key.
            return HMACSHA256.HashData(keyShare, salt.Concat(Encoding.ASCII.GetBytes(purpose)).ToArray());
        }
    }
}
