using RenreZo.ViewModels;
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for CustomSplashScreen.xaml
    /// </summary>
    public partial class CustomSplashScreen : Window
    {
        /// <summary>
        /// Written by StartupController as each startup check runs.
        /// </summary>
        public SplashScreenStatusViewModel viewModel = new SplashScreenStatusViewModel();

        public CustomSplashScreen()
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }
}
