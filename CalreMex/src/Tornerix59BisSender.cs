/*
 * Sends 59-bis flows to the Tornerix service for a list of patients, one web-service call per
 * visit, admission or PPIP record. send stores the user and the IMillewin handle in fields that
 * the helpers read, so the helpers only work after send has set them. It looks up the structure id
 * once from the doctor's tax code. For each patient it then gets the patient id, builds a small
 * XML flow for each record with getTemplate59Bis and posts it through invia59Bis. Patient ids come
 * from Millewin first and otherwise from an anagraphic web-service lookup; endpoint URLs come from
 * Millewin options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LACN;
using Microsoft.Win32;
using Millennium.Millewin.Contract;
using Millennium.Tornerix;
using Beans;
using System.Xml;

using DAO_BASE;


namespace CalreMex
{
    public class Tornerix59BisSender : I59BisSender
    {
        /// <summary>
        /// Created once in the constructor and reused for every lookup and every send made by this
        /// instance.
        /// </summary>
        private TornerixManager tornerixManager;
        /// <summary>
        /// Set on each send call and read by invia59Bis and the patient lookup; null until send has
        /// run.
        /// </summary>
        private User user;
        /// <summary>
        /// Set on each send call and read by getUrl and the patient lookup; calling those helpers
        /// before send would dereference null.
        /// </summary>
        private IMillewin millewin;

        public Tornerix59BisSender()
        {
            Logger.init(Logger._geters.PAGE_LC, false);
            tornerixManager = new TornerixManager();
        }


        public void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin)
        {

            user = User;
            millewin = Millewin;

            // The doctor's tax code is passed as both the requester and the person looked up, so
            // the InternoId returned is the doctor's own and becomes idstruttura in every flow.
            string idStruttura = getIdPrestatorePaziente(user.CodiceFiscale, user.CodiceFiscale);

            // A SOAP fault answer yields null, which stops the whole send before any flow has gone
            // out.
            if (string.IsNullOrEmpty(idStruttura))
            {
                throw new Exception("In fase di invio il sistema non è riuscito a recuperare il codice struttura.");
            }

            foreach (Assistito59Bis a in assistiti)
            {
                // May be null when the patient has no id in Millewin and no tax code, or when the
                // lookup faults; a null id is concatenated as empty text in the idassistito
                // element.
                string idPrestatore = getIdPrestatorePaziente(a);

                foreach (Visita visita in a.Visite)
                {
                    string xmlFlusso = null;
                    string tipoQuery = null;
                    // The prescription id is the decimal count of 100 ns ticks of the record's
                    // date, so two records with the identical date and time get the same id.
                    string idVisitaRicovero = Convert.ToString(visita.DataEffettuazione.Ticks);

                    // VisiteSpecialistiche and Oss both map to the Amb query type. A Tipologia not
                    // listed here leaves xmlFlusso null.
                    switch (visita.Tipologia)
                    {
                        case Tipologia.PrelievoLabAnalisi:
                            tipoQuery = TornerixQueryTipologia.Prelievo.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                        case Tipologia.PsRiacutizzazioniPs:
                            tipoQuery = TornerixQueryTipologia.Ps.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                        case Tipologia.RadiologiaRx:
                            tipoQuery = TornerixQueryTipologia.AmbRadiologica.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                        case Tipologia.UltrasuoniEco:
                            tipoQuery = TornerixQueryTipologia.AmbVisiva.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                        case Tipologia.VisiteSpecialistiche:
                            tipoQuery = TornerixQueryTipologia.Amb.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                        case Tipologia.Oss:
                            tipoQuery = TornerixQueryTipologia.Amb.ToString();
                            xmlFlusso = getTemplate59Bis(visita.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                            break;

                    }

                    // Reached for every visit, including one whose Tipologia matched no case, in
                    // which case null is passed on.
                    invia59Bis(xmlFlusso);

                }

                // Admissions take no type from the record; every one is sent with the Ricovero
                // query type.
                foreach (Ricovero ricovero in a.Ricoveri)
                {
                    string xmlFlusso = null;
                    string tipoQuery = null;
                    string idVisitaRicovero = Convert.ToString(ricovero.DataEffettuazione.Ticks);
                    tipoQuery = TornerixQueryTipologia.Ricovero.ToString();

                    xmlFlusso = getTemplate59Bis(ricovero.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                    invia59Bis(xmlFlusso);

                }

                foreach (PPIP ppip in a.Ppips)
                {
                    string xmlFlusso = null;
                    string tipoQuery = null;
                    string idVisitaRicovero = Convert.ToString(ppip.DataEffettuazione.Ticks);
                    // Null for a code that is not one of the known model names, and such a PPIP is
                    // skipped without sending anything.
                    string idModello = getTipoModelloPpip(ppip.Codice);

                    if (string.IsNullOrEmpty(idModello) == false)
                    {
                        // The query type is the Ppip name, an underscore, the model name and a
                        // trailing underscore.
                        tipoQuery = TornerixQueryTipologia.Ppip.ToString() + "_" + idModello + "_";
                        xmlFlusso = getTemplate59Bis(ppip.DataEffettuazione, idStruttura, idVisitaRicovero, idPrestatore, tipoQuery);
                        invia59Bis(xmlFlusso);
                    }
                }
            }

        }

        /// <summary>
        /// Si controlla l'iddi sul wrapper, se è vuoto si verifica sul cittadino tornerix altrimenti ritorna l'iddi trovato
        /// </summary>
        /// <param name="paziente"></param>
        /// <returns></returns>
        private string getIdPrestatorePaziente(Assistito59Bis paziente)
        {
            string iddi = null;

            // per prima cosa si controlla il sul wrapper
            iddi = millewin.GetIdPrivatoMedTrackPaziente("tornerix", paziente.IdMw.IdEsa);
            if (iddi.Contains("<Eccezioni>")) // Non ho il paziente in tabella EsaPartner, non ho IDDI
                iddi = "";

            if (!string.IsNullOrEmpty(iddi))    //esiste il iddi
            {
                return iddi;
            }
            else
            {
                // si va a ricercare il paziente nel cittadino tornerix
                if (string.IsNullOrEmpty(paziente.CodiceFiscale))
                {
                    // Without a tax code there is nothing to search the remote registry by, so no
                    // remote call is made.
                    return null;
                }
                // Fallback lookup: the doctor is the requester and the patient's tax code is the
                // key; the result is the InternoId, or null on a fault.
                return getIdPrestatorePaziente(user.CodiceFiscale, paziente.CodiceFiscale);
            }
        }

        /// <summary>
        /// Reads the bridge type from the local-machine registry, queries the patient registry with
        /// it, and returns the InternoId attribute of the response element.
        /// </summary>
        private string getIdPrestatorePaziente(string idPrestatore, string codicefiscale)
        {
            string regTornerixPath = @"SOFTWARE\Millennium\Bridge";
            string regValoreTipo = "Tipo";
            string regTornerixValoreTornerix = "Tornerix";
            string regValoreKey = "InternoId";
            string tipo = null;

            // Opened read-only; OpenSubKey returns null when the key is absent, which leaves tipo
            // null and triggers the fallback below.
            using (RegistryKey registroTipo = Registry.LocalMachine.OpenSubKey(regTornerixPath, false))
            {
                if (registroTipo != null)
                {
                    // The registry value is read only; a missing key or value falls back to
                    // "Tornerix".
                    tipo = (string)registroTipo.GetValue(regValoreTipo);
                }
            }

            if (string.IsNullOrEmpty(tipo))
            {
                tipo = regTornerixValoreTornerix;
            }

            // No sex is given; the endpoint is the host option (empty: the manager's default) and
            // the registry type names the service.
            var xRispostaWebService = tornerixManager.GetAnagraficaPaziente(idPrestatore, codicefiscale, null, getUrl("url_anagrafica"), true, 60, null, null, null, false, null, tipo);

            XmlDocument XmlDoc = new XmlDocument();
            // LoadXml throws XmlException on a response that is not well-formed XML; nothing here
            // catches it, so it ends send and the remaining records are not sent.
            XmlDoc.LoadXml(xRispostaWebService);

            XmlNamespaceManager xmlNsMgr = new XmlNamespaceManager(XmlDoc.NameTable);
            xmlNsMgr.AddNamespace("ns4", "http://www.w3.org/2000/09/xmldsig#");
            xmlNsMgr.AddNamespace("ns3", "http://www.w3.org/2003/05/soap-envelope");
            xmlNsMgr.AddNamespace("ns2", "http://www.w3.org/2001/XMLSchema");
            xmlNsMgr.AddNamespace("ns1", "http://www.w3.org/2001/XMLSchema-instance");
            xmlNsMgr.AddNamespace("ws", "ws.tcen.dedalus.eu");

            // The XPath has no leading slash and is evaluated from the document node, so it
            // matches only a root element with this name; any other root, such as a SOAP fault
            // envelope, gives null.
            XmlNode codeNode = XmlDoc.SelectSingleNode("ws:getAnagraficaPazienteResponse", xmlNsMgr);


            if (codeNode == null)          //RITORNATO SOAP FAULT - ERRORE 
            {
                return null;
            }
            else
            {
                // If the response element lacks the InternoId attribute, the indexer returns null
                // and this line throws NullReferenceException.
                return codeNode.Attributes[regValoreKey].Value;
            }
        }

        /// <summary>
        /// Maps a PPIP code from the visit to its model name; the code must equal the
        /// TornerixQueryTipologia name exactly, comparison is case-sensitive, and null is returned
        /// for anything else.
        /// </summary>
        private string getTipoModelloPpip(string codice)
        {
            if (TornerixQueryTipologia.ModelloA.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloA.ToString();
            }
            else if (TornerixQueryTipologia.ModelloD.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloD.ToString();
            }
            else if (TornerixQueryTipologia.ModelloDA.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloDA.ToString();
            }
            else if (TornerixQueryTipologia.ModelloI.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloI.ToString();
            }
            else if (TornerixQueryTipologia.ModelloIA.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloIA.ToString();
            }
            else if (TornerixQueryTipologia.ModelloO.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloO.ToString();
            }
            else if (TornerixQueryTipologia.ModelloP.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloP.ToString();
            }
            else if (TornerixQueryTipologia.ModelloQ.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloQ.ToString();
            }
            else if (TornerixQueryTipologia.ModelloIM.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloIM.ToString();
            }
            else if (TornerixQueryTipologia.ModelloDM.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloDM.ToString();
            }
            else if (TornerixQueryTipologia.ModelloPP.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloPP.ToString();
            }
            else if (TornerixQueryTipologia.ModelloPQ.ToString().Equals(codice))
            {
                return TornerixQueryTipologiaPPIP.ModelloPQ.ToString();
            }

            return null;
        }

        private void invia59Bis(string xmlFlusso)
        {
            // Sent under the doctor's tax code with a 60 s timeout; each flow is sent by its
            // own call, so a failure part way leaves earlier flows already sent.
            tornerixManager.InviaFlussi59Bis(user.CodiceFiscale, xmlFlusso, getUrl("url_flussi59bis"), true, 60, null, null, null, false, null, "InviaFlussi59Bis");
        }

        private string getUrl(string opzione)
        {
            string url = millewin.GetOpzione(TipoOpzione.Risorsa, @"mw_gate\TORNERIX\" + opzione);
            // An empty option becomes null, so the manager gets null rather than an empty string.
            return string.IsNullOrEmpty(url) ? null : url;
        }

        /// <summary>
        /// Builds the flow by string concatenation; every value is inserted as given, with no XML
        /// escaping.
        /// </summary>
        private string getTemplate59Bis(DateTime dataEffettuazione, string idStrutturaPrestatore, string idVisitaRicovero, string idPrestatoreRichiedente, string idTipoQuery)
        {
            StringBuilder xBozza = new StringBuilder();
            
            xBozza.Append(@"<Check_Codici>");
            xBozza.Append(@"<InviaFlussi59Bis>");
            // Only the year of the record's date is sent as the reference year.
            xBozza.Append(@"<annoreferenza>" + dataEffettuazione.Year.ToString() + "</annoreferenza>");
            xBozza.Append(@"<idstruttura>" + idStrutturaPrestatore + "</idstruttura>");
            xBozza.Append(@"<idprescrizione>" + idVisitaRicovero + "</idprescrizione>");
            // The team flag is fixed at 0 for every flow.
            xBozza.Append(@"<flgteam>0</flgteam>");
            // Has a resolution of one second, so two records less than a second apart share
            // iderogazione, although their tick-based idprescrizione values still differ.
            xBozza.Append(@"<iderogazione>" + dataEffettuazione.ToString("yyyyMMddHHmmss") + "</iderogazione>");
            xBozza.Append(@"<idassistito>" + idPrestatoreRichiedente + "</idassistito>");
            xBozza.Append(@"<tipoquery>");
            xBozza.Append(idTipoQuery);
            xBozza.Append(@"</tipoquery>");
            xBozza.Append("</InviaFlussi59Bis></Check_Codici>");

            return xBozza.ToString();
        }
    }
}
