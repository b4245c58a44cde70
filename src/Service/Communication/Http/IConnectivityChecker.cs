/*
 * A single async check for internet access that returns a bool.
 */
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface IConnectivityChecker
{
    Task<bool> IsInternetAvailableAsync();
}
