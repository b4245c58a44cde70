/*
 * Checks a stored lease file against the current hardware id and returns the validation result
 * synchronously.
 */
namespace Spine.MVVM.Service.Offline;

public interface IOfflineLeaseVerifier
{
	Spine.MVVM.Model.Offline.LeaseValidationResult Verify(
		Spine.MVVM.Model.Offline.StoredLeaseFile leaseFile,
		string currentHardwareId);
}
