// Replacement regional services, continued: the ePrescription service. RCMR_IN000002UV02 carries a
// CDA (base64, in a MIME part): it is kept under its NRE, which the NRE service must have assigned
// and which must not be in use already. RCMR_IN000023UV02 cancels the prescription whose NRE is its
// parentDocument id. Refusals come back as HTTP 500 with v3:acknowledgementDetail typeCode="E".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Stubs
{
    public partial class RegionServer
    {
        const string Hl7 = "urn:hl7-org:v3";

        /// <summary>The prescriptions received and not cancelled: their CDA, by NRE.</summary>
        public Dictionary<string, XmlDocument> Prescrizioni { get; } = new Dictionary<string, XmlDocument>();

        private string EPrescription(XmlDocument request)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
            ns.AddNamespace("v3", Hl7);
            XmlNode annullamento = request.SelectSingleNode("//v3:RCMR_IN000023UV02//v3:parentDocument/v3:id", ns);
            if (annullamento != null)
            {
                string daAnnullare = ((XmlElement)annullamento).GetAttribute("extension");
                if (!Prescrizioni.Remove(daAnnullare))
                    return Rifiuto("E005", "Prescrizione da annullare non trovata: " + daAnnullare);
                NreUsati.Remove(daAnnullare);
                return Accettazione(daAnnullare);
            }

            XmlDocument cda = new XmlDocument();
            string cf = null, nre = null;
            try
            {
                string mime = request.SelectSingleNode("//v3:RCMR_IN000002UV02//v3:clinicalDocument/v3:text", ns).InnerText.Replace("\r\n", "\n");
                string parte = mime.Split(new[] { "--HL7-CDA-boundary" }, StringSplitOptions.None)[1];
                cda.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(parte.Substring(parte.IndexOf("\n\n")))));
                ns = new XmlNamespaceManager(cda.NameTable);
                ns.AddNamespace("v3", Hl7);
                cf = Attribute(cda, "/v3:ClinicalDocument/v3:recordTarget/v3:patientRole/v3:id[@root='2.16.840.1.113883.2.9.4.3.2']", ns);
                nre = Attribute(cda, "/v3:ClinicalDocument/v3:inFulfillmentOf/v3:order/v3:id[@root='2.16.840.1.113883.2.9.4.3.8']", ns);
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(cf))
                return Rifiuto("E001", "CDA ePrescription non valido: paziente non indicato");
            if (!NreAssegnati.Values.Any(l => l.Contains(nre)))
                return Rifiuto("E006", "Impossibile recuperare informazioni su NRE " + nre);
            if (Prescrizioni.ContainsKey(nre))
                return Rifiuto("E002", "NRE " + nre + " gia' utilizzato da una prescrizione non annullata");
            Prescrizioni[nre] = cda;
            NreUsati.Add(nre);
            return Accettazione(nre);
        }

        private static string Attribute(XmlDocument doc, string xpath, XmlNamespaceManager ns)
        {
            return (doc.SelectSingleNode(xpath, ns) as XmlElement)?.GetAttribute("extension");
        }

        private static string Accettazione(string nre)
        {
            return AckEnvelope("AA", "<v3:targetMessage><v3:id root=\"2.16.840.1.113883.2.9.4.3.8\" extension=\"" + Escape(nre) + "\"/></v3:targetMessage>");
        }

        private static string Rifiuto(string codice, string testo)
        {
            throw new HttpAnswer(500, AckEnvelope("AE", "<v3:acknowledgementDetail typeCode=\"E\"><v3:code code=\"" + codice + "\"/><v3:text>" + Escape(testo) + "</v3:text></v3:acknowledgementDetail>"));
        }

        private static string AckEnvelope(string typeCode, string content)
        {
            return "<env:Envelope xmlns:env=\"" + Soap11 + "\"><env:Body><v3:MCCI_IN000002UV01 xmlns:v3=\"" + Hl7 + "\"><v3:acknowledgement typeCode=\"" + typeCode + "\">" + content + "</v3:acknowledgement></v3:MCCI_IN000002UV01></env:Body></env:Envelope>";
        }
    }
}
