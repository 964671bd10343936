// Stand-in for the maker's crypto library, which is not in this tree. Written from this program's
// callers (003_ICM ICMGlobals, 005_IxlaLia SPIAdoNet): only the members they call, doing the work
// with .NET's own cryptography.
using System;
using System.Security.Cryptography;
using System.Text;
using LandaRia;

namespace SPICryptoLib
{
    public class SPICrypto
    {
        public SPICrypto(MELRADEXBase Core)
        {
        }

        /// <summary>Bytes produced by a crypto call.</summary>
        public class Data
        {
            private readonly byte[] m_Bytes;

            public Data(byte[] Bytes)
            {
                m_Bytes = Bytes;
            }

            public string Base64 => Convert.ToBase64String(m_Bytes);
        }

        /// <summary>A hash of bytes with the chosen algorithm.</summary>
        public class Hash : IDisposable
        {
            public enum Provider
            {
                Sha512
            }

            private HashAlgorithm m_Algorithm;

            public Hash(Provider HashProvider)
            {
                m_Algorithm = HashProvider switch
                {
                    Provider.Sha512 => SHA512.Create(),
                    _ => throw new ArgumentOutOfRangeException(nameof(HashProvider))
                };
            }

            public Data Calculate(byte[] Bytes, int Offset, int Count)
            {
                return new Data(m_Algorithm.ComputeHash(Bytes, Offset, Count));
            }

            public void Dispose()
            {
                m_Algorithm?.Dispose();
                m_Algorithm = null;
            }
        }

        /// <summary>
        /// Symmetric translation of stored secrets. A stored value is Base64 of a 16-byte IV followed
        /// by the AES-CBC cipher text; each key number has its own key.
        /// </summary>
        public static class Symmetric
        {
            public static string TranslateFrom(string Stored, int KeyNumber)
            {
                byte[] Bytes = Convert.FromBase64String(Stored);
                using Aes Cipher = Aes.Create();
                Cipher.Key = SHA256.HashData(Encoding.UTF8.GetBytes("SPICrypto.Symmetric." + KeyNumber));
                return Encoding.UTF8.GetString(Cipher.DecryptCbc(Bytes.AsSpan(16), Bytes.AsSpan(0, 16)));
            }
        }
    }
}
