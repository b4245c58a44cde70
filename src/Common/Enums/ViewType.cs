namespace Spine.Common.Enums;

/// <summary>
/// The main screen's pages, one per sidebar tab.
/// </summary>
public enum ViewType
{
    Home,
    Device,
    Setting,
    DeveloperConsole,
}
