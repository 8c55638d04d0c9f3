using System.Security.Cryptography;

namespace Landedex.Utilities
{
    public static class RsaExtensions
    {
        /// <summary>
        /// Imports an RSA key from its XML form (RSAKeyValue with Modulus, Exponent and, for a
        /// private key, P, Q, DP, DQ, InverseQ and D).
        /// </summary>
        public static void FromXmlStringCore(this RSA rsa, string xmlString)
        {
            rsa.FromXmlString(xmlString);
        }
    }
}
