/*
 * Stores a StoredLeaseFile with async save, load and delete, plus a synchronous existence check.
 */
using System.Threading.Tasks;
using Spine.MVVM.Model.Offline;

namespace Spine.MVVM.Service.Offline;

public interface IOfflineLeaseStoreService
{
	Task SaveAsync(StoredLeaseFile leaseFile);
	Task<StoredLeaseFile> LoadAsync();
	Task DeleteAsync();
	bool Exists();
}
