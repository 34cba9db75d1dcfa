using System;
using System.Windows;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Applique un thème visuel global (clair ou sombre) en remplaçant le
    /// dictionnaire de ressources correspondant. Les couleurs des éléments de
    /// l'interface utilisent des <c>DynamicResource</c>, de sorte
    /// que le changement se répercute immédiatement sur la fenêtre ouverte.
    /// </summary>
    public static class ThemeService
    {
        private const string UriClair = "Themes/LightTheme.xaml";
        private const string UriSombre = "Themes/DarkTheme.xaml";

        /// <summary>
        /// Holds "sombre" until the first AppliquerTheme call. After that it reflects the last
        /// theme requested.
        /// </summary>
        private static string _themeActuel = "sombre";

        /// <summary>Thème actuellement appliqué : "clair" ou "sombre".</summary>
        public static string ThemeActuel
        {
            get { return _themeActuel; }
        }

        /// <summary>
        /// Applique le thème indiqué ("clair" ou "sombre"). Toute valeur inconnue
        /// retombe sur le thème clair.
        /// </summary>
        public static void AppliquerTheme(string theme)
        {
            // Null and any other spelling, including "Sombre", fall back to "clair".
            if (theme != "sombre")
            {
                theme = "clair";
            }

            _themeActuel = theme;

            string uri = theme == "sombre" ? UriSombre : UriClair;
            var dictionnaire = new ResourceDictionary();
            dictionnaire.Source = new Uri(uri, UriKind.Relative);

            // Needs a running Application, and must be called on its UI thread because resource
            // dictionaries belong to that dispatcher.
            ResourceDictionary ressourcesApp = Application.Current.Resources;

            // On retire le précédent dictionnaire de thème s'il est présent.
            ResourceDictionary enlever = null;
            foreach (ResourceDictionary dico in ressourcesApp.MergedDictionaries)
            {
                if (dico.Source != null)
                {
                    string source = dico.Source.OriginalString;
                    // Matching uses the exact relative string. A theme merged under another URI
                    // form is not recognised and stays merged.
                    if (source == UriClair || source == UriSombre)
                    {
                        enlever = dico;
                        break;
                    }
                }
            }
            // Removal happens after the loop because the collection cannot change during
            // enumeration. Only the first theme dictionary found is removed.
            if (enlever != null)
            {
                ressourcesApp.MergedDictionaries.Remove(enlever);
            }

            // Added last, so its keys take precedence over earlier merged dictionaries.
            ressourcesApp.MergedDictionaries.Add(dictionnaire);
        }
    }
}
