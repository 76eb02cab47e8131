using RenreZo.Controller;
using System.ComponentModel;
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            DataContext = ControllerData.ReaderStatus;
            ReaderEventsList.ItemsSource = ControllerData.Logger.ReaderEvents;
        }

        /// <summary>
        /// Hides instead of closing, so the one window that ControllerData keeps can be shown again
        /// from the tray popup.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
