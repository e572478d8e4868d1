//------------------------------------------------------------------------------
// Web-service proxy of the OJOTE jogviszonyV12 service, in the form a web reference generates it.
//------------------------------------------------------------------------------
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace MainProxy.OjoteService
{
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "jogviszonyV12Binding", Namespace = jogviszonyV12.Namespace)]
    public partial class jogviszonyV12 : Microsoft.Web.Services3.WebServicesClientProtocol
    {
        /// <summary>
        /// This serves both as the XML namespace of the request and response elements and as the
        /// prefix of each SOAP action, which gives actions such as
        /// "urn:ojote:jogviszonyV12/jogviszonyTAJV12".
        /// </summary>
        internal const string Namespace = "urn:ojote:jogviszonyV12";

        [SoapDocumentMethod(Namespace + "/jogviszonyTAJV12", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public jogviszonyV12Return jogviszonyTAJV12(string programAzon, string username, string taj)
        {
            // Invoke finds this method's SoapDocumentMethod attribute by the name given and sends
            // the arguments in parameter order. It writes the request through the base class,
            // which adds a wsse:Security header when a UsernameToken credential and a
            // UsernameOverTransportAssertion policy are both set. results[0] is the response's
            // "return" element.
            object[] results = this.Invoke("jogviszonyTAJV12", new object[] { programAzon, username, taj });
            return ((jogviszonyV12Return)(results[0]));
        }

        /// <summary>
        /// A C# member can't have the same name as its enclosing type, so the method is called
        /// CalljogviszonyV12. RequestElementName puts jogviszonyV12 back on the wire.
        /// </summary>
        [SoapDocumentMethod(Namespace + "/jogviszonyV12", RequestElementName = "jogviszonyV12", RequestNamespace = Namespace, ResponseElementName = "jogviszonyV12Response", ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public jogviszonyV12Return CalljogviszonyV12(string programAzon, string username, string mode, string taj, string szVezetek, string szUtonev1, string szUtonev2, string szHely, string szEv, string szHo, string szNap, string neme, string aVezetek, string aUtonev1, string aUtonev2, string date)
        {
            // The name passed here must be the C# method name, not the wire element name, or
            // Invoke can't find the attribute above.
            object[] results = this.Invoke("CalljogviszonyV12", new object[] { programAzon, username, mode, taj, szVezetek, szUtonev1, szUtonev2, szHely, szEv, szHo, szNap, neme, aVezetek, aUtonev1, aUtonev2, date });
            return ((jogviszonyV12Return)(results[0]));
        }
    }

    [XmlType(Namespace = jogviszonyV12.Namespace)]
    public partial class jogviszonyV12Return
    {
        public string hibaKod { get; set; }

        public string hibaSzoveg { get; set; }

        public string jogviszony { get; set; }
    }
}
