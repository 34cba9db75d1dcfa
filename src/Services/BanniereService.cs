using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Service d'affichage de la banniere publicitaire de la fenetre principale.
    /// Telecharge l'image depuis le serveur Zenbeto ; un echec de telechargement
    /// ou un format non reconnu retourne <c>null</c> sans afficher d'erreur.
    /// </summary>
    public class BanniereService
    {
        private const string UrlBanniere = "https://zenbeto.example/logiciel/ofiliscontrole/pub/bannerofiliscontrole.png";
        private const int TimeoutMs = 8000;

        /// <summary>
        /// Telecharge l'image de banniere et retourne un <see cref="BitmapImage"/>
        /// gele (<c>Freeze</c>) afin de pouvoir etre utilisee depuis un autre
        /// thread. Retourne <c>null</c> si le telechargement a echoue ou
        /// que l'image n'a pas pu etre decodee.
        /// </summary>
        public BitmapImage Telecharger()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UrlBanniere);
                request.Method = "GET";
                // Timeout bounds GetResponse and ReadWriteTimeout bounds each Read in the copy
                // loop, 8 s each.
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                request.KeepAlive = false;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream flux = response.GetResponseStream())
                {
                    if (flux == null)
                    {
                        return null;
                    }

                    // The body is copied into a MemoryStream rewound to 0, so the decoder reads
                    // the whole image from the start.
                    var memoire = new MemoryStream();
                    byte[] tampon = new byte[8192];
                    int lu;
                    while ((lu = flux.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        memoire.Write(tampon, 0, lu);
                    }
                    memoire.Position = 0;

                    // OnLoad : l'image est entierement decodee pendant EndInit.
                    var image = new BitmapImage();
                    image.BeginInit();
                    // With OnLoad the image no longer needs the stream after EndInit, which lets
                    // Freeze succeed. A frozen image can be handed to the UI thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = memoire;
                    image.EndInit();
                    image.Freeze();

                    return image;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
