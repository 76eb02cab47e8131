/*
 * Lists the user names stored in Settings.Default.UserNames. Log in opens the address that
 * LoginController builds for the chosen name and then closes the window.
 */
using RenreZo.Controller;
using RenreZo.Properties;
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for SelectUserWindow.xaml
    /// </summary>
    public partial class SelectUserWindow : Window
    {
        private readonly LoginController _loginController;

        public SelectUserWindow(LoginController loginController)
        {
            InitializeComponent();

            _loginController = loginController;
            userNamesListBox.ItemsSource = Settings.Default.UserNames;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, SelectedItem is null and the pattern match fails, so the user
            // gets the validation message and the window stays open.
            if (userNamesListBox.SelectedItem is string userName)
            {
                System.Diagnostics.Process.Start(_loginController.GetSelectedUserURL(userName));
                Close();
            }
            else
            {
                MessageBox.Show("Please select a username then click Log in", "Validation error", MessageBoxButton.OK);
            }
        }
    }
}
