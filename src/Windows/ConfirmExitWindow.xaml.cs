/*
 * Asks whether to quit: Yes shuts down the whole WPF application, and No closes only this dialog.
 */
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for ConfirmExitWindow.xaml
    /// </summary>
    public partial class ConfirmExitWindow : Window
    {
        public ConfirmExitWindow()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
