/*
 * Checks OfflineLeaseVerifier against leases that SignedLease builds with a fresh RSA key for each
 * call. An intact lease for this machine must pass. A lease with a replaced signature, a
 * mismatching key hash, another hardware id or a past expiry must fail, each with its own
 * localization key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Spine.MVVM.Model.Offline;
using Spine.Service.Offline;
using Xunit;

namespace Spine.Tests;

/// <summary>
/// The offline lease check with a key made by the test itself: a lease signed with the stored key
/// for this machine passes; any tampering, another machine or an expired lease fails.
/// </summary>
public class OfflineLeaseVerifierTests
{
    /// <summary>
    /// The hardware id that SignedLease puts in the payload by default and that Verify is told is
    /// this machine.
    /// </summary>
    private const string Hwid = "this-machine";

    [Fact]
    public void LeaseSignedWithStoredKey_ForThisMachine_IsValid()
    {
        var result = new OfflineLeaseVerifier().Verify(SignedLease(DateTime.UtcNow.AddDays(7)), Hwid);

        Assert.True(result.IsValid, result.FailReasonKey);
        Assert.Equal("demo@example.com", result.Payload!.Email);
    }

    [Theory]
    [InlineData("signature", "Login_OfflineStatus_LeaseVerifyFailed")]
    [InlineData("key", "Login_OfflineStatus_LeaseVerifyFailed")]
    [InlineData("hwid", "Login_OfflineStatus_LeaseHardwareMismatch")]
    [InlineData("expired", "Login_OfflineStatus_OfflineLeaseExpired")]
    public void AlteredForeignOrExpiredLease_Fails(string fault, string expectedKey)
    {
        // One minute in the past is enough to count as expired; every other case keeps a lease
        // that is valid for seven days.
        var lease = SignedLease(fault == "expired" ? DateTime.UtcNow.AddMinutes(-1) : DateTime.UtcNow.AddDays(7));
        if (fault == "signature")
            lease.Signature = Convert.ToBase64String(new byte[256]);
        if (fault == "key")
            lease.PublicKeySha256 = new string('0', 64);

        var result = new OfflineLeaseVerifier().Verify(lease, fault == "hwid" ? "other-machine" : Hwid);

        Assert.False(result.IsValid);
        Assert.Equal(expectedKey, result.FailReasonKey);
    }

    internal static StoredLeaseFile SignedLease(DateTime leaseExp, string hwid = Hwid)
    {
        using var rsa = RSA.Create(2048);
        var pem = rsa.ExportSubjectPublicKeyInfoPem();
        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["user_id"] = 1, ["email"] = "demo@example.com", ["hwid"] = hwid,
            ["issued_at"] = DateTime.UtcNow.AddDays(-1).ToString("O"),
            ["lease_exp"] = leaseExp.ToString("O"),
            ["license_exp"] = DateTime.UtcNow.AddDays(30).ToString("O"),
            ["permissions"] = new[] { "LINUX" },
        });
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        // The signature covers the UTF-8 bytes of the Base64 text, not the raw JSON, so a verifier
        // must check it against Payload exactly as stored.
        var signature = rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new StoredLeaseFile
        {
            Payload = payload,
            Signature = Convert.ToBase64String(signature),
            PublicKeyPem = pem,
            PublicKeySha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(pem))),
        };
    }
}
