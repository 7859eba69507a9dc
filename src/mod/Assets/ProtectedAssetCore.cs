/*
 * Opens a protected container and returns its decrypted payload along with the CRC32 stored in its
 * header. The length, magic and version are checked first. Then an HMAC-SHA256 over everything
 * before the trailing tag must match. Only then is the ciphertext AES-decrypted. DeriveKey turns
 * the one external key share and the container's salt into two separate keys, one per label, one
 * for the MAC and one for encryption. Every rejection, including a decryption error, surfaces as
 * ProtectedAssetException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HoverBikeAssetCore
{
    public sealed class ProtectedAssetException : Exception
    {
        public ProtectedAssetException(string message)
            : base(message)
        {
        }
    }

    // Container: "HBKC", version 1, salt (16), IV (16), payload CRC32 (4, little-endian),
    // AES-256-CBC ciphertext, HMAC-SHA256 over all before it (32). Both keys are
    // derived from the external key share and the salt.
    public static class ProtectedAssetCore
    {
        private const int SaltLength = 16;
        private const int IvLength = 16;
        private const int TagLength = 32;
        /// <summary>
        /// HeaderLength is the offset where the ciphertext starts: 4 magic bytes, 1 version byte,
        /// 16 salt, 16 IV and the 4-byte CRC, 41 bytes in all.
        /// </summary>
        private const int HeaderLength = 5 + SaltLength + IvLength + 4;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("HBKC");

        public static byte[] Unprotect(byte[] container, byte[] externalKeyShare, out uint crc)
        {
            // crc stays zero on every path that throws; it is set only once decryption has
            // succeeded.
            crc = 0;
            // The smallest accepted container is 41 + 16 + 32 = 89 bytes: the header, one AES
            // block and the tag.
            if (container == null || externalKeyShare == null || container.Length < HeaderLength + IvLength + TagLength)
            {
                throw new ProtectedAssetException("Container is truncated.");
            }
            for (int index = 0; index < Magic.Length; index++)
            {
                if (container[index] != Magic[index])
                {
                    throw new ProtectedAssetException("Container header is not recognized.");
                }
            }
            if (container[4] != 1)
            {
                throw new ProtectedAssetException("Container version is not supported.");
            }

            byte[] salt = Slice(container, 5, SaltLength);
            int signedLength = container.Length - TagLength;
            byte[] expectedTag;
            using (var mac = new HMACSHA256(DeriveKey(externalKeyShare, salt, "HBK-MAC")))
            {
                expectedTag = mac.ComputeHash(container, 0, signedLength);
            }
            // Every tag byte is XORed into one accumulator instead of stopping at the first
            // mismatch, so the comparison takes the same time wherever the tags differ.
            int difference = 0;
            for (int index = 0; index < TagLength; index++)
            {
                difference |= expectedTag[index] ^ container[signedLength + index];
            }
            if (difference != 0)
            {
                throw new ProtectedAssetException("Container authentication failed.");
            }

            // Decryption runs only after authentication has passed, so tampered ciphertext never
            // reaches the decryptor.
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = DeriveKey(externalKeyShare, salt, "HBK-ENC");
                    aes.IV = Slice(container, 5 + SaltLength, IvLength);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // The ciphertext runs from offset 41 up to the tag. A length that is not a
                        // whole number of blocks, or bad padding, raises a CryptographicException,
                        // which is rewrapped below.
                        byte[] payload = decryptor.TransformFinalBlock(container, HeaderLength, signedLength - HeaderLength);
                        // The CRC comes from the four bytes just before the ciphertext.
                        crc = BitConverter.ToUInt32(container, HeaderLength - 4);
                        return payload;
                    }
                }
            }
            catch (CryptographicException exception)
            {
                throw new ProtectedAssetException("Container payload could not be decrypted: " + exception.Message);
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 keyed with the share over the salt followed by the ASCII label.
        /// This gives 32 bytes, which is exactly an AES-256 key. Different labels with the same
        /// share and salt give unrelated keys.
        /// </summary>
        private static byte[] DeriveKey(byte[] externalKeyShare, byte[] salt, string purpose)
        {
            using (var hmac = new HMACSHA256(externalKeyShare))
            using (var buffer = new MemoryStream())
            {
                buffer.Write(salt, 0, salt.Length);
                byte[] label = Encoding.ASCII.GetBytes(purpose);
                buffer.Write(label, 0, label.Length);
                return hmac.ComputeHash(buffer.ToArray());
            }
        }

        private static byte[] Slice(byte[] source, int offset, int length)
        {
            var slice = new byte[length];
            Array.Copy(source, offset, slice, 0, length);
            return slice;
        }
    }
}
