namespace RenreZo.Windows
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for AppAlreadyRunningWindow.xaml
    /// </summary>
    public partial class AppAlreadyRunningWindow : Window
    {
        /// <summary>
        /// This is shown for five seconds by App when a second copy starts.
        /// </summary>
        public AppAlreadyRunningWindow()
        {
            this.InitializeComponent();
        }
    }
}
