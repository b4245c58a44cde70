/*
 * Keeps a single StoredLeaseFile at a fixed path that is computed once in the constructor; each
 * save overwrites the previous file.
 */
using System.Text.Json;
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline;

/// <summary>
/// Keeps the one offline lease as JSON in the local app data folder. A missing or corrupt file
/// loads as null; delete failures are ignored.
/// </summary>
public class OfflineLeaseStoreService : IOfflineLeaseStoreService
{
    private const string LeaseFileName = "offline_lease.json";
    private readonly string _filePath;

    public OfflineLeaseStoreService()
    {
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spine");
        // Creating the folder here lets SaveAsync write without checking; if creation fails, the
        // constructor throws.
        Directory.CreateDirectory(appDataRoot);
        _filePath = Path.Combine(appDataRoot, LeaseFileName);
    }

    public async Task SaveAsync(StoredLeaseFile leaseFile)
    {
        // Unlike load and delete, a save has no catch, so write errors reach the caller.
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(leaseFile));
    }

    public async Task<StoredLeaseFile?> LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            // A file holding the JSON literal null also gives null.
            return JsonSerializer.Deserialize<StoredLeaseFile>(await File.ReadAllTextAsync(_filePath));
        }
        catch
        {
            return null;
        }
    }

    public Task DeleteAsync()
    {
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

    /// <summary>
    /// Exists only checks that the file is there, not that it parses.
    /// </summary>
    public bool Exists() => File.Exists(_filePath);
}
