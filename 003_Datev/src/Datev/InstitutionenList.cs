/*
 * Fills the list from a data request with one CtiListItem for each TELEFONIE element that has a
 * non-empty ID attribute, reading its Name and any Kommunikationen child, then sorts the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Datev.Sdd.Data.ClientInterfaces;
using Datev.Sdd.Data.ClientPlugIn;

namespace Datev
{
    public class InstitutionenList : List<CtiListItem>
	{
		private const string contractIdentifierInst = "Datev.Inst.Contract.1.0";
		private const string dataEnvironment = "Datev.DataEnvironment.Default";
		private const string elementNameInstTelefonie = "TELEFONIE";

		public InstitutionenList()
		{
		}

		/// <summary>
		/// Items are appended without clearing the list first, so a second call adds duplicates.
		/// Sort runs even when the response has no data.
		/// </summary>
		internal void Init()
		{
			IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
			IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
			Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(elementNameInstTelefonie, contractIdentifierInst, dataEnvironment, string.Empty);

			using (Response response = requestHandler.Execute(request))
			{
				if (response == null)
				{
					throw new System.ArgumentNullException("response");
				}

				if (response.HasData)
				{
					CtiListItem instTelItem;

					XElement kommunikationenElement;

					XElement element = XElement.Load(response.CreateReader());
					if (element == null)
					{
						throw new System.Exception("XElement inst ist NULL");
					}
					// Every lookup uses the root element's namespace, so child elements in another
					// namespace are not matched.
					XNamespace space = element.Name.Namespace;

					// Alle <TELEFONIE> ELemente finden, die ein ID-Attibut haben
					IEnumerable<XElement> telefonieElements = from el in element.Descendants(space + elementNameInstTelefonie) where !string.IsNullOrEmpty((string)el.Attribute("ID")) select el;

					foreach (XElement tel in telefonieElements)
					{
						// A missing Name element gives a null name through the string cast.
						instTelItem = new CtiListItem((string)tel.Attribute("ID"), (string)tel.Element(space + "Name"));

						if (instTelItem == null)
						{
							throw new System.OutOfMemoryException("Beim Anlegen eines InstitutionenListItem.");
						}

						//Alle Kommunikation-ELemente
						kommunikationenElement = tel.Element(space + "Kommunikationen");
						if (kommunikationenElement != null)
							instTelItem.ReadKommunikationen(kommunikationenElement);

						Add(instTelItem);
					}
				}
				else
				{
					System.Console.WriteLine("Response has no data");
				}
			}

			// List.Sort uses the default comparer, so CtiListItem must be comparable or Sort
			// throws InvalidOperationException.
			Sort();
		}

	}

	}
