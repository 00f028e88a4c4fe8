/*
 * Static helpers for Rijndael encryption with zero padding and for RSA encryption with keys kept
 * as XML strings. GenerateSymmetricKey makes a random key and IV, and the same pair must be passed
 * to both encrypt and decrypt. Both symmetric methods run the data through a CryptoStream into a
 * memory buffer. GenerateAsymmetricKeys makes a 2048-bit key pair: its public XML feeds
 * EncryptAsymmetric and its private XML feeds DecryptAsymmetric. Each call creates and disposes
 * its own provider, so no state is shared between calls.
 */
using System.IO;
using System.Security.Cryptography;

namespace EVVOLOR.Base.Core
{
    public static class CryptoHelper
    {
        public static SymmetricKey GenerateSymmetricKey()
        {
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.GenerateIV();
                rijndael.GenerateKey();
                return new SymmetricKey(rijndael.Key, rijndael.IV);
            }
        }

        public static byte[] EncryptWithSymmetricKey(SymmetricKey key, byte[] data)
        {
            // A null input gives back null rather than throwing.
            if (data == null)
            {
                return null;
            }

            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                // With zero padding, 20 bytes encrypt to 32 (two 16-byte blocks), and decrypting
                // gives 32 bytes, 12 of them trailing zeros that nothing removes.
                ZeroPad(rijndael);
                using (ICryptoTransform encryptor = rijndael.CreateEncryptor(key.Key, key.IV))
                {
                    return PerformCryptography(encryptor, data);
                }
            }
        }

        public static byte[] DecryptWithSymmetricKey(SymmetricKey key, byte[] encryptedData)
        {
            if (encryptedData == null)
            {
                return null;
            }

            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                ZeroPad(rijndael);
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor(key.Key, key.IV))
                {
                    return PerformCryptography(decryptor, encryptedData);
                }
            }
        }

        private static void ZeroPad(RijndaelManaged rijndael)
        {
            rijndael.Padding = PaddingMode.Zeros;
        }

        private static byte[] PerformCryptography(ICryptoTransform cryptoTransform, byte[] data)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // Pads and writes the last partial block; without it, the tail would be
                    // missing from the buffer.
                    cryptoStream.FlushFinalBlock();

                    // The buffer is read before the CryptoStream is disposed.
                    return memoryStream.ToArray();
                }
            }
        }

        public static AsymmetricKeys GenerateAsymmetricKeys()
        {
            using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(2048))
            {
                // false leaves out the private parameters, so this string can only encrypt.
                string publicKey = rsaProvider.ToXmlString(false);
                // true includes both halves, which is what DecryptAsymmetric needs.
                string privateKey = rsaProvider.ToXmlString(true);

                return new AsymmetricKeys { PublicKey = publicKey, PrivateKey = privateKey };
            }
        }

        public static byte[] EncryptAsymmetric(byte[] data, string publicKeyXml)
        {
            using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
            {
                rsaProvider.FromXmlString(publicKeyXml);
                // Passing false selects PKCS#1 v1.5 padding, which caps the input: with a 2048-bit
                // key, at most 245 bytes (256 - 11).
                return rsaProvider.Encrypt(data, false);
            }
        }

        public static byte[] DecryptAsymmetric(byte[] data, string publicAndPrivateKeyXml)
        {
            using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
            {
                rsaProvider.FromXmlString(publicAndPrivateKeyXml);
                // The XML must hold the private parameters, and the padding flag must match the
                // one used in EncryptAsymmetric.
                return rsaProvider.Decrypt(data, false);
            }
        }
    }
}
