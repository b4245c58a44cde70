/*
 * Keeps one cached user profile as indented JSON in a fixed file under the local application data
 * folder, and can read or delete it. Every operation swallows errors. A failed save or delete is
 * silent, and a missing, blank, unreadable or malformed file loads as null, so callers must read
 * null as no cache. Each save overwrites the whole file.
 */
using System.IO;
using System.Text.Json;
using Spine.MVVM.Model.User;

namespace Spine.Service.User;

public class UserProfileCacheService : IUserProfileCacheService
{
    private const string CacheFileName = "profile-cache.json";
    private readonly string _cacheFilePath;

    public UserProfileCacheService()
    {
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spine"
        );
        // The folder is created here so later writes need no existence check; the call does
        // nothing when the folder already exists.
        Directory.CreateDirectory(appDataRoot);
        _cacheFilePath = Path.Combine(appDataRoot, CacheFileName);
    }

    public async Task SaveAsync(CachedUserProfile profile)
    {
        try
        {
            if (profile == null)
            {
                return;
            }

            var json = JsonSerializer.Serialize(profile, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(_cacheFilePath, json);
        }
        catch
        {
            // ignore cache write failures
        }
    }

    public async Task<CachedUserProfile?> LoadAsync()
    {
        try
        {
            if (!File.Exists(_cacheFilePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(_cacheFilePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonSerializer.Deserialize<CachedUserProfile>(json);
        }
        catch
        {
            // A corrupt or partly written cache file ends up here, so it behaves the same as
            // having no cache.
            return null;
        }
    }

    public Task DeleteAsync()
    {
        try
        {
            if (File.Exists(_cacheFilePath))
            {
                File.Delete(_cacheFilePath);
            }
        }
        catch
        {
            // ignore cache delete failures
        }

        return Task.CompletedTask;
    }
}
