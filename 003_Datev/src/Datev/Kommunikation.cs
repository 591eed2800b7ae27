/*
 * Holds one telephone number and its note for a contact.
 */
using Datev.Sdd.Data.ClientPlugIn;

namespace Datev
{
    public class Kommunikation
    {
        public string Telefonnummer;
        public string TelefonBemerkung;

        public Kommunikation()
        {
        }
    }
}
