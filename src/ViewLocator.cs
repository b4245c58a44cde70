/*
 * Maps a view model to its view by renaming its type. Match accepts only ViewModelBase instances.
 * Build swaps every "ViewModel" in the full type name for "View", loads that type by reflection
 * and instantiates it, falling back to a text block that names the missing type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Spine.MVVM.ViewModel;

namespace Spine;

/// <summary>
/// 視圖定位策略。
/// 依據 ViewModel 實際型別的全名推導對應 View 的型別名稱，並以反射動態實例化、
/// 建立視圖，讓 Avalonia 將 ViewModel 內容自動渲染為對應 View。
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param is null)
            return null!;

        var viewModelTypeFullName = param.GetType().FullName!;

        // Every occurrence is replaced, namespace included: Spine.MVVM.ViewModel.HomeViewModel
        // becomes Spine.MVVM.View.HomeView.
        var viewTypeName = viewModelTypeFullName.Replace(
            "ViewModel",
            "View",
            StringComparison.Ordinal
        );

        var viewType = Type.GetType(viewTypeName);

        if (viewType is not null)
        {
            return (Control)Activator.CreateInstance(viewType)!;
        }

        return new TextBlock { Text = "Not Found: " + viewTypeName };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
