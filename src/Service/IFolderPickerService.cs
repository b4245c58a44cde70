/*
 * An async folder picker with a title and optional start path; its result may be null.
 */
using System.Threading.Tasks;

namespace Spine.Service;

public interface IFolderPickerService
{
    Task<string?> PickFolderAsync(string title, string? startPath = null);
}
