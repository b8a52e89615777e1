/*
 * SOAP client for the richiestaLotto operation: the caller passes a LottoRichiestaNRE and gets
 * back the service's LottoRicevutaNRE. The constructor sets a default Url, which callers may
 * replace before calling. The HTTP Basic header is added by the base class on every request. The
 * completed-event arguments keep the result array of an asynchronous call and return its first
 * element.
 */
#pragma warning disable 1591

namespace Millennium.LottiNre.NreRichiestaLottoWebReference
{
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="nreRichiestaLottoPortBinding", Namespace="http://lottorichiesta.wsdl.nre.mirsac.sanita.finanze.it")]
    public partial class nreRichiestaLottoPort : NreRichiestaLottoPortBase {

        public nreRichiestaLottoPort() {
            // This address is only a default: Url is a public property of SoapHttpClientProtocol
            // and can point elsewhere after construction.
            this.Url = "https://mirservice.sanita.finanze.it/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort";
        }

        [TraceExtension.TraceExtensionAttribute()]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("richiestaLotto", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("LottoRicevutaNRE", Namespace="http://lottoricevuta.xsd.nre.mirsac.sanita.finanze.it")]
        public LottoRicevutaNRE richiestaLotto([System.Xml.Serialization.XmlElementAttribute(Namespace="http://lottorichiesta.xsd.nre.mirsac.sanita.finanze.it")] LottoRichiestaNRE LottoRichiestaNRE) {
            // Invoke serializes the argument, sends it and returns the deserialized outputs; the
            // return value sits at index 0.
            object[] results = this.Invoke("richiestaLotto", new object[] {
                        LottoRichiestaNRE});
            return ((LottoRicevutaNRE)(results[0]));
        }
    }

    public partial class richiestaLottoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal richiestaLottoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public LottoRicevutaNRE Result {
            get {
                // Rethrows the stored exception, or reports the cancellation, before any result is
                // read.
                this.RaiseExceptionIfNecessary();
                return ((LottoRicevutaNRE)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
