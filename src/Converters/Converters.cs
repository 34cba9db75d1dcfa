using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ControleTechniqueSMS.Converters
{
    /// <summary>
    /// Inverse un booléen (vrai ↔ faux), utilisé pour griser des contrôles via IsEnabled.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object valeur, Type type, object parametre, CultureInfo culture)
        {
            // Anything that is not a bool, including null, yields true, so an unset binding leaves
            // the control enabled.
            return !(valeur is bool) || !(bool)valeur;
        }

        public object ConvertBack(object valeur, Type type, object parametre, CultureInfo culture)
        {
            // Same mapping in both directions, since inversion is its own inverse.
            return !(valeur is bool) || !(bool)valeur;
        }
    }

    /// <summary>
    /// Affiche l'élément uniquement lorsque la chaîne n'est pas vide (null ou vide → masqué).
    /// </summary>
    public class TexteVersVisibiliteConverter : IValueConverter
    {
        public object Convert(object valeur, Type type, object parametre, CultureInfo culture)
        {
            string texte = valeur as string;
            // Non-string values are treated as empty and collapse the element.
            return string.IsNullOrEmpty(texte) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object valeur, Type type, object parametre, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Affiche l'élément uniquement lorsque l'objet n'est pas nul.
    /// </summary>
    public class ObjetVersVisibiliteConverter : IValueConverter
    {
        public object Convert(object valeur, Type type, object parametre, CultureInfo culture)
        {
            // Collapsed rather than Hidden, so the element takes no layout space.
            return valeur != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object valeur, Type type, object parametre, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
