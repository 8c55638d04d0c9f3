using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Landedex.Vcs
{
    /// <summary>
    /// OAuth 1.0a request signing (RFC 5849).
    /// </summary>
    public class OAuthBase
    {
        public string GenerateNonce()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        public string GenerateTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        /// <summary>
        /// The signature base string: the method, the URL and the parameters sorted by name and
        /// value, each percent-encoded and joined by "&amp;".
        /// </summary>
        private static string GetSignatureBase(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var normalized = string.Join("&", parameters
                .Select(p => (Name: Encode(p.Key), Value: Encode(p.Value)))
                .OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Name + "=" + p.Value));

            return method.ToUpperInvariant() + "&" + Encode(url) + "&" + Encode(normalized);
        }

        /// <summary>
        /// Signs with RSA-SHA1, which needs the private key alone: the consumer and token secrets
        /// are not used.
        /// </summary>
        public string GenerateSignature(string method, string url, IDictionary<string, string> parameters, string consumerSecret, string tokenSecret, RSA privateKey)
        {
            var signatureBase = Encoding.ASCII.GetBytes(GetSignatureBase(method, url, parameters));

            return Convert.ToBase64String(privateKey.SignData(signatureBase, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
