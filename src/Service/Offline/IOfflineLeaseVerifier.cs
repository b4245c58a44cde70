/*
 * Contract that checks a stored lease file against the current hardware identifier and returns the
 * result.
 */
using Spine.MVVM.Model.Offline;

namespace Spine.Service.Offline;

public interface IOfflineLeaseVerifier
{
    LeaseValidationResult Verify(StoredLeaseFile leaseFile, string currentHardwareId);
}
