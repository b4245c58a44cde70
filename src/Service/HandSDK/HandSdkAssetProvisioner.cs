/*
 * Works out the HandSDK asset root under the application base directory once, caches it, and uses
 * double-checked locking so concurrent first callers share one result.
 */
using System.Collections.Frozen;

namespace Spine.Service.HandSDK;

internal static class HandSdkAssetProvisioner
{
    private const string ResourcePrefix = "HandSdkAsset/";

    private static string? _root;
    private static readonly object _gate = new();

    public static string EnsureProvisioned()
    {
        if (_root != null)
            return _root;

        lock (_gate)
        {
            // Checks again inside the lock so only one thread runs Provision.
            if (_root != null)
                return _root;

            _root = Provision();
            return _root;
        }
    }

    private static string Provision()
    {
        return Path.Combine(AppContext.BaseDirectory, "lib", "HandSDK").TrimEnd('/', '\\');
    }
}
