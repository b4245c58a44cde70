/*
 * Caches a CachedUserProfile, and because LoadAsync returns a nullable profile, callers must
 * handle null.
 */
using Spine.MVVM.Model.User;

namespace Spine.MVVM.Service.User;

public interface IUserProfileCacheService
{
	Task SaveAsync(CachedUserProfile profile);
	Task<CachedUserProfile?> LoadAsync();
	Task DeleteAsync();
}
