/*
 * Keeps an encrypted record of the latest UTC time seen for the current offline lease, so that
 * clock rollbacks and lease or license expiry can be detected across app runs.
 * InitializeForLeaseAsync writes a fresh state bound to a lease fingerprint. ValidateAndTouchAsync
 * checks that state and then advances it. TouchAsync only advances it, and re-initializes when the
 * state is missing or belongs to another lease. The state is serialized to JSON, sealed with
 * AES-GCM under a key derived from machine and user identity, and stored in one file under local
 * application data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline
{
    public class ProtectedTimeStateService : IProtectedTimeStateService
    {
        private const string ProtectedStateFileName = "protected_time_state.dat";
        /// <summary>
        /// How far the clock may move backward before a rollback is reported.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

        private const int AesGcmTagSize = 16;
        private const string PortableKeySalt = "Spine.ProtectedTimeState.Portable.v1";

        private readonly string _filePath;

        public ProtectedTimeStateService()
        {
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Spine");

            // Creates the Spine folder if needed, so later file writes have a directory.
            Directory.CreateDirectory(appDataDir);
            _filePath = Path.Combine(appDataDir, ProtectedStateFileName);
        }

        public async Task InitializeForLeaseAsync(StoredLeaseFile storedLease)
        {
            var meta = ParseLeaseMeta(storedLease);
            if (meta == null)
            {
                return;
            }

            var fingerprint = ComputeLeaseFingerprint(storedLease);
            var now = DateTime.UtcNow;
            // If the clock reads earlier than the lease's issue time, the issue time seeds
            // MaxSeenUtc. For example, with a lease issued at 12:00 and the clock at 11:50, the
            // state stores 12:00. A validation at 11:50 then fails as a rollback, because 11:55 is
            // before 12:00.
            var initialSeen = meta.IssuedAtUtc > now ? meta.IssuedAtUtc : now;

            var state = new ProtectedTimeState
            {
                LeaseFingerprint = fingerprint,
                MaxSeenUtc = initialSeen,
                LastSeenUtc = now,
                LastTrustedUtc = meta.IssuedAtUtc,
                SavedAtUtc = now
            };

            // Overwrites any existing state file, discarding the earlier high-water mark.
            await SaveAsync(state);
        }

        public async Task<ProtectedTimeValidationResult> ValidateAndTouchAsync(StoredLeaseFile storedLease)
        {
            var meta = ParseLeaseMeta(storedLease);
            if (meta == null)
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_ProtectedStateInvalid");
            }

            // Null covers a file that is missing, empty, undecryptable or unparsable.
            var state = await LoadAsync();
            if (state == null)
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_ProtectedStateMissing");
            }

            var fingerprint = ComputeLeaseFingerprint(storedLease);
            if (!string.Equals(state.LeaseFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_ProtectedStateLeaseMismatch");
            }

            var now = DateTime.UtcNow;

            // Example: with MaxSeenUtc at 10:00, a time of 9:57 passes, because 10:02 is not
            // earlier than 10:00. A time of 9:50 fails, because 9:55 is earlier.
            if (now + Tolerance < state.MaxSeenUtc)
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_TimeRollbackDetected");
            }

            // The checks run in a fixed order and the first failure is returned. No failure path
            // saves the state, so MaxSeenUtc moves only on success.
            if (now > meta.LeaseExpUtc)
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_OfflineLeaseExpired");
            }

            if (now > meta.LicenseExpUtc)
            {
                return ProtectedTimeValidationResult.Fail("Login_OfflineStatus_OfflineLicenseExpired");
            }

            // Max keeps MaxSeenUtc from ever moving backward, even within the tolerance window.
            state.MaxSeenUtc = Max(state.MaxSeenUtc, now);
            state.LastSeenUtc = now;
            state.SavedAtUtc = now;

            await SaveAsync(state);
            return ProtectedTimeValidationResult.Success();
        }

        public async Task TouchAsync(StoredLeaseFile storedLease)
        {
            var meta = ParseLeaseMeta(storedLease);
            if (meta == null)
            {
                return;
            }

            var state = await LoadAsync();
            var fingerprint = ComputeLeaseFingerprint(storedLease);
            var now = DateTime.UtcNow;

            // There is no rollback or expiry check here; a missing state, or one for another
            // lease, is simply replaced by a fresh one for this lease.
            if (state == null || !string.Equals(state.LeaseFingerprint, fingerprint, StringComparison.Ordinal))
            {
                await InitializeForLeaseAsync(storedLease);
                return;
            }

            state.MaxSeenUtc = Max(state.MaxSeenUtc, now);
            state.LastSeenUtc = now;
            state.SavedAtUtc = now;

            await SaveAsync(state);
        }

        public Task DeleteAsync()
        {
            // Deletion errors are swallowed and the work runs synchronously, so the returned task
            // is always already complete.
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
            catch { }
            return Task.CompletedTask;
        }

        private async Task<ProtectedTimeState?> LoadAsync()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }

                var bytes = await File.ReadAllBytesAsync(_filePath);
                if (bytes.Length == 0)
                {
                    return null;
                }

                var plain = Unprotect(bytes);
                // AES-GCM tag mismatches and malformed envelopes throw inside Unprotect and end up
                // as null here.
                return JsonSerializer.Deserialize<ProtectedTimeState>(plain);
            }
            catch
            {
                return null;
            }
        }

        private async Task SaveAsync(ProtectedTimeState state)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            var protectedBytes = Protect(plain);
            // Serialization and write errors are not caught and reach the caller.
            await File.WriteAllBytesAsync(_filePath, protectedBytes);
        }
        
        private static byte[] Protect(byte[] plainBytes)
        {
            return ProtectPortable(plainBytes);
        }

        private static byte[] Unprotect(byte[] protectedBytes)
        {
            return UnprotectPortable(protectedBytes);
        }

        private static byte[] ProtectPortable(byte[] plainBytes)
        {
            byte[] key = DerivePortableKey();
            // A fresh random 12-byte nonce on each save means the same state encrypts differently
            // each time. The nonce is stored in the envelope so the data can be decrypted later.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] cipher = new byte[plainBytes.Length];
            byte[] tag = new byte[AesGcmTagSize];

            using var aesGcm = new AesGcm(key, AesGcmTagSize);
            aesGcm.Encrypt(nonce, plainBytes, cipher, tag);

            var envelope = new PortableEnvelope
            {
                Nonce = Convert.ToBase64String(nonce),
                Cipher = Convert.ToBase64String(cipher),
                Tag = Convert.ToBase64String(tag)
            };

            // The envelope is JSON with base64 Nonce, Cipher and Tag fields; the GCM ciphertext is
            // the same length as the plaintext.
            return JsonSerializer.SerializeToUtf8Bytes(envelope);
        }

        private static byte[] UnprotectPortable(byte[] protectedBytes)
        {
            var envelope = JsonSerializer.Deserialize<PortableEnvelope>(protectedBytes);
            if (envelope == null)
            {
                throw new InvalidOperationException("Portable envelope parse failed.");
            }

            byte[] key = DerivePortableKey();
            byte[] nonce = Convert.FromBase64String(envelope.Nonce);
            byte[] cipher = Convert.FromBase64String(envelope.Cipher);
            byte[] tag = Convert.FromBase64String(envelope.Tag);
            byte[] plain = new byte[cipher.Length];

            using var aesGcm = new AesGcm(key, AesGcmTagSize);
            // Decrypt verifies the tag and throws if the nonce, ciphertext or tag has changed, or
            // if the key differs.
            aesGcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }

        private static byte[] DerivePortableKey()
        {
            // The key is recomputed on every call. A changed machine ID, user name or salt
            // therefore makes existing files undecryptable, and validation then reports the state
            // as missing.
            string machineId = GetPortableMachineId();
            string userName = Environment.UserName ?? "unknown-user";

            string material = $"{PortableKeySalt}|{machineId}|{userName}|Spine";
            // SHA-256 yields 32 bytes, which serves as an AES-256 key.
            return SHA256.HashData(Encoding.UTF8.GetBytes(material));
        }

        private static string GetPortableMachineId()
        {
            try
            {
                if (OperatingSystem.IsLinux())
                {
                    if (File.Exists("/etc/machine-id"))
                    {
                        // Trim removes surrounding whitespace, such as a trailing newline, which
                        // would otherwise change the derived key.
                        return File.ReadAllText("/etc/machine-id").Trim();
                    }

                    if (File.Exists("/var/lib/dbus/machine-id"))
                    {
                        return File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                    }
                }

                if (OperatingSystem.IsMacOS())
                {
                    return Environment.MachineName;
                }
            }
            catch { }

            return Environment.MachineName;
        }

        private static string ComputeLeaseFingerprint(StoredLeaseFile storedLease)
        {
            // Null fields become empty strings, and a change to the payload, signature or key hash
            // gives a different fingerprint.
            var raw = $"{storedLease.Payload ?? string.Empty}|{storedLease.Signature ?? string.Empty}|{storedLease.PublicKeySha256 ?? string.Empty}";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));

            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // The result is 64 lowercase hex characters, which are compared ordinally against
                // the stored fingerprint.
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        private static LeaseMeta? ParseLeaseMeta(StoredLeaseFile storedLease)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(storedLease.Payload))
                {
                    return null;
                }

                // The payload is base64-encoded JSON whose issued_at, lease_exp and license_exp
                // values are strings. A missing property, a non-string value or an unparsable date
                // throws, and the method returns null.
                var payloadJson = Convert.FromBase64String(storedLease.Payload);
                using var doc = JsonDocument.Parse(payloadJson);
                var root = doc.RootElement;

                var issuedAtRaw = root.GetProperty("issued_at").GetString() ?? string.Empty;
                var leaseExpRaw = root.GetProperty("lease_exp").GetString() ?? string.Empty;
                var licenseExpRaw = root.GetProperty("license_exp").GetString() ?? string.Empty;

                // ToUniversalTime treats a date with no offset as local time before converting it.
                return new LeaseMeta
                {
                    IssuedAtUtc = DateTime.Parse(issuedAtRaw).ToUniversalTime(),
                    LeaseExpUtc = DateTime.Parse(leaseExpRaw).ToUniversalTime(),
                    LicenseExpUtc = DateTime.Parse(licenseExpRaw).ToUniversalTime()
                };
            }
            catch
            {
                return null;
            }
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a >= b ? a : b;
        }

        private class PortableEnvelope
        {
            /// <summary>
            /// These property names are the JSON keys under the default serializer options, so
            /// renaming them breaks reading files that are already saved.
            /// </summary>
            public string Nonce { get; set; } = string.Empty;
            public string Cipher { get; set; } = string.Empty;
            public string Tag { get; set; } = string.Empty;
        }

        private class LeaseMeta
        {
            public DateTime IssuedAtUtc { get; set; }
            public DateTime LeaseExpUtc { get; set; }
            public DateTime LicenseExpUtc { get; set; }
        }
    }
}
