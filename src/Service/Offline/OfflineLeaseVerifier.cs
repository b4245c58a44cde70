/*
 * Checks run in a fixed order, and the first failure returns its message key: required fields, key
 * hash, signature, payload decoding, hardware id, lease expiry, then licence expiry. Only the
 * hardware mismatch and the two expiries have their own keys. Every other failure, including any
 * exception, gives the generic key, so a caller can't tell a bad signature from a corrupt payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline;

/// <summary>
/// Verifies a stored lease offline: the key's SHA-256, the signature over the payload string with
/// that public key (RSA PKCS#1 v1.5 or ECDSA, SHA-256), the hardware id and both expiry dates.
/// Anything missing, malformed or throwing fails.
/// </summary>
public class OfflineLeaseVerifier : IOfflineLeaseVerifier
{
    private const string VerifyFailedKey = "Login_OfflineStatus_LeaseVerifyFailed";

    public LeaseValidationResult Verify(StoredLeaseFile leaseFile, string currentHardwareId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(leaseFile.Payload)
                || string.IsNullOrWhiteSpace(leaseFile.Signature)
                || string.IsNullOrWhiteSpace(leaseFile.PublicKeyPem))
            {
                return LeaseValidationResult.Fail(VerifyFailedKey);
            }

            // The hash covers the exact PEM text, so even a whitespace change fails; the hex is
            // lower-case and compared ordinally.
            var keyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(leaseFile.PublicKeyPem)));
            if (!string.Equals(keyHash, leaseFile.PublicKeySha256, StringComparison.Ordinal))
            {
                return LeaseValidationResult.Fail(VerifyFailedKey);
            }

            var signature = Convert.FromBase64String(leaseFile.Signature);
            // The signature covers the UTF-8 bytes of the stored Base64 payload text, not the
            // decoded JSON, and is checked before anything is decoded.
            if (!VerifySignature(leaseFile.PublicKeyPem, Encoding.UTF8.GetBytes(leaseFile.Payload), signature))
            {
                return LeaseValidationResult.Fail(VerifyFailedKey);
            }

            // Convert.FromBase64String throws on malformed text, which ends in the generic
            // failure.
            var payload = JsonSerializer.Deserialize<OfflineLeasePayload>(Convert.FromBase64String(leaseFile.Payload));
            if (payload?.LeaseExpUtc == null || payload.LicenseExpUtc == null)
            {
                return LeaseValidationResult.Fail(VerifyFailedKey);
            }

            // An empty current id fails as a mismatch even when the payload's id is empty too.
            if (string.IsNullOrWhiteSpace(currentHardwareId)
                || !string.Equals(payload.Hwid, currentHardwareId, StringComparison.Ordinal))
            {
                return LeaseValidationResult.Fail("Login_OfflineStatus_LeaseHardwareMismatch");
            }

            var now = DateTime.UtcNow;
            // ToUniversalTime converts Local and Unspecified values as local time; a moment
            // exactly at expiry still passes.
            if (now > payload.LeaseExpUtc.Value.ToUniversalTime())
            {
                return LeaseValidationResult.Fail("Login_OfflineStatus_OfflineLeaseExpired");
            }

            if (now > payload.LicenseExpUtc.Value.ToUniversalTime())
            {
                return LeaseValidationResult.Fail("Login_OfflineStatus_OfflineLicenseExpired");
            }

            return LeaseValidationResult.Valid(payload);
        }
        catch
        {
            return LeaseValidationResult.Fail(VerifyFailedKey);
        }
    }

    private static bool VerifySignature(string publicKeyPem, byte[] data, byte[] signature)
    {
        try
        {
            // An RSA key with a wrong signature makes VerifyData return false rather than throw,
            // so the EC branch is only tried when import or verification throws.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // Not an RSA key: try it as an EC key; a failure there throws to the caller.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // Exceptions here propagate to Verify, which returns the generic failure.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
    }
}
