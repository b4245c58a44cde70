/*
 * Contract for saving, loading and deleting a locally cached user profile; loading may yield null.
 */
using Spine.MVVM.Model.User;

namespace Spine.Service.User;

public interface IUserProfileCacheService
{
    Task SaveAsync(CachedUserProfile profile);
    Task<CachedUserProfile?> LoadAsync();
    Task DeleteAsync();
}
