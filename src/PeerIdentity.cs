using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EnlaceLAN
{
    /// <summary>
    /// This PC's RSA key pair, kept in identity.key beside settings.json with the private part
    /// protected for the current user. The public key travels as Base64 of its XML form.
    /// </summary>
    public sealed class PeerIdentity
    {
        private readonly RSACryptoServiceProvider rsa;
        public readonly string PublicKey;

        public PeerIdentity(string directory)
        {
            string file = Path.Combine(directory, "identity.key");
            if (File.Exists(file))
            {
                rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(Crypto.Unprotect(File.ReadAllText(file)));
            }
            else
            {
                rsa = new RSACryptoServiceProvider(2048);
                File.WriteAllText(file, Crypto.Protect(rsa.ToXmlString(true)));
            }
            PublicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
        }

        public string Sign(string text)
        {
            lock (rsa) return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public string Decrypt(string b64)
        {
            lock (rsa) return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(b64), RSAEncryptionPadding.OaepSHA1));
        }

        public static bool Valid(string key)
        {
            try
            {
                using (RSACryptoServiceProvider other = Import(key)) return other.KeySize >= 2048;
            }
            catch (Exception) { return false; }
        }

        public static bool Verify(string key, string text, string signature)
        {
            try
            {
                using (RSACryptoServiceProvider other = Import(key))
                    return other.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception) { return false; }
        }

        public static string Encrypt(string key, string plain)
        {
            using (RSACryptoServiceProvider other = Import(key))
                return Convert.ToBase64String(other.Encrypt(Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.OaepSHA1));
        }

        /// <summary>
        /// The first ten bytes of the key's SHA-256, as hex pairs that two people can read aloud.
        /// </summary>
        public static string Fingerprint(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 10);
        }

        private static RSACryptoServiceProvider Import(string key)
        {
            var other = new RSACryptoServiceProvider();
            other.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(key)));
            return other;
        }
    }
}
