/*
 * Contract for saving, loading, deleting and checking for the stored offline lease file; loading
 * may yield null.
 */
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline;

public interface IOfflineLeaseStoreService
{
    Task SaveAsync(StoredLeaseFile leaseFile);
    Task<StoredLeaseFile?> LoadAsync();
    Task DeleteAsync();
    bool Exists();
}
