/*
 * Balloon content whose DataContext is a fresh SimpleReaderEventViewModel, so the XAML shows its
 * Image and Message. SetMessage changes the text after the balloon exists.
 */
using System.Windows;
using System.Windows.Controls;
using RenreZo.ValueConverters;
using RenreZo.ViewModels;
using NdefLibrary;

namespace RenreZo.SystemTrayIcon;

/// <summary>
/// Interaction logic for ScanEventBalloonControl.xaml
/// </summary>
public partial class ScanEventBalloonControl : UserControl
{
	public SimpleReaderEventViewModel ViewModel { get; private set; }

	public ScanEventBalloonControl(string message, KeytagStatusImageEnum image = KeytagStatusImageEnum.ReaderSmall)
	{
		this.InitializeComponent();

		ViewModel = new SimpleReaderEventViewModel();
		// Set after InitializeComponent so the bindings resolve against this view model.
		DataContext = ViewModel;

		ViewModel.Image = image;
		// just setting a default
		if (!string.IsNullOrEmpty(message)) {
			ViewModel.Message = message;
		} else {
			ViewModel.Message = "Reading scanned card...";
		}
	}

	public void SetMessage(string message)
	{
		ViewModel.Message = message;
	}

    
}
