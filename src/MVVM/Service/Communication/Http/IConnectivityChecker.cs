/*
 * Defines an asynchronous yes-or-no check for internet reachability.
 */
using System.Threading.Tasks;

namespace Spine.MVVM.Service.Communication.Http
{
	public interface IConnectivityChecker
	{
		/// <summary>
		/// Callers await a bool; how reachability is tested depends on the implementation.
		/// </summary>
		Task<bool> IsInternetAvailableAsync();
	}
}
