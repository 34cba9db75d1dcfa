/*
 * Settings screen code-behind for what bindings do not cover. The API key and passwords come from
 * PasswordBox controls and reach ParametresViewModel on button clicks. The message template box is
 * checked on every edit. An edit that adds a non-ASCII character while Unicode sending is off, or
 * that the view model reports as overflowing, is reverted to the last accepted text.
 * _dernierTemplateValide holds that text and _correctionTemplateEnCours stops the revert from
 * re-entering the handler.
 */
using System.Windows;
using System.Windows.Controls;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.ViewModels;

namespace ControleTechniqueSMS.Views
{
    public partial class ParametresView : UserControl
    {
        private bool _correctionTemplateEnCours;
        private string _dernierTemplateValide = string.Empty;

        public ParametresView()
        {
            InitializeComponent();

            // PasswordBox.Password cannot be bound, so the key box is filled here each time a
            // ParametresViewModel becomes the data context; the accepted template is seeded at the
            // same time.
            DataContextChanged += (s, e) =>
            {
                ParametresViewModel vm = DataContext as ParametresViewModel;
                if (vm != null)
                {
                    ApiKeyBox.Password = vm.ApiKey ?? string.Empty;
                    _dernierTemplateValide = vm.TemplateMessage ?? string.Empty;
                }
            };
        }

        private void BoutonEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            ParametresViewModel vm = DataContext as ParametresViewModel;
            if (vm != null)
            {
                // The key is read from the box only at save time, so typing alone does not change
                // the view model.
                vm.EnregistrerAvecCleApi(ApiKeyBox.Password);
            }
        }

        private void TemplateMessageBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_correctionTemplateEnCours)
            {
                return;
            }

            ParametresViewModel vm = DataContext as ParametresViewModel;
            if (vm == null)
            {
                return;
            }

            if (!vm.SmsTypeUnicode && ContientCaractereUnicode(TemplateMessageBox.Text))
            {
                // Setting Text raises TextChanged again synchronously; the flag makes that nested
                // call return at once.
                _correctionTemplateEnCours = true;
                TemplateMessageBox.Text = _dernierTemplateValide;
                // Caret moved to the end so the user keeps typing after the restored text.
                TemplateMessageBox.CaretIndex = _dernierTemplateValide.Length;
                vm.TemplateMessage = _dernierTemplateValide;
                _correctionTemplateEnCours = false;
                // The warning is shown only after the flag is reset, since the text has already
                // been restored.
                MessageBox.Show(LocalizationService.Instance["MessageUnicodeRequis"], LocalizationService.Instance["TitreUnicodeRequis"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: if the view model returns 12 for the new text, 12 is passed to
            // DefinirDepassementTemplate and the text reverts; 0 accepts the text and clears the
            // overflow. Any nonzero result, not only a positive one, reverts.
            int depassement = vm.CalculerDepassementTemplate(TemplateMessageBox.Text);
            if (depassement == 0)
            {
                _dernierTemplateValide = TemplateMessageBox.Text;
                vm.DefinirDepassementTemplate(0);
                return;
            }

            // The overflow is reported before the revert and not reset afterwards, so the view
            // model keeps the amount of the rejected text.
            vm.DefinirDepassementTemplate(depassement);
            _correctionTemplateEnCours = true;
            TemplateMessageBox.Text = _dernierTemplateValide;
            TemplateMessageBox.CaretIndex = _dernierTemplateValide.Length;
            vm.TemplateMessage = _dernierTemplateValide;
            _correctionTemplateEnCours = false;
        }

        /// <summary>
        /// Any char above 127, outside ASCII, counts, so an accented letter such as é (233)
        /// triggers it, and a surrogate pair is caught by its first half.
        /// </summary>
        private static bool ContientCaractereUnicode(string texte)
        {
            if (string.IsNullOrEmpty(texte))
            {
                return false;
            }

            foreach (char c in texte)
            {
                if (c > 127)
                {
                    return true;
                }
            }

            return false;
        }

        private void BoutonMettreAJourIdentifiants_Click(object sender, RoutedEventArgs e)
        {
            ParametresViewModel vm = DataContext as ParametresViewModel;
            if (vm == null)
            {
                return;
            }

            vm.MettreAJourIdentifiants(
                MotDePasseActuelBox.Password,
                NouveauMotDePasseBox.Password,
                ConfirmerMotDePasseBox.Password);
            // All three boxes are cleared after every attempt, successful or not.
            MotDePasseActuelBox.Clear();
            NouveauMotDePasseBox.Clear();
            ConfirmerMotDePasseBox.Clear();
        }
    }
}
