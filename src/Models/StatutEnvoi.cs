/*
 * Defines five values for where a message send stands.
 */
namespace ControleTechniqueSMS.Models
{
    public enum StatutEnvoi
    {
        EnAttente,
        Envoye,
        Echec,
        Annule,
        Programme
    }
}
