using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public partial class DeviceView : UserControl
{
	public DeviceView()
	{
		InitializeComponent();
	}

	private DeviceViewModel? _viewModel;

	// The feedback panel takes its own view model from DI; the Device tab tells it which glove.
	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		if (_viewModel != null)
		{
			_viewModel.FeedbackOpened -= OnFeedbackOpened;
			_viewModel.FeedbackClosed -= FeedbackPanel.Clear;
		}
		_viewModel = DataContext as DeviceViewModel;
		if (_viewModel != null)
		{
			_viewModel.FeedbackOpened += OnFeedbackOpened;
			_viewModel.FeedbackClosed += FeedbackPanel.Clear;
		}
	}

	private void OnFeedbackOpened(GloveDevice device, HandSide side)
	{
		FeedbackPanel.Initialize(device, side);
		// Esc closes the panel, so the view takes the keyboard focus.
		Focus();
	}

	private void DeviceView_KeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key is Key.Escape && DataContext is DeviceViewModel vm)
		{
			vm.CloseFeedback();
		}
	}
}
