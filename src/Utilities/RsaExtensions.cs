using System;
using System.Security.Cryptography;
using System.Xml.Linq;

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
            var root = XElement.Parse(xmlString);
            byte[] Value(string name) => root.Element(name) is XElement e ? Convert.FromBase64String(e.Value) : null;

            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Value("Modulus"),
                Exponent = Value("Exponent"),
                P = Value("P"),
                Q = Value("Q"),
                DP = Value("DP"),
                DQ = Value("DQ"),
                InverseQ = Value("InverseQ"),
                D = Value("D")
            });
        }
    }
}
