// Stand-in for the data platform token service's check of a client assertion: a signed JWT
// (RFC 7523) verified against the client's registered public JWK, with its iss/sub/aud/exp claims.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Jwt
    {
        /// <summary>
        /// Verifies the compact JWS against the public JWK and the claims. Returns null when valid,
        /// else why not.
        /// </summary>
        public static string Verify(string jwt, JObject publicJwk, string clientId, Func<string, bool> audienceOk, DateTimeOffset now)
        {
            var parts = jwt?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                return "client_assertion is not a signed JWT";
            }

            JObject header, claims;
            byte[] signature;
            try
            {
                header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                signature = FromBase64Url(parts[2]);
            }
            catch (Exception ex) when (ex is FormatException || ex is Newtonsoft.Json.JsonReaderException)
            {
                return "client_assertion is not a readable JWT";
            }

            var alg = (string)header["alg"];
            var kid = (string)header["kid"];
            if (kid != null && publicJwk["kid"] != null && kid != (string)publicJwk["kid"])
            {
                return $"Unknown key id: {kid}";
            }
            if (publicJwk["alg"] != null && alg != (string)publicJwk["alg"])
            {
                return $"Algorithm {alg} does not match the registered key";
            }

            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            bool valid;
            try
            {
                valid = VerifySignature(alg, publicJwk, signed, signature);
            }
            catch (CryptographicException ex)
            {
                return "Signature check failed: " + ex.Message;
            }
            if (!valid)
            {
                return "Invalid signature";
            }

            if ((string)claims["iss"] != clientId || (string)claims["sub"] != clientId)
            {
                return "iss and sub must both be the client_id";
            }

            var aud = claims["aud"];
            var audiences = aud is JArray a ? a.Select(x => (string)x) : new[] { (string)aud };
            if (!audiences.Any(x => x != null && audienceOk(x)))
            {
                return $"Invalid audience: {aud}";
            }

            if (claims["exp"] is not JValue exp || exp.Type != JTokenType.Integer && exp.Type != JTokenType.Float)
            {
                return "Missing exp claim";
            }
            if (exp.Value<long>() <= now.ToUnixTimeSeconds())
            {
                return "client_assertion has expired";
            }
            return null;
        }

        private static bool VerifySignature(string alg, JObject jwk, byte[] data, byte[] signature)
        {
            if (alg == null || alg.Length != 5)
            {
                throw new CryptographicException($"Unsupported alg {alg}");
            }
            var hash = alg.Substring(2) switch
            {
                "256" => HashAlgorithmName.SHA256,
                "384" => HashAlgorithmName.SHA384,
                "512" => HashAlgorithmName.SHA512,
                _ => throw new CryptographicException($"Unsupported alg {alg}")
            };

            switch (alg.Substring(0, 2))
            {
                case "RS":
                case "PS":
                {
                    using var rsa = RSA.Create(new RSAParameters
                    {
                        Modulus = FromBase64Url((string)jwk["n"]),
                        Exponent = FromBase64Url((string)jwk["e"])
                    });
                    var padding = alg.StartsWith("RS") ? RSASignaturePadding.Pkcs1 : RSASignaturePadding.Pss;
                    return rsa.VerifyData(data, signature, hash, padding);
                }
                case "ES":
                {
                    // The curve comes from the key's crv and the hash from the alg suffix, each
                    // chosen on its own. RFC 7518 ties each ES alg to one curve (ES256 to P-256,
                    // ES384 to P-384, ES512 to P-521), but this stub still verifies a pairing
                    // outside those, such as ES256 with a P-384 key.
                    var curve = (string)jwk["crv"] switch
                    {
                        "P-256" => ECCurve.NamedCurves.nistP256,
                        "P-384" => ECCurve.NamedCurves.nistP384,
                        "P-521" => ECCurve.NamedCurves.nistP521,
                        _ => throw new CryptographicException($"Unsupported curve {jwk["crv"]}")
                    };
                    using var ec = ECDsa.Create(new ECParameters
                    {
                        Curve = curve,
                        Q = new ECPoint { X = FromBase64Url((string)jwk["x"]), Y = FromBase64Url((string)jwk["y"]) }
                    });
                    return ec.VerifyData(data, signature, hash);
                }
                default:
                    throw new CryptographicException($"Unsupported alg {alg}");
            }
        }

        public static byte[] FromBase64Url(string s)
        {
            if (s == null)
            {
                throw new FormatException("missing base64url value");
            }
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
