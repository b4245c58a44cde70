/*
 * Left or right hand; Left is zero and so is the default value.
 */
namespace Spine.Common.Enums;

public enum HandSide
{
    Left,
    Right,
}
