/*
 * Two ways to render a hand; RigidUrdf is zero, so it is the default.
 */
namespace Spine.Common.Enums;

public enum HandRenderMode
{
    RigidUrdf,
    SkinnedFbx,
}
