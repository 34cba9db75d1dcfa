/*
 * Runs the server clock, update and connectivity services against a stub started inside each using
 * block. Each service is then called again after the stub is disposed, to check the offline
 * result. The stub's third argument is the text served to the update check.
 */
using System;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.Stubs;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    /// <summary>The server clock, the update check and the connectivity test.</summary>
    public class ServeurZenbetoTests
    {
        [Fact]
        public void ObtenirDateAlgerie_EstLaDateDuServeurPlusUneHeure()
        {
            HeureServeurService service = new HeureServeurService();
            using (PasserelleZenbeto passerelle = new PasserelleZenbeto("cle", 0, "2.5.1"))
            {
                passerelle.Demarrer();
                DateTime? date = service.ObtenirDateAlgerie();

                Assert.True(date.HasValue);
                // The result must lie within five seconds of UTC plus one hour; once the stub is
                // gone, the call gives null instead of throwing.
                Assert.InRange((date.Value - DateTime.UtcNow.AddHours(1)).TotalSeconds, -5, 5);
            }
            Assert.Null(service.ObtenirDateAlgerie());
        }

        [Fact]
        public void ObtenirVersionDisponible_LitLeNumeroDeVersion()
        {
            using (PasserelleZenbeto passerelle = new PasserelleZenbeto("cle", 0, "version=2.6.0\n"))
            {
                passerelle.Demarrer();
                // "version=2.6.0" followed by a newline parses to 2.6.0, while a body with no
                // version in that form gives null.
                Assert.Equal(new Version(2, 6, 0), new VersionService().ObtenirVersionDisponible());
            }
            using (PasserelleZenbeto passerelle = new PasserelleZenbeto("cle", 0, "maintenance"))
            {
                passerelle.Demarrer();
                Assert.Null(new VersionService().ObtenirVersionDisponible());
            }
        }

        [Fact]
        public void TesterConnexionSynchrone_SelonQueLesHotesRepondent()
        {
            using (PasserelleZenbeto passerelle = new PasserelleZenbeto("cle", 0, "2.5.1"))
            {
                passerelle.Demarrer();
                // The shared instance reports true while the stub answers and false once it has
                // been disposed.
                Assert.True(ConnectiviteService.Instance.TesterConnexionSynchrone());
            }
            Assert.False(ConnectiviteService.Instance.TesterConnexionSynchrone());
        }
    }
}
