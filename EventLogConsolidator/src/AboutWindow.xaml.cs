/*
 * About dialog that shows the running assembly's version, opens a product web page when the image
 * is clicked, and closes on any other left click in the window. When the software-graphics setting
 * is on, it switches its own rendering to software after loading.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;

namespace EventLogConsolidator
{
	/// <summary>
	/// Interaction logic for AboutWindow.xaml
	/// </summary>
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			txrVersion.Text = GetType().Assembly.GetName().Version.ToString();
		}

		private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Process.Start("http://www.vendor.example/products/");
			}
			catch (Exception) { }

			// suppress click to close the form
			e.Handled = true;
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (Settings.SoftwareGraphicsOverride)
			{
				// FromVisual finds a source only once the window has a handle, so this switch runs
				// on Loaded rather than in the constructor.
				var hWndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
				var hWndTarget = hWndSource.CompositionTarget;
				hWndTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
			}
		}
	}
}
