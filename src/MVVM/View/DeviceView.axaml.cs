using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Spine.Common.Enums;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public class DeviceView : UserControl
{
	// ReSharper disable once RedundantNameQualifier
	[System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.20.0")]
	internal UserControl? root;

	public DeviceView()
	{
		InitializeComponent();
	}

	private void DeviceView_KeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key is Key.Escape && DataContext is DeviceViewModel vm)
		{
			vm.CloseFeedback();
		}
	}

	// ReSharper disable once RedundantNameQualifier
	[System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.20.0")]
	[ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
		root = this.FindControl<Avalonia.Controls.UserControl>("root");
	}
}
