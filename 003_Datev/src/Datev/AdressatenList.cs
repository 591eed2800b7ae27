/*
 * Fetches contact details from the data service as XML and turns each one into a CtiListItem with
 * its phone numbers. Init builds a read request for the KontaktDetail collection, optionally
 * filtered to active contacts, executes it, parses the response, and sorts the result by name.
 */
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using Datev.Sdd.Data.ClientInterfaces;

namespace Datev
{
    public class AdressatenList : List<CtiListItem>
    {
        private const string contractIdentifier = "Datev.Sdd.Contract.Browse.1.2";
        private const string dataEnvironment = "Datev.DataEnvironment.Default";
        private const string elementName = "KontaktDetail";
        private const string filterExpressionEmpty = "";
        /// <summary>
        /// Keeps only entries whose Status field differs from the string "0"; the empty expression
        /// used for AllAdressaten requests everything.
        /// </summary>
        private const string filterExpressionOnlyActiveAdressaten = @"<FilterExpression>
                                                                        <ComparisonExpression operator=""NOT EQUAL TO""> 
                                                                          <LeftOperand>
                                                                            <Field name=""@Status""/>
                                                                          </LeftOperand>
                                                                          <RightOperand>
                                                                            <Literal type=""String"" value=""0""/>
                                                                          </RightOperand>
                                                                        </ComparisonExpression>
                                                                    </FilterExpression>";

        /// <summary>
        /// Appends to whatever the list already holds, so a second call adds every contact again;
        /// filter picks between the two expressions above.
        /// </summary>
        public void Init(IRequestHelper requestHelper, IRequestHandler requestHandler, AdressatenFilter filter)
        {
            string filterExpression;
            if (filter == AdressatenFilter.AllAdressaten)
            {
                filterExpression = filterExpressionEmpty;
            }
            else
            {
                filterExpression = filterExpressionOnlyActiveAdressaten;
            }

            //Request-Objekt anlegen
            Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(elementName, contractIdentifier, dataEnvironment, filterExpression);
            // The response is disposed when the block ends, after all XML has been read from it.
            using (Response response = requestHandler.Execute(request))
            {
                //Pruefung, ob der include.net ueberhaupt was zurueck geliefert hat
                if (response == null)
                {
                    throw new System.ArgumentNullException("response");
                }

                //Abfrage, ob des Response-Objekt auch Daten zurueckliefert
                if (response.HasData == true)
                {
                    //XML-Dokument aus dem Response-Object erzeugen
                    XElement xDoc = XElement.Load(response.CreateReader());
                    if (xDoc == null)
                    {
                        throw new System.Exception("XElement inst ist NULL");
                    }

                    XNamespace ns = xDoc.Name.Namespace;
                    // Entries without a non-empty ID attribute are skipped; the attribute is read
                    // without a namespace while elements use ns.
                    IEnumerable<XElement> kontaktDetails = (from el in xDoc.Descendants(ns + elementName)
                                                        where !string.IsNullOrEmpty((string)el.Attribute("ID"))
                                                        select el);

                    CtiListItem objAdressatenListItem;
                    foreach (XElement el in kontaktDetails)
                    {
                        XElement kontakt = el.Element(ns + "Kontakt");
                        // Entries lacking a Kontakt child are skipped silently rather than failing
                        // the whole load.
                        if (kontakt == null)
                        {
                            continue;
                        }
                        // A missing Langname gives the item a null Name.
                        objAdressatenListItem = new CtiListItem((string)el.Attribute("ID"), (string)kontakt.Element(ns + "Langname"));
                        if (objAdressatenListItem == null)
                        {
                            throw new System.OutOfMemoryException("Beim Anlegen eines InstitutionenListItem.");
                        }

                        // Phone numbers are read only when a Kommunikationen element exists;
                        // otherwise the item keeps an empty list.
                        XElement kommunikationen = kontakt.Element(ns + "Kommunikationen");
                        if (kommunikationen != null) objAdressatenListItem.ReadKommunikationen(kommunikationen);

                        this.Add(objAdressatenListItem);
                    }
                }
                else
                {
                    // With no data the list stays as it was, and it is still sorted below.
                    System.Console.WriteLine("Response has no data");
                }
            }
            // Sort uses CtiListItem.CompareTo, ordering contacts by name.
            this.Sort();
        }
    }
}
