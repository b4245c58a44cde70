/*
 * Chooses which hands a recording export includes: both hands, only the left, or only the right.
 */
using Spine.MVVM.Model.Glove;

namespace Spine.Service.Recording;

public enum HandExportSelection
{
    Both,
    LeftOnly,
    RightOnly
}
