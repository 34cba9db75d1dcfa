/*
 * Checks the helpers for phone number normalization, JSON field extraction and message templating,
 * including how a filled message is shortened to fit the SMS length limits.
 */
using System;
using ControleTechniqueSMS.Services;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    /// <summary>The number and message rules that sending and scheduling rest on.</summary>
    public class ReglesTests
    {
        /// <summary>
        /// A leading 0 is replaced by the country code, and a leading 00 or + marks a number that
        /// is already international. Spaces, dashes and a + on the code are dropped. An empty code
        /// still yields 213, and too few digits, too many or none give null.
        /// </summary>
        [Theory]
        [InlineData("0550 12 34 56", "213", "213550123456")]
        [InlineData("0033 6 12 34 56 78", "213", "33612345678")]
        [InlineData("+213 550-12-34-56", "213", "213550123456")]
        [InlineData("550123456", "+213", "213550123456")]
        [InlineData("0550123456", "", "213550123456")]
        [InlineData("0550", "213", null)]
        [InlineData("0550123456789012", "213", null)]
        [InlineData("pas de numero", "213", null)]
        public void Normaliser(string numero, string indicatif, string attendu)
        {
            Assert.Equal(attendu, PhoneNumberHelper.Normaliser(numero, indicatif));
        }

        [Fact]
        public void ExtraireChamp_DesechappeChaqueSequenceUneFois()
        {
            // The JSON text holds the escapes \\, \" and \n, and each is decoded only once. So
            // \\new becomes a backslash followed by "new", not a newline.
            Assert.Equal("C:\\new\\table \"a\"\nb", JsonHelper.ExtraireChamp("{\"message\":\"C:\\\\new\\\\table \\\"a\\\"\\nb\"}", "message"));
        }

        [Fact]
        public void Appliquer_RemplitLesEmplacements()
        {
            Assert.Equal("Bonjour Karim, 12345-116-16 expire le 20/06/2027. Karim",
                MessageTemplateService.Appliquer("Bonjour {nom}, {imma} expire le {date}. {nom}", new DateTime(2027, 6, 20), "12345-116-16", "Karim", false, true));
            // With null values the known placeholders become empty, and an unknown one such as
            // {inconnu} is left as written.
            Assert.Equal("Bonjour , {inconnu} le ",
                MessageTemplateService.Appliquer("Bonjour {nom}, {inconnu} le {date}", null, null, null, false, true));
        }

        [Fact]
        public void Appliquer_RaccourcitLeNomPuisLeMessage()
        {
            string remplissage = new string('x', 140);
            // The first name goes first: the leading upper-case words are the surname.
            Assert.Equal(remplissage + " BENALI", MessageTemplateService.Appliquer(remplissage + " {nom}", null, null, "BENALI Karim Abdelkader", false, true));
            // A slash ends the name.
            Assert.Equal(remplissage + " BENALI Karim", MessageTemplateService.Appliquer(remplissage + " {nom}", null, null, "BENALI Karim/Sarl Atlas du Centre", false, true));
            // Then the name is left out.
            Assert.Equal(remplissage + " ", MessageTemplateService.Appliquer(remplissage + " {nom}", null, null, "BENALIBENALIBENALIBENALI", false, true));
            // Then the message is cut at the limit of the mode.
            string long400 = new string('x', 400);
            // With no name to shorten, the text itself is cut. The fifth argument switches the
            // limits from 160 and 306 to 70 and 134, and the sixth picks the single-part limit of
            // each pair.
            Assert.Equal(160, MessageTemplateService.Appliquer(long400, null, null, null, false, true).Length);
            Assert.Equal(306, MessageTemplateService.Appliquer(long400, null, null, null, false, false).Length);
            Assert.Equal(70, MessageTemplateService.Appliquer(long400, null, null, null, true, true).Length);
            Assert.Equal(134, MessageTemplateService.Appliquer(long400, null, null, null, true, false).Length);
        }
    }
}
