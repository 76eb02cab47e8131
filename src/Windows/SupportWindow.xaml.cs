using RenreZo.Controller;
using System.ComponentModel;
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for SupportWindow.xaml
    /// </summary>
    public partial class SupportWindow : Window
    {
        public SupportWindow()
        {
            InitializeComponent();

            DataContext = ControllerData.ReaderStatus;
        }

        /// <summary>
        /// Hides instead of closing, as MainWindow does.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
