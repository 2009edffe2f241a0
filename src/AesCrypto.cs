/*
 * Derives keys from a passphrase with PBKDF2-SHA256 and uses them to protect script text two ways:
 * an HMAC-SHA256 tag over the plaintext, and AES-CBC encryption with a random salt and IV. The
 * same 32-byte derivation supplies both the HMAC key and the AES key. Callers tag the plaintext
 * before encrypting and verify the tag after decrypting, keeping the salt and IV that encryption
 * hands back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SecureScripting
{
    public class AesCrypto
    {
        private const int KeySize = 256;
        private const int BlockSize = 128;
        private const int Pbkdf2Iterations = 100000;
        private const int HmacKeySize = 32;
        
        public byte[] DeriveKey(string passphrase, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(passphrase, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                // Thirty-two bytes is 256 bits, which matches KeySize, so the result can be
                // assigned directly as an AES-256 key as well as used as an HMAC key.
                return pbkdf2.GetBytes(HmacKeySize);
            }
        }

        public byte[] GenerateHmac(string script, string passphrase)
        {
            var key = DeriveKey(passphrase, Encoding.UTF8.GetBytes("hmac-salt"));
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(script));
            }
        }

        public bool VerifyHmac(string script, byte[] hmac, string passphrase)
        {
            var computedHmac = GenerateHmac(script, passphrase);
            if (hmac.Length != computedHmac.Length) return false;
            
            for (int i = 0; i < hmac.Length; i++)
            {
                if (hmac[i] != computedHmac[i]) return false;
            }
            return true;
        }

        public byte[] EncryptScript(string script, string passphrase, out byte[] salt, out byte[] iv)
        {
            // A fresh random salt and IV on each call make the same script and passphrase give
            // different ciphertext each time, so both go back through out parameters for
            // decryption.
            salt = new byte[16];
            iv = new byte[16];
            
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            var key = DeriveKey(passphrase, salt);
            
            using (var aes = Aes.Create())
            {
                aes.KeySize = KeySize;
                aes.BlockSize = BlockSize;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var encryptedStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(encryptedStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var scriptBytes = Encoding.UTF8.GetBytes(script);
                        cryptoStream.Write(scriptBytes, 0, scriptBytes.Length);
                    }
                    // Read only after the CryptoStream is disposed, since disposal writes the
                    // final padded block; with PKCS7 a 20-byte script gives 32 bytes and a 32-byte
                    // script gives 48.
                    return encryptedStream.ToArray();
                }
            }
        }

        public string DecryptScript(byte[] encryptedScript, string passphrase, byte[] salt, byte[] iv)
        {
            var key = DeriveKey(passphrase, salt);
            
            using (var aes = Aes.Create())
            {
                aes.KeySize = KeySize;
                aes.BlockSize = BlockSize;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var decryptedStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(decryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // A wrong passphrase, salt or IV usually surfaces as a
                        // CryptographicException when disposal checks the padding, not as garbled
                        // text.
                        cryptoStream.Write(encryptedScript, 0, encryptedScript.Length);
                    }
                    return Encoding.UTF8.GetString(decryptedStream.ToArray());
                }
            }
        }
    }
}
