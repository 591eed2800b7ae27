/*
 * Stand-in for DATEV's data service SDK (the real one can't be had): the request and response types
 * of a read of one data object collection. A request names the collection (element) and carries a
 * filter expression; the contract and data environment are taken but not checked. Executing it
 * reads <element>.xml from the folder named by the environment variable DATEV_SDD_DATA, drops the
 * <element> entries (at any depth) that fail the filter, and answers no data when there is no file.
 *
 * The filter understood is the one DATEV's callers send:
 *   <FilterExpression><ComparisonExpression operator="NOT EQUAL TO">
 *     <LeftOperand><Field name="@Status"/></LeftOperand>
 *     <RightOperand><Literal type="String" value="0"/></RightOperand>
 *   </ComparisonExpression></FilterExpression>
 * (operator EQUAL TO or NOT EQUAL TO on an attribute "@name" of the entry); every comparison in it
 * must hold. An empty filter keeps everything.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Datev.Sdd.Data.ClientInterfaces
{
    public class Request
    {
        internal Request(string aElementName, string aFilterExpression)
        {
            ElementName = aElementName;
            FilterExpression = aFilterExpression;
        }

        internal string ElementName { get; }
        internal string FilterExpression { get; }
    }

    public class Response : IDisposable
    {
        private readonly XDocument mData;

        internal Response(XDocument aData)
        {
            mData = aData;
        }

        public bool HasData => mData != null;

        public XmlReader CreateReader() => mData.CreateReader();

        public void Dispose()
        {
        }
    }

    public interface IRequestHelper
    {
        Request CreateDataObjectCollectionAccessReadRequest(string aElementName, string aContractIdentifier, string aDataEnvironment, string aFilterExpression);
    }

    public interface IRequestHandler
    {
        Response Execute(Request aRequest);
    }

    /// <summary>Reads the collections from the folder DATEV_SDD_DATA names.</summary>
    internal class DataFolder : IRequestHelper, IRequestHandler
    {
        public Request CreateDataObjectCollectionAccessReadRequest(string aElementName, string aContractIdentifier, string aDataEnvironment, string aFilterExpression)
        {
            return new Request(aElementName, aFilterExpression);
        }

        public Response Execute(Request aRequest)
        {
            string vFolder = Environment.GetEnvironmentVariable("DATEV_SDD_DATA");
            if (string.IsNullOrEmpty(vFolder))
            {
                throw new InvalidOperationException("The DATEV data service is not reachable: DATEV_SDD_DATA names no data folder");
            }
            string vFile = Path.Combine(vFolder, aRequest.ElementName + ".xml");
            if (!File.Exists(vFile))
            {
                return new Response(null);
            }
            XDocument vData = XDocument.Load(vFile);
            if (!string.IsNullOrWhiteSpace(aRequest.FilterExpression))
            {
                var vComparisons = XElement.Parse(aRequest.FilterExpression).DescendantsAndSelf("ComparisonExpression").ToList();
                vData.Descendants().Where(e => e.Name.LocalName == aRequest.ElementName && !vComparisons.All(c => Holds(c, e))).Remove();
            }
            return new Response(vData);
        }

        private static bool Holds(XElement aComparison, XElement aEntry)
        {
            string vField = (string)aComparison.Element("LeftOperand").Element("Field").Attribute("name");
            string vLiteral = (string)aComparison.Element("RightOperand").Element("Literal").Attribute("value");
            string vValue = (string)aEntry.Attribute(vField.TrimStart('@'));
            switch ((string)aComparison.Attribute("operator"))
            {
                case "EQUAL TO": return vValue == vLiteral;
                case "NOT EQUAL TO": return vValue != vLiteral;
                default: throw new NotSupportedException("Filter operator " + (string)aComparison.Attribute("operator"));
            }
        }
    }
}
