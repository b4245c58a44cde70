using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Spine.Service.AppUpdate
{
    /// <summary>
    /// Fetches the release notes published on the download server for a given version.
    /// </summary>
    public class ReleaseNotesService : IReleaseNotesService
    {
        /// <summary>
        /// Absolute URL, so a BaseAddress on the injected client has no effect.
        /// SPINE_RELEASE_NOTES_URL points it elsewhere (e.g. the account-server stand-in).
        /// </summary>
        private static readonly string NotesUrl = Environment.GetEnvironmentVariable("SPINE_RELEASE_NOTES_URL") ?? "https://www.vendor.example/api/download/notes";

        private readonly HttpClient _client;

        public ReleaseNotesService(HttpClient client)
        {
            _client = client;
        }

        /// <summary>
        /// GET {NotesUrl}?version=v{version}&lang={langCode} → { "notes": "..." }.
        /// Returns null if not published for that version / network failure.
        /// </summary>
        public async Task<string?> GetNotesAsync(string version, string langCode, CancellationToken ct = default)
        {
            // A blank version returns null without any request.
            if (string.IsNullOrWhiteSpace(version)) return null;

            try
            {
                // Adds a "v" prefix to version, so "2.4.0" is sent as "v2.4.0". langCode is not
                // URL-encoded.
                var url = $"{NotesUrl}?version=v{version}&lang={langCode}";
                using var response = await _client.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode) return null;

                // A body that is not JSON throws here and the catch turns it into null.
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("notes", out var notesEl) &&
                    notesEl.ValueKind == JsonValueKind.String)
                {
                    var notes = notesEl.GetString();
                    // Whitespace-only notes are treated as not published.
                    return string.IsNullOrWhiteSpace(notes) ? null : notes;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
