/*
 * Contract for time state kept alongside an offline lease: it is initialized for a lease, then
 * validated and touched on later checks, touched on its own, or deleted.
 */
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline;

public interface IProtectedTimeStateService
{
    Task InitializeForLeaseAsync(StoredLeaseFile storedLease);
    Task<ProtectedTimeValidationResult> ValidateAndTouchAsync(StoredLeaseFile storedLease);
    Task TouchAsync(StoredLeaseFile storedLease);
    Task DeleteAsync();
}
