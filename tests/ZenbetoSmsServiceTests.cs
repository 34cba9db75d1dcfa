/*
 * Sends SMS through the gateway client against a stub that records what it receives and starts
 * each test with three credits. One test checks that a message arrives unchanged with its id. The
 * other checks, for each kind of refusal, which error text the caller gets back in the result.
 */
using System;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.Stubs;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class ZenbetoSmsServiceTests : IDisposable
    {
        private const string Cle = "cle-test";
        private readonly PasserelleZenbeto _passerelle = new PasserelleZenbeto(Cle, 3, "2.5.1");

        public ZenbetoSmsServiceTests()
        {
            _passerelle.Demarrer();
        }

        public void Dispose()
        {
            _passerelle.Dispose();
        }

        [Fact]
        public void Envoyer_DelivreLeSmsEtRendSonId()
        {
            // The text holds quotes, a newline and accented letters, so the exact match below
            // shows that the request body carries them through intact.
            ResultatEnvoiSms resultat = new ZenbetoSmsService().Envoyer(Cle, "213550123456", "Bonjour \"Karim\",\nà bientôt", "unicode");

            Assert.True(resultat.Succes, resultat.MessageErreur);
            SmsRecu recu = Assert.Single(_passerelle.Recus);
            Assert.Equal(recu.Id, resultat.MessageId);
            Assert.Equal("213550123456", recu.Numero);
            Assert.Equal("Bonjour \"Karim\",\nà bientôt", recu.Message);
            Assert.Equal("unicode", recu.TypeSms);
            // An immediate send carries no planned time, unlike the scheduling call.
            Assert.Null(recu.ProgrammeA);
        }

        [Fact]
        public void Envoyer_RendLaRaisonDuRefus()
        {
            ZenbetoSmsService service = new ZenbetoSmsService();

            // An empty key is reported with a French configuration message, unlike the gateway's
            // own English errors below.
            Assert.Equal("Cle API Zenbeto non configuree (module Parametres).", service.Envoyer("", "213550123456", "x", "plain").MessageErreur);

            ResultatEnvoiSms mauvaiseCle = service.Envoyer("autre-cle", "213550123456", "x", "plain");
            Assert.False(mauvaiseCle.Succes);
            Assert.Equal("Unauthenticated: invalid API key.", mauvaiseCle.MessageErreur);

            ResultatEnvoiSms numeroRejete = service.Envoyer(Cle, "2135", "x", "plain");
            Assert.False(numeroRejete.Succes);
            // A rejected field gives the gateway's validation text followed by its JSON error
            // object, keyed by the path of the offending field.
            Assert.StartsWith("The given data was invalid. {", numeroRejete.MessageErreur);
            Assert.Contains("\"contact.0.number\"", numeroRejete.MessageErreur);

            // Three credits: the fourth SMS is refused.
            for (int i = 0; i < 3; i++)
            {
                // None of the three refusals above used a credit: all three of these sends
                // succeed, and only the fourth is refused.
                Assert.True(service.Envoyer(Cle, "213550123456", "x", "plain").Succes);
            }
            Assert.Equal("Votre crédit SMS est insuffisant.", service.Envoyer(Cle, "213550123456", "x", "plain").MessageErreur);

            // The connection fails while the request body is written, before any answer.
            _passerelle.Arreter();
            // After Arreter the failure comes back in MessageErreur with the prefix below instead
            // of being thrown.
            ResultatEnvoiSms horsLigne = service.Envoyer(Cle, "213550123456", "x", "plain");
            Assert.False(horsLigne.Succes);
            Assert.StartsWith("Erreur lors de l'envoi : ", horsLigne.MessageErreur);
        }
    }
}
