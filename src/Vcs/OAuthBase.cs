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
                .Where(p => p.Key != "oauth_signature")
                .Select(p => (Name: Encode(p.Key), Value: Encode(p.Value)))
                .OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Name + "=" + p.Value));

            return method.ToUpperInvariant() + "&" + Encode(url) + "&" + Encode(normalized);
        }

        /// <summary>
        /// Signs with RSA-SHA1 when a key is given, else with HMAC-SHA1 over the consumer and
        /// token secrets.
        /// </summary>
        public string GenerateSignature(string method, string url, IDictionary<string, string> parameters, string consumerSecret, string tokenSecret, RSA privateKey)
        {
            var signatureBase = Encoding.ASCII.GetBytes(GetSignatureBase(method, url, parameters));

            if (privateKey != null)
            {
                return Convert.ToBase64String(privateKey.SignData(signatureBase, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }

            using var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(consumerSecret ?? "") + "&" + Encode(tokenSecret ?? "")));
            return Convert.ToBase64String(hmac.ComputeHash(signatureBase));
        }

        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
