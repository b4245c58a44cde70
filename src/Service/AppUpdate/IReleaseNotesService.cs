/*
 * Looks up release notes by version and language code; the result is a nullable string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Spine.Service.AppUpdate;

public interface IReleaseNotesService
{
    Task<string?> GetNotesAsync(string version, string langCode, CancellationToken ct = default);
}
