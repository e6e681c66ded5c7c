using System.Security.Cryptography;
using Mono.Security.Cryptography;

namespace SharpRSync
{
    public static class MD4Helper
    {
        /// <summary>
        /// Returns HashAlgorithm, so any type registered as "MD4" is accepted. With as, a non-hash
        /// registration yields null, and MD4Managed is used instead.
        /// </summary>
        public static HashAlgorithm Create()
        {
            // The MD4 implementation here isn't registered with CryptoConfig nor designed to be found by calling MD4.Create (as there
            // isn't enough configuration to explain multiple implementations would be available, we'll change this if we add them)
            HashAlgorithm configured = CryptoConfig.CreateFromName("MD4") as HashAlgorithm;
            if (configured != null)
                return configured;
            else
                return new MD4Managed();
        }
    }
}
