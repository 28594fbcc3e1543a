/*
 * Switches the shell's flyout between collapsible and locked by available width, and re-checks the
 * width on every size change once the shell is loaded.
 */
using Microsoft.Maui.Controls;

namespace BrineRex;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
		SetFlyoutBehaviorBasedOnScreenSize();

		Loaded += OnLoaded;
	}

	/// <summary>
	/// Subscription waits for Loaded because the parent window may not exist yet in the
	/// constructor.
	/// </summary>
	private void OnLoaded(object sender, EventArgs e)
	{
		// Subscribe to window size changes after control is loaded
		var window = GetParentWindow();
		if (window is not null)
		{
			window.SizeChanged += OnSizeChanged;
		}
		else
		{
			// Fallback: listen to shell size changes if window is not available yet
			SizeChanged += OnSizeChanged;
		}
	}

	private void OnSizeChanged(object sender, EventArgs e)
	{
		SetFlyoutBehaviorBasedOnScreenSize();
	}

	private void SetFlyoutBehaviorBasedOnScreenSize()
	{
		double width;

		// Try to get the window size first (more accurate for window resizing)
		var window = GetParentWindow();
		if (window is not null)
		{
			width = window.Width;
		}
		else
		{
			// Fallback to device display size
			DisplayInfo displayInfo = DeviceDisplay.Current.MainDisplayInfo;
			// Dividing pixels by density gives device-independent units. For example, 1920 px at
			// density 1.5 gives 1280, which results in Locked.
			width = displayInfo.Width / displayInfo.Density;
		}

		// Widths below 768 units collapse the flyout, and wider layouts keep it permanently open.
		FlyoutBehavior = width < 768
			? FlyoutBehavior.Flyout
			: FlyoutBehavior.Locked;
	}
}
