/*
 * Stand-in for the maker's protection library (the real one can't be had): the pair that keeps a
 * value encrypted in the registry. AES with a key made from a fixed phrase and aKey, a fresh IV
 * before the cipher text, all in Base64; UnencryptRegistry gives back what EncryptRegistry took.
 * A null value is kept as an empty text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BELMEVIO
{
    public static class BELMEVIOProtection
    {
        public static string EncryptRegistry(string aValue, string aKey)
        {
            using (var vAes = CreateAes(aKey))
            using (var vEncryptor = vAes.CreateEncryptor())
            {
                byte[] vPlain = Encoding.UTF8.GetBytes(aValue ?? "");
                return Convert.ToBase64String(vAes.IV.Concat(vEncryptor.TransformFinalBlock(vPlain, 0, vPlain.Length)).ToArray());
            }
        }

        public static string UnencryptRegistry(string aValue, string aKey)
        {
            if (string.IsNullOrEmpty(aValue))
            {
                return "";
            }
            byte[] vData = Convert.FromBase64String(aValue);
            using (var vAes = CreateAes(aKey))
            {
                vAes.IV = vData.Take(16).ToArray();
                using (var vDecryptor = vAes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(vDecryptor.TransformFinalBlock(vData, 16, vData.Length - 16));
                }
            }
        }

        private static Aes CreateAes(string aKey)
        {
            var vAes = Aes.Create();
            using (var vSha = SHA256.Create())
            {
                vAes.Key = vSha.ComputeHash(Encoding.UTF8.GetBytes("BELMEVIO registry" + aKey));
            }
            return vAes;
        }
    }
}
