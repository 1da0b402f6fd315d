/*
 * Checks an offline licence envelope, a JSON object with a base64 payload and a base64 RSA
 * signature. The signature is verified over the raw payload bytes with SHA-256 and an embedded
 * public key. Only after that are the payload's claims parsed. They must match the processor MAC,
 * fixed version, key id and product, active status and an explicit null expiry, plus a SHA-256
 * digest of the licence key. Any parse, decode or crypto exception yields false.
 */
using System;
using System.Linq;
using System.Text;
using Crestron.SimplSharp.Cryptography;
using Newtonsoft.Json.Linq;

namespace ObroTro.PanasonicTv
{
internal static class OfflineLicence
{
    const string Modulus = "te4aZa/k3vh9cLvAmRfZvE3/hJycbGjA+A8sNVEyweywEyRAFOIQ/nfpMVLX6rD/oWvq9xZoMaWtZzIVchbX6IJZinLZCWhAYejjlMOKHH2bdK3dkESKATLghleQwsrCuv7PY/6dARYPSnFNuJslDir713dQQFAoTQQV7e//nFtz8M4tUrjEQmstmK/3W2uxv883GyBZBRBYukH6JASv8EzhNQawcgnuRIRlEVtn5mWBZlDBdHdTxO2E7bKQGe+K74zu5OJ20vcd7SmnMYzW2crL9kRC3QNvhc9A32SGGcuDaoYlIHcU8V9UMdbvDqeR2YA2v9/bGbjgSk/4RgkEHuDsiGGu48jbWCdoJHt6b9y4c6Y0VlqhC/Wjmy1tGfN/rAUJeOolCfJ3BzGPOeIZs1dW5w9FZFkk4MLTpm9NpHBZy4v8Bb6vowXKxS3WARELkPmlZwQVAiZ0rS2HJ1AuzBDSGl4TX7lyE9f2xM3dkGwb2AMMPdYURkFEvoFu3nSV";
    const string Exponent = "AQAB"; // 65537; deliberately fixed, never read from the envelope

    public static bool IsValid(string envelopeJson, string processorMac, string licenceKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > 16 * 1024 ||
                string.IsNullOrWhiteSpace(licenceKey)) return false;
            // Separators are stripped and letters upper-cased, so "00:1a-2B.3c4d5e" becomes
            // "001A2B3C4D5E", the form the signed mac claim must equal exactly.
            var mac = (processorMac ?? string.Empty).Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
            if (mac.Length != 12 || mac.Any(c => !(c >= '0' && c <= '9' || c >= 'A' && c <= 'F'))) return false;
            var envelope = JObject.Parse(envelopeJson);
            var payload = Convert.FromBase64String((string)envelope["payload"]);
            var signature = Convert.FromBase64String((string)envelope["signature"]);
            if (payload.Length == 0 || payload.Length > 8192 || signature.Length != 384) return false;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(Modulus),
                    Exponent = Convert.FromBase64String(Exponent)
                });
                if (!rsa.VerifyData(payload, "SHA256", signature)) return false;
            }
            // Strict decoder: invalid UTF-8 in the signed payload throws, so the catch returns
            // false.
            var claims = JObject.Parse(new UTF8Encoding(false, true).GetString(payload));
            // expires_at must be present and explicitly JSON null; a missing key or any date value
            // fails the check.
            if ((int?)claims["version"] != 1 || (string)claims["key_id"] != "solvador-rsa-2026-01" ||
                (string)claims["product"] != "panasonic-viera" || (string)claims["mac"] != mac ||
                (string)claims["status"] != "active" || claims["expires_at"] == null ||
                claims["expires_at"].Type != Newtonsoft.Json.Linq.JTokenType.Null) return false;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The key is trimmed, hashed as UTF-8 and written as lowercase hex without dashes,
                // so " ABC " and "ABC" give the same 64-character digest, compared ordinally.
                var digest = System.BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(licenceKey.Trim())))
                    .Replace("-", "").ToLowerInvariant();
                return string.Equals((string)claims["license_key_sha256"], digest, StringComparison.Ordinal);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }
}
}
