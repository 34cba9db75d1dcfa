/*
 * Password recovery dialog that shares the login view model. EnvoyerCode asks the view model to
 * send a recovery code, then shows a confirmation or the view model's MessageErreur. Modifier
 * passes the code and the new password twice to ReinitialiserMotDePasse. On success it confirms
 * with a message box and closes; on failure it shows the returned error and stays open.
 */
using System.Windows;
using ControleTechniqueSMS.ViewModels;

namespace ControleTechniqueSMS
{
    public partial class ResetPasswordWindow : Window
    {
        private readonly LoginViewModel _viewModel;

        public ResetPasswordWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void Modifier_Click(object sender, RoutedEventArgs e)
        {
            string erreur;
            if (_viewModel.ReinitialiserMotDePasse(CodeBox.Text, NouveauMotDePasseBox.Password, ConfirmationBox.Password, out erreur))
            {
                MessageBox.Show("Mot de passe modifié.", "Zenbeto Contrôle", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return;
            }

            ErreurBox.Text = erreur;
        }

        private void EnvoyerCode_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes are cleared first so a message from an earlier attempt does not sit
            // beside the new one.
            ErreurBox.Text = string.Empty;
            InfoBox.Text = string.Empty;

            if (_viewModel.EnvoyerCodeRecuperation())
            {
                InfoBox.Text = "Code envoyé par SMS. Il est valable 10 minutes.";
                return;
            }

            ErreurBox.Text = _viewModel.MessageErreur;
        }
    }
}
