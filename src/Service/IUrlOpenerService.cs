/*
 * Opens a URL synchronously and returns a bool result.
 */
namespace Spine.Service;

public interface IUrlOpenerService
{
    bool Open(string url);
}
