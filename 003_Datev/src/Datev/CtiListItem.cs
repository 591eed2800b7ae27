/*
 * Represents one contact: an ID, a display name and the telephone entries parsed from its
 * communication XML.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

namespace Datev
{
    public class CtiListItem : IComparable<CtiListItem>
    {
        private string name;
        internal string Id;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public List<Kommunikation> kommunikationen = new List<Kommunikation>();

        public CtiListItem(string _Id, string _Name)
        {
            Id = _Id;
            Name = _Name;
        }

        public override string ToString()
        {
            return Name;
        }

        public void ReadKommunikationen(XElement kommunikationen)
        {
            // Child elements are looked up in the parent's own namespace, so the XML must use one
            // namespace throughout.
            XNamespace ns = kommunikationen.Name.Namespace;

            //Nur Kommunikationen mit Medium 1 (Telefon) uebernehmen
            IEnumerable<XElement> telefonQuery = (from el in kommunikationen.Elements(ns + "Kommunikation")
                                                  where (int?)el.Element(ns + "Medium") == 1
                                                  select el);

            foreach (XElement el in telefonQuery)
            {
                Kommunikation objKommunikation = new Kommunikation();
                // A missing Nummer or Notiz element casts to null rather than throwing.
                objKommunikation.Telefonnummer = (string)el.Element(ns + "Nummer");
                objKommunikation.TelefonBemerkung = (string)el.Element(ns + "Notiz");
                // Appends, so calling this twice adds each number twice.
                this.kommunikationen.Add(objKommunikation);
            }
        }

        /// <summary>
        /// Orders by Name with culture-sensitive string comparison, a missing Name first;
        /// AdressatenList.Init relies on this when it sorts.
        /// </summary>
        public int CompareTo(CtiListItem other)
        {
            return string.Compare(Name, other.Name);
        }
    }
}
