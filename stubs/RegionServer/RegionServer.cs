// Replacement for the Tornerix regional services, which can't be reached from here: an HttpListener
// on 127.0.0.1 at a free port, answering each service at the path of its default URL. Every answer
// is computed from the request and the data in dati.xml (doctors, patients, prescription types);
// what the services keep (assigned NREs, patient summaries, ...) lives in memory, readable by the
// test or the example. The code under test reaches it through its url arguments and settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs
{
    public partial class RegionServer : IDisposable
    {
        public const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        const string Regi = "http://sanita.regione.tornerix.it/regilite";

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly object sync = new object();

        public XmlDocument Dati { get; } = new XmlDocument();
        public string BaseUrl { get; }

        /// <summary>NREs assigned, by doctor, in order; an NRE sent in a prescription is in Usati.</summary>
        public Dictionary<string, List<string>> NreAssegnati { get; } = new Dictionary<string, List<string>>();
        public HashSet<string> NreUsati { get; } = new HashSet<string>();
        /// <summary>Patient summaries received, by the id the service gave them.</summary>
        public Dictionary<string, string> PatientSummary { get; } = new Dictionary<string, string>();

        public RegionServer()
        {
            using (Stream s = typeof(RegionServer).Assembly.GetManifestResourceStream("Stubs.dati.xml"))
                Dati.Load(s);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        /// <summary>The local address of a service, from its default URL's path.</summary>
        public string UrlOf(string defaultUrl)
        {
            return BaseUrl + new Uri(defaultUrl).AbsolutePath;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status = 200;
                string answer;
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.LoadXml(body);
                    lock (sync)
                        answer = Dispatch(ctx.Request.Url.AbsolutePath, ctx.Request.Headers, request);
                }
                catch (Fault f)
                {
                    status = f.Status;
                    answer = FaultEnvelope(f.EnvelopeNs, f.Message);
                }
                catch (HttpAnswer a)
                {
                    status = a.Status;
                    answer = a.Message;
                }
                catch (Exception e)
                {
                    status = 500;
                    answer = FaultEnvelope(Soap11, e.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private string Dispatch(string path, System.Collections.Specialized.NameValueCollection headers, XmlDocument request)
        {
            switch (path)
            {
                case "/aps/queryMMG": return ListaPazienti(request);
                case "/aps/hl7-dbsis-pers/services/PRPA_AR101304": return Anagrafica(request);
                case "/apsfe/wsticket": return Esenzioni(request);
                case "/InvioEventiGestioneNreMMG/v1": return Nre(request);
                case "/aps/patsum": return Patsum(request);
                case "/aps/acnFruitore": return Flusso59Bis(request);
                case "/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort": return RichiestaLotto(headers, request);
                case "/InvioEventiePrescriptionMMG/v1": return EPrescription(request);
                case "/pdav3/PDA/RFC251-EventoClinicoReqResPort_RegioneTornerixSanita/InvioEvento": return Vaccini(headers, request);
            }
            throw new Fault(404, Soap11, "Servizio non disponibile: " + path);
        }

        #region Services

        private string ListaPazienti(XmlDocument request)
        {
            XmlElement medico = Medico(Val(request, "cfMedScelto"), Soap12);
            DateTime inizio = DateTime.Parse(Val(request, "dataInizio"));
            DateTime fine = DateTime.Parse(Val(request, "dataFine"));
            bool revocati = Val(request, "statoPazienti") == "revocato";
            StringBuilder sb = new StringBuilder("<tq:RispostaQuery_MMG xmlns:tq=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/TipoQuery_MMG\">");
            sb.Append(Elem("idRichiesta", Val(request, "idRichiesta"))).Append("<pers>");
            foreach (XmlElement p in Pazienti().Where(p => p.GetAttribute("medico") == medico.GetAttribute("cf")))
            {
                string revoca = p.GetAttribute("dataRevoca");
                if (revocati != (revoca != "")) continue;
                if (DateTime.Parse(p.GetAttribute("dataScelta")) < inizio) continue;
                if (revoca != "" && DateTime.Parse(revoca) > fine) continue;
                sb.Append("<paziente>").Append(Elem("cf", p.GetAttribute("cf"))).Append(Elem("idRegionale", p.GetAttribute("internoId")))
                  .Append(Elem("cognome", p.GetAttribute("cognome"))).Append(Elem("nome", p.GetAttribute("nome")))
                  .Append(Elem("dataScelta", p.GetAttribute("dataScelta"))).Append(Elem("dataRevoca", revoca)).Append("</paziente>");
            }
            return Envelope(Soap12, sb.Append("</pers></tq:RispostaQuery_MMG>").ToString());
        }

        private string Anagrafica(XmlDocument request)
        {
            XmlElement persona;
            string id = Attr(request, "patientIdentifier", "extension");
            if (id != null)
                persona = Persone().FirstOrDefault(p => p.GetAttribute("internoId") == id);
            else
            {
                string cf = Attr(request, "livingSubjectId", "extension");
                string sesso = Attr(request, "livingSubjectAdministrativeGender", "code");
                persona = Persone().FirstOrDefault(p => p.GetAttribute("cf") == cf && (string.IsNullOrEmpty(sesso) || p.GetAttribute("sesso") == sesso));
            }
            if (persona == null)
                return FaultEnvelope(Soap12, "Nessuna persona trovata");
            StringBuilder sb = new StringBuilder("<ws:getAnagraficaPazienteResponse xmlns:ws=\"ws.tcen.dedalus.eu\" InternoId=\"" + persona.GetAttribute("internoId") + "\">");
            foreach (string a in new[] { "cf", "cognome", "nome", "sesso", "dataNascita" })
                sb.Append(Elem(a, persona.GetAttribute(a)));
            return sb.Append("</ws:getAnagraficaPazienteResponse>").ToString();
        }

        private string Esenzioni(XmlDocument request)
        {
            XmlElement p = Paziente(Val(request, "codiceFiscale"), Soap11);
            StringBuilder sb = new StringBuilder("<esenzioni:EsenzioniRisposta xmlns:esenzioni=\"http://www.e.tornerix.it/apsfe/schema/Esenzioni\">");
            sb.Append("<esenzioni:IdRichiesta>" + Val(request, "IdRichiesta") + "</esenzioni:IdRichiesta>");
            sb.Append("<esenzioni:codiceFiscale>" + p.GetAttribute("cf") + "</esenzioni:codiceFiscale>");
            foreach (XmlElement e in p.SelectNodes("esenzione"))
                sb.Append("<esenzioni:Esenzione codice=\"" + e.GetAttribute("codice") + "\" dataInizio=\"" + e.GetAttribute("dataInizio") + "\" dataFine=\"" + e.GetAttribute("dataFine") + "\">" + Escape(e.GetAttribute("descrizione")) + "</esenzioni:Esenzione>");
            return Envelope(Soap11, sb.Append("</esenzioni:EsenzioniRisposta>").ToString());
        }

        private string Nre(XmlDocument request)
        {
            XmlElement medico = Medico(Val(request, "codicecomponentemedicocf"), Soap11);
            string cf = medico.GetAttribute("cf");
            if (!NreAssegnati.ContainsKey(cf)) NreAssegnati[cf] = new List<string>();
            List<string> nres = NreAssegnati[cf];
            string tipoMessaggio = Val(request, "tipomessaggio");
            if (tipoMessaggio == "VisualizzaNumeriRicetta")
                return Envelope(Soap11, string.Concat(nres.Where(n => !NreUsati.Contains(n)).Select(n => "<regi:invioEventiSmmgRispostaItem xmlns:regi=\"" + Regi + "\">" + n + "</regi:invioEventiSmmgRispostaItem>")));
            if (tipoMessaggio != "AssegnaNumeriRicetta")
                throw new Fault(500, Soap11, "Tipo messaggio non gestito: " + tipoMessaggio);
            string tipo = Val(request, "tipergettaassegnata");
            XmlElement tipoRicetta = Dati.SelectNodes("/dati/tipoRicetta").Cast<XmlElement>().FirstOrDefault(t => t.GetAttribute("codice") == tipo);
            if (tipoRicetta == null)
                throw new Fault(500, Soap11, "Tipo ricetta non gestito: " + tipo);
            string cifra = tipoRicetta.GetAttribute("cifra");
            // Region, grouping and type make six characters; a type-4 pack takes five, any other four.
            string pacchetto = medico.GetAttribute("pacchetto").PadLeft(cifra == "4" ? 5 : 4, '0');
            string prefisso = Dati.DocumentElement.GetAttribute("regione") + medico.GetAttribute("raggruppamento") + cifra + pacchetto;
            string nre = prefisso + (nres.Count(n => n.StartsWith(prefisso)) + 1).ToString().PadLeft(15 - prefisso.Length, '0');
            nres.Add(nre);
            return Envelope(Soap11, "<regi:invioEventiSmmgRispostaItem xmlns:regi=\"" + Regi + "\">" + nre + "</regi:invioEventiSmmgRispostaItem>");
        }

        private string Patsum(XmlDocument request)
        {
            XmlNode summary = request.SelectSingleNode("//*[local-name()='patientSummary']");
            if (summary == null || summary.InnerXml.Trim() == "")
                throw new Fault(500, Soap12, "Patient summary vuoto");
            string id = "PS" + (PatientSummary.Count + 1).ToString("000000");
            PatientSummary[id] = summary.InnerXml.Trim();
            return Envelope(Soap12, "<ack><idRichiesta>" + Val(request, "idRichiesta") + "</idRichiesta><idDocumento>" + id + "</idDocumento><esito>OK</esito></ack>");
        }

        private string Vaccini(System.Collections.Specialized.NameValueCollection headers, XmlDocument request)
        {
            if (headers["portCode"] != "RFC251_RicercaLibrettoVaccinale")
                throw new Fault(500, Soap11, "portCode non valido: " + headers["portCode"]);
            XmlElement p = Paziente(Val(request, "CodiceFiscale"), Soap11);
            StringBuilder sb = new StringBuilder("<ns1:Ricerca_Libretto_vaccinale_Resp xmlns:ns1=\"http://service.vaccini.soluzionetornerix.it\">");
            sb.Append("<ns1:IdMessaggio>" + Val(request, "IdMessaggio") + "</ns1:IdMessaggio><ns1:CodiceFiscale>" + p.GetAttribute("cf") + "</ns1:CodiceFiscale>");
            foreach (XmlElement v in p.SelectNodes("vaccinazione"))
                sb.Append("<ns1:Vaccinazione><ns1:Data>" + v.GetAttribute("data") + "</ns1:Data><ns1:Codice>" + v.GetAttribute("codice") + "</ns1:Codice><ns1:Descrizione>" + Escape(v.GetAttribute("descrizione")) + "</ns1:Descrizione><ns1:Dose>" + v.GetAttribute("dose") + "</ns1:Dose></ns1:Vaccinazione>");
            return Envelope(Soap11, sb.Append("</ns1:Ricerca_Libretto_vaccinale_Resp>").ToString());
        }

        #endregion

        #region Data and XML helpers

        private IEnumerable<XmlElement> Pazienti()
        {
            return Dati.SelectNodes("/dati/paziente").Cast<XmlElement>();
        }

        private IEnumerable<XmlElement> Persone()
        {
            return Dati.SelectNodes("/dati/paziente|/dati/medico").Cast<XmlElement>();
        }

        private XmlElement Medico(string cf, string envelopeNs)
        {
            XmlElement m = Dati.SelectNodes("/dati/medico").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("cf") == cf);
            if (m == null) throw new Fault(500, envelopeNs, "Medico non riconosciuto: " + cf);
            return m;
        }

        private XmlElement Paziente(string cf, string envelopeNs)
        {
            XmlElement p = Pazienti().FirstOrDefault(e => e.GetAttribute("cf") == cf);
            if (p == null) throw new Fault(500, envelopeNs, "Assistito non trovato: " + cf);
            return p;
        }

        private static string Val(XmlNode node, string localName)
        {
            XmlNode n = node.SelectSingleNode(".//*[local-name()='" + localName + "']");
            return n == null ? null : n.InnerText.Trim();
        }

        private static string Attr(XmlNode node, string parent, string attribute)
        {
            XmlElement n = node.SelectSingleNode(".//*[local-name()='" + parent + "']/*[local-name()='value']") as XmlElement;
            return n == null ? null : n.GetAttribute(attribute);
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        private static string Elem(string name, string text)
        {
            return "<" + name + ">" + Escape(text) + "</" + name + ">";
        }

        private static string Envelope(string ns, string body)
        {
            return "<soap:Envelope xmlns:soap=\"" + ns + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        private static string FaultEnvelope(string ns, string text)
        {
            string fault = ns == Soap12
                ? "<soap:Fault><soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code><soap:Reason><soap:Text xml:lang=\"it\">" + Escape(text) + "</soap:Text></soap:Reason></soap:Fault>"
                : "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + Escape(text) + "</faultstring></soap:Fault>";
            return Envelope(ns, fault);
        }

        /// <summary>An answer with an error status whose body is given whole.</summary>
        private class HttpAnswer : Exception
        {
            public HttpAnswer(int status, string body) : base(body)
            {
                Status = status;
            }

            public int Status { get; }
        }

        private class Fault : Exception
        {
            public Fault(int status, string envelopeNs, string message) : base(message)
            {
                Status = status;
                EnvelopeNs = envelopeNs;
            }

            public int Status { get; }
            public string EnvelopeNs { get; }
        }

        #endregion
    }
}
