// Replacement regional services, continued: the 59bis activity flows (acnFruitore). Each
// HSUS_RR_IN message's flow is kept with its fields; a flow without idstruttura or tipoquery is
// refused.
using System.Collections.Generic;
using System.Xml;

namespace Stubs
{
    public partial class RegionServer
    {
        /// <summary>The flows received, each as its fields (annoreferenza, idstruttura, ...).</summary>
        public List<Dictionary<string, string>> Flussi59Bis { get; } = new List<Dictionary<string, string>>();

        private string Flusso59Bis(XmlDocument request)
        {
            Dictionary<string, string> flusso = new Dictionary<string, string>();
            foreach (string campo in new[] { "annoreferenza", "idstruttura", "idprescrizione", "iderogazione", "idassistito", "tipoquery" })
                flusso[campo] = Val(request, campo) ?? "";
            if (flusso["idstruttura"] == "" || flusso["tipoquery"] == "")
                throw new Fault(500, Soap11, "Flusso 59bis non valido: idstruttura e tipoquery sono obbligatori");
            Flussi59Bis.Add(flusso);
            return Envelope(Soap11, "<ack><IdMessaggio>" + Val(request, "IdMessaggio") + "</IdMessaggio><esito>OK</esito></ack>");
        }
    }
}
