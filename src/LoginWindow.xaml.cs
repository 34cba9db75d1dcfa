/*
 * Code-behind for the login dialog that binds a LoginViewModel built from the injected services.
 * It reads the password straight from the password box and hands it to the view model, both from
 * the button and from the Return key. A successful check sets DialogResult to true, which
 * App.OnStartup uses to open the main window. A failure clears the box and refocuses it for
 * another try.
 */
using System.Windows;
using System.Windows.Input;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.ViewModels;

namespace ControleTechniqueSMS
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;

        public LoginWindow(AuthService authService, SettingsService settingsService)
        {
            InitializeComponent();

            _viewModel = new LoginViewModel(authService, settingsService);
            DataContext = _viewModel;

            // Focus goes to the password when the user name box already holds text at load time,
            // otherwise to the user name.
            Loaded += (s, e) =>
            {
                if (string.IsNullOrEmpty(NomUtilisateurBox.Text))
                {
                    NomUtilisateurBox.Focus();
                }
                else
                {
                    MotDePasseBox.Focus();
                }
            };
        }

        private void BoutonConnexion_Click(object sender, RoutedEventArgs e)
        {
            TenterConnexion();
        }

        private void MotDePasseBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TenterConnexion();
            }
        }

        private void MotDePasseOublie_Click(object sender, RoutedEventArgs e)
        {
            // Passes this window's view model, so both dialogs act on the same instance.
            ResetPasswordWindow fenetre = new ResetPasswordWindow(_viewModel);
            fenetre.Owner = this;
            fenetre.ShowDialog();
        }

        private void TenterConnexion()
        {
            if (_viewModel.TenterConnexion(MotDePasseBox.Password))
            {
                // Setting DialogResult on a window shown with ShowDialog also ends the dialog, and
                // ShowDialog then returns true.
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MotDePasseBox.Clear();
                MotDePasseBox.Focus();
            }
        }
    }
}
