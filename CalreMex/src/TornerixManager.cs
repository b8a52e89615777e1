/*
 * Builds SOAP/XML requests for regional health web services (patient lists, demographic lookups,
 * exemptions, prescription numbers, vaccination booklet, 59-bis flows, patient summary), posts
 * them over HTTPS with a smartcard client certificate, and returns or parses the replies. Each
 * public service method wraps a body from a private builder in an envelope, picks an endpoint,
 * logs through WriteLog, gets a certificate from GetCertificate and calls InternalSend.
 * GetCertificate caches the certificate and card data in instance fields until ClearCertificate
 * resets them. Per-doctor files under CONFIG hold the certificate serial number and a
 * DPAPI-protected PIN. InternalSend can return a forced response instead of using the network, and
 * it turns HTTP error replies into HttpException.
 */
using DAO.Millewin;
using DAO.Millewin.DataManager;
using Eu.Dedalus.MilleCommons.Utility;
using Millennium.Log;
using Millennium.Security;
using Millennium.Security.SmartcardLibrary;
using MilleMessage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Utility;
using log4net;
using System.Web;
using System.Xml.Serialization;

namespace CalreMex
{
    /// <summary>  
    /// Mediatore tra il gestionale e i servizi regionali della Tornerix
    /// </summary>  
    public class TornerixManager
    {
        #region Private variable
        /// <summary>
        /// Class-wide logger used for certificate lookup traces and, when debug is on, for outgoing
        /// message bodies. It is separate from the per-doctor "CalreMexLog" logger that WriteLog
        /// configures on each call.
        /// </summary>
        private static log4net.ILog Log=log4net.LogManager.GetLogger(typeof(TornerixManager));

        #endregion
        #region Constants   

        /// <summary>
        /// Default endpoints, used when a caller passes an empty url. GetNre and
        /// GetListaNreAssegnati ignore their url argument: they read NRE_WEBSERVICE_URL from the
        /// regional properties and fall back to URL_NRE.
        /// </summary>
        public const string URL_LISTAPAZIENTI = "https://wse-med.rete.tornerix.it/aps/queryMMG";
        public const string URL_ANAGRAFICA = "https://wse-med.rete.tornerix.it/aps/hl7-dbsis-pers/services/PRPA_AR101304";
        public const string URL_ESENZIONI = "https://cset.e.tornerix.it/apsfe/wsticket";
        public const string URL_NRE = "https://apimed.regione.tornerix.it/InvioEventiGestioneNreMMG/v1";
        public const string URL_PATSUM = "https://wse-med.rete.tornerix.it/aps/patsum";
        public const string URL_FLUSSI59BIS = "https://wse-med-test.rete.tornerix.it/aps/acnFruitore";
        public const string URL_BILANCISALUTE = "https://wse-med.rete.tornerix.it/aps/bhaoFruitore";
        public const string URL_VACCINI_SERVIZIO = "https://pda.tix.it/pdav3/PDA/RFC251-EventoClinicoReqResPort_RegioneTornerixSanita/InvioEvento";

        #endregion
        #region  variables

        /// <summary>
        /// Certificate cached by GetCertificate. While it is set, GetCertificate returns it for any
        /// non-empty cfMedico, so moving to another doctor needs ClearCertificate first.
        /// </summary>
        private X509Certificate2 _certificate = null;
        /// <summary>
        /// Smartcard manager, used for the reader count, the card-presence property and the
        /// CheckCard test that InternalSend runs before each real send.
        /// </summary>
        private SmartcardManager _sm;
        private Object _threadsync;

        /// <summary>
        /// Card data (certificate serial number and PIN) that go with _certificate. GetCertificate
        /// fills it, SetCardData can inject it, and ClearCertificate resets it.
        /// </summary>
        private CardData _cardData = null;

        #endregion

        /// <summary>
        /// Only obtains the smartcard manager. No certificate lookup or PIN prompt happens until
        /// the first service call reaches GetCertificate.
        /// </summary>
        public TornerixManager()
        {
            _threadsync = new object();
            _sm = SmartcardManager.GetManager();
        }

        #region Public Methods
        /// <summary>
        /// Restituisce la lista dei pazienti attualmente scelti da un medico
        /// </summary>
        /// <param name="cfMedico"> il codice fiscale del medico (deve corrispondere al CF nel certificato)</param>
        /// <param name="dataInizio"> la data di inizio per filtrare i pazienti in base alla loro data di scelta. Se passato null, può diventare 1/1/1901. Per maggiori informazioni consultare la documentazionedel servizio</param>
        /// <param name="dataFine">la data di fine per filtrare i pazienti in base alla loro data di revoca. Se passato null, può diventare 1/1/9999. Per maggiori informazioni consultare la documentazionedel servizio</param>
        /// <param name="stato">indica per quale stato si vogliono i pazienti (scelti o revocati)</param>
        /// <param name="url">l'url base del server mittente</param>
        /// <param name="askPin">se l'utente debba essere interrogato per inserire il PIN della smart card al momento dell'utilizzo</param>
        /// <param name="timeout">timeout della connessione in secondi</param>
        /// <param name="proxyServer">(OPZIONALE) l'url del proxy da utilizzare</param>
        /// <param name="proxyUser">(OPZIONALE) l'username di autenticazione sul proxy</param>
        /// <param name="proxyPassword">(OPZIONALE) la password dell' utente di autenticazione sul proxy</param>
        /// <param name="debug">per indicare se si vuole salvare un log del messaggio inviato e ricevuto (default false)</param>
        /// <param name="debugDir">la (OPZIONALE) directory di log (se non specificata verrà scritto nella cartella debug della working directory)(default vuoto)</param>
        /// <returns>il messaggio in formato ST1 come descritto nella documentazione regionale</returns>
        /// <exception cref="System.IO.InvalidDataException">Il PIN della tessera inserito è errato</exception>
        public string GetListaPazienti(string cfMedico,DateTime? dataInizio,DateTime? dataFine,StatoPazienti stato,string url,bool askPin,int timeout,string proxyServer,string proxyUser,string proxyPassword,bool debug,string debugDir, string servicename)
        {
            // The tag is passed to InternalSend as its method name. There it is the key for a
            // forced response and the service name in the HTTP debug log, so changing the text
            // changes which forced exchange file matches.
            string sSincTag = "Richiesta contenente i cambiamenti al catalogo";
            StringBuilder sbEnvelope = new StringBuilder();
            // SOAP 1.2 envelope namespace, so InternalSend's default text/xml content type is sent
            // with it. The TipoQuery_MMG body declares its own namespace through the tq prefix.
            sbEnvelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:qry=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/queryMMG\">");
            sbEnvelope.AppendLine("<soapenv:Header />");
            sbEnvelope.AppendLine("<soapenv:Body>");

            sbEnvelope.Append(GetXMLRicPazientiPerMedico(cfMedico, dataInizio, dataFine, stato));

            sbEnvelope.AppendLine("</soapenv:Body>");
            sbEnvelope.AppendLine("</soapenv:Envelope>");

            // An empty or null url selects the built-in patient-list endpoint. Any other value
            // replaces it completely.
            String sWebServiceURI = URL_LISTAPAZIENTI;

            if(!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbEnvelope.ToString();

            
            var logMessage = sMessage;
            // The request is logged before any certificate or network work with crypt=true, so its
            // text goes through Crypto.EncryptText before it reaches the log file.
            WriteLog(cfMedico, "RicercaPazienti", "Request", logMessage, true);
            try
            {
                CardData cardData = null;
                // GetCertificate runs before InternalSend and can show the certificate selection
                // GUI or the PIN dialog. A cancelled or wrong PIN surfaces here as PinException
                // and is caught by the general handler below. The out card data is not used by
                // this method.
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "RicercaPazienti", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                // InternalSend puts the HTTP status code and the server's response body into
                // HttpException, so this log line records the SOAP fault text. Error responses are
                // logged unencrypted (crypt=false), and throw keeps the original stack.
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString() + " -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "RicercaPazienti", "Response", logMessage, false);
                throw;
            }
            catch (Exception e)
            {
                // Covers certificate failures, missing card, timeouts and a non-OK status that was
                // not raised as a WebException. Only the message is logged before rethrowing.
                logMessage = e.Message;
                WriteLog(cfMedico, "RicercaPazienti", "Response", logMessage, false);
                throw;
            }
        }
        
        /// <summary>
        /// Serializes the request and response objects with Json.NET, together with the raw bodies,
        /// and hands them to the debug log manager as a request/response pair under the given
        /// service name. Any exception, for example from serializing a live HttpWebRequest, is
        /// swallowed so that logging cannot abort a send. InternalSend calls it for successful
        /// replies and for HTTP error replies.
        /// </summary>
        private static void LogHttpResponse(HttpWebRequest request, HttpWebResponse response, string requestSent, string responseBody, string servicename)
        {
            string result = "";
            try
            {
                result = string.Format("URI: {0} - ContentType:{1} - Request: {2} , Body:{3} " + System.Environment.NewLine,
                                    request.RequestUri,
                                    request.ContentType,
                                    Newtonsoft.Json.JsonConvert.SerializeObject(request),
                                    requestSent);
                ManagerProxy.getInstance().DebugLogManager.LogRequest(result, "CalreMex", servicename, "", false);

                result = response.ContentEncoding + System.Environment.NewLine
                                                        + response.CharacterSet + System.Environment.NewLine
                                                        + response.ContentType + System.Environment.NewLine
                                                        + Newtonsoft.Json.JsonConvert.SerializeObject(response) + System.Environment.NewLine
                                                        + responseBody;
                ManagerProxy.getInstance().DebugLogManager.LogResponse(result, "CalreMex", servicename, "", false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the TipoQuery_MMG body that asks for a doctor's patients within a date interval.
        /// The request id is the local time as "yyyyMMddHHmmssff" (16 digits, hundredths of a
        /// second), so two requests built within the same hundredth of a second share an id.
        /// </summary>
        private StringBuilder GetXMLRicPazientiPerMedico(string cfMedico, DateTime? dataInizio, DateTime? dataFine, StatoPazienti stato)
        {

            DateTime dtNow = DateTime.Now;

            // "T" is copied as a literal, HH is the 24-hour clock and "ff" gives two fractional
            // digits, so the value has the shape yyyy-MM-ddTHH:mm:ss.ff with no time zone.
            string dataCreazione = dtNow.ToString("yyyy-MM-ddTHH:mm:ss.ff");

            StringBuilder sbRequest = new StringBuilder();
            sbRequest.AppendLine("<tq:TipoQuery_MMG xmlns:tq=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/TipoQuery_MMG\">");
            sbRequest.AppendLine("<idRichiesta>" + dtNow.ToString("yyyyMMddHHmmssff") + "</idRichiesta>");
            sbRequest.AppendLine("<idCanaleSorgente>MMG.1.2.380.1.1.3</idCanaleSorgente>");
            sbRequest.AppendLine("<idCanaleTarget>SVILUPPO_WS.1.2.380.1.1.3</idCanaleTarget>");
            sbRequest.AppendLine("<dataCreazioneRichiesta>" + dataCreazione + "</dataCreazioneRichiesta>");

            // The doctor's fiscal code goes into cfMedScelto exactly as passed, with no trimming
            // or case change.
            sbRequest.AppendLine("<pers>");
            sbRequest.AppendLine("<regMedScelto>");
            sbRequest.AppendLine("<medScelto>");
            sbRequest.AppendLine("<cfMedScelto>" + cfMedico + "</cfMedScelto>");
            sbRequest.AppendLine("</medScelto>");
            sbRequest.AppendLine("<intervallo>");

            // A null start date becomes 1901-01-01T00:00:00 and a null end date becomes
            // 9999-12-30T00:00:00, so a call with both null asks for the widest interval. Supplied
            // dates use the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss, which drops fractions and
            // offset.
            if (!dataInizio.HasValue)
                sbRequest.AppendLine("<dataInizio>1901-01-01T00:00:00</dataInizio>");
            else
                sbRequest.AppendLine("<dataInizio>" + dataInizio.Value.ToString("s") + "</dataInizio>");

            if (!dataFine.HasValue)
                sbRequest.AppendLine("<dataFine>9999-12-30T00:00:00</dataFine>");
            else
                sbRequest.AppendLine("<dataFine>" + dataFine.Value.ToString("s") + "</dataFine>");

            sbRequest.AppendLine("</intervallo>");

            // Only Scelto and Revocato produce a statoPazienti element. Any other enum value
            // leaves it out and the request is sent without a state filter.
            switch (stato)
            {
                case StatoPazienti.Scelto:
                    sbRequest.AppendLine("<statoPazienti>scelto</statoPazienti>");
                    break;
                case StatoPazienti.Revocato:
                    sbRequest.AppendLine("<statoPazienti>revocato</statoPazienti>");
                    break;
            }

            sbRequest.AppendLine("</regMedScelto>");
            sbRequest.AppendLine("</pers>");
            sbRequest.AppendLine("</tq:TipoQuery_MMG>");


            return sbRequest;

        }

        /// <summary>
        /// Builds an HL7 v3 PRPA_IN101307UV02 query that asks for a patient by the identifier the
        /// region assigned. The message id, the control-act id and the query id are three separate
        /// new GUIDs, and creationTime is local time to the second.
        /// </summary>
        private StringBuilder GetXMLRicPazienteById(string idPaziente)
        {
            DateTime dtNow = DateTime.Now;
            string idMessaggio = Guid.NewGuid().ToString();
            string idControllo = Guid.NewGuid().ToString();
            string idQuery = Guid.NewGuid().ToString();

            StringBuilder sbRequest = new StringBuilder();
            // Append is used rather than AppendLine, so this body is one line of XML. The envelope
            // around it still adds line breaks.
            sbRequest.Append("<PRPA_IN101307UV02 xmlns=\"urn:hl7-org:v3\" ITSVersion=\"XML_1.0\">");
            sbRequest.Append("<id root=\"" + idMessaggio + "\"/>");
            sbRequest.Append("<creationTime value=\"" + dtNow.ToString("yyyyMMddHHmmss") + "\"/>");
            sbRequest.Append("<interactionId root=\"2.16.840.1.113883.1.6\" extension=\"PRPA_IN101307UV02\"/>");
            sbRequest.Append("<processingCode code=\"P\"/>");
            sbRequest.Append("<processingModeCode code=\"T\"/>");
            sbRequest.Append("<acceptAckCode code=\"AL\"/>");
            sbRequest.Append("<receiver typeCode=\"RCV\"><device classCode=\"DEV\" determinerCode=\"INSTANCE\"><id root=\"SVILUPPO_WS.1.2.380.1.1.3\"/></device></receiver>");
            sbRequest.Append("<sender typeCode=\"SND\"><device classCode=\"DEV\" determinerCode=\"INSTANCE\"><id root=\"MMG.1.2.380.1.1.3\"/></device></sender>");
            sbRequest.Append("<controlActProcess classCode=\"CACT\" moodCode=\"EVN\">");
            sbRequest.Append("<id root=\"" + idControllo + "\"/>");
            sbRequest.Append("<queryByParameter>");
            sbRequest.Append("<queryId root=\"" + idQuery + "\"/>");
            sbRequest.Append("<statusCode code=\"new\"/>");
            sbRequest.Append("<responseModalityCode code=\"R\"/>");
            sbRequest.Append("<parameterList>");
            sbRequest.Append("<patientIdentifier>");
            // The region's patient identifier goes into the extension attribute of
            // patientIdentifier with no root attribute.
            sbRequest.Append("<value extension=\"" + idPaziente + "\"/>");
            sbRequest.Append("<semanticsText>Patient.id</semanticsText>");
            sbRequest.Append("</patientIdentifier>");
            sbRequest.Append("</parameterList>");
            sbRequest.Append("</queryByParameter>");
            sbRequest.Append("</controlActProcess>");
            sbRequest.Append("</PRPA_IN101307UV02>");

            return sbRequest;
        }

        /// <summary>
        /// Builds the HL7 v3 PRPA_IN101305UV02 query that asks for a patient by fiscal code,
        /// optionally narrowed by administrative gender. Its header is the same as the by-id query,
        /// with its own three GUIDs.
        /// </summary>
        private StringBuilder GetXMLRicPazienteCF(string cfPaziente, string sessoPaziente)
        {
            DateTime dtNow = DateTime.Now;
            StringBuilder sbRequest = new StringBuilder();
            string idMessaggio = Guid.NewGuid().ToString();
            string idControllo = Guid.NewGuid().ToString();
            string idQuery = Guid.NewGuid().ToString();

            sbRequest.Append("<PRPA_IN101305UV02 xmlns=\"urn:hl7-org:v3\" ITSVersion=\"XML_1.0\">");
            sbRequest.Append("<id root=\"" + idMessaggio + "\"/>");
            sbRequest.Append("<creationTime value=\"" + dtNow.ToString("yyyyMMddHHmmss") + "\"/>");
            sbRequest.Append("<interactionId root=\"2.16.840.1.113883.1.6\" extension=\"PRPA_IN101305UV02\"/>");
            sbRequest.Append("<processingCode code=\"P\"/>");
            sbRequest.Append("<processingModeCode code=\"T\"/>");
            sbRequest.Append("<acceptAckCode code=\"AL\"/>");
            sbRequest.Append("<receiver typeCode=\"RCV\"><device classCode=\"DEV\" determinerCode=\"INSTANCE\"><id root=\"SVILUPPO_WS.1.2.380.1.1.3\"/></device></receiver>");
            sbRequest.Append("<sender typeCode=\"SND\"><device classCode=\"DEV\" determinerCode=\"INSTANCE\"><id root=\"MMG.1.2.380.1.1.3\"/></device></sender>");
            sbRequest.Append("<controlActProcess classCode=\"CACT\" moodCode=\"EVN\">");
            sbRequest.Append("<id root=\"" + idControllo + "\"/>");
            sbRequest.Append("<queryByParameter>");
            sbRequest.Append("<queryId root=\"" + idQuery + "\"/>");
            sbRequest.Append("<statusCode code=\"new\"/>");
            sbRequest.Append("<responseModalityCode code=\"R\"/>");
            sbRequest.Append("<parameterList>");
            sbRequest.Append("<livingSubjectId>");
            sbRequest.Append("<value extension=\"" + cfPaziente + "\"/>");
            sbRequest.Append("<semanticsText>LivingSubject.id</semanticsText>");
            sbRequest.Append("</livingSubjectId>");
            // A null or empty sessoPaziente leaves out the whole livingSubjectAdministrativeGender
            // parameter, so the query matches on the fiscal code alone. Any other value is written
            // as the gender code without checking.
            if (!string.IsNullOrEmpty(sessoPaziente))
            {
                sbRequest.Append("<livingSubjectAdministrativeGender>");
                sbRequest.Append("<value code=\"" + sessoPaziente + "\"/>");
                sbRequest.Append("<semanticsText>LivingSubject.administrativeGender</semanticsText>");
                sbRequest.Append("</livingSubjectAdministrativeGender>");
            }
            sbRequest.Append("</parameterList>");
            sbRequest.Append("</queryByParameter>");
            sbRequest.Append("</controlActProcess>");
            sbRequest.Append("</PRPA_IN101305UV02>");

            return sbRequest;
        }

        /// <summary>
        /// Wraps the by-id HL7 query in a SOAP 1.2 envelope and sends it to the same default
        /// demographic endpoint as GetAnagraficaPaziente. Only the HL7 interaction type in the body
        /// tells the two lookups apart. Logging and error handling follow GetListaPazienti under
        /// the "RicercaPaziente" service name.
        /// </summary>
        public string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {
            string sSincTag = "Richiesta anagrafica di un paziente indicando l'id assegnato dalla regione";
            StringBuilder sbEnvelope = new StringBuilder();
            sbEnvelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:qry=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/queryMMG\">");
            sbEnvelope.AppendLine("<soapenv:Header />");
            sbEnvelope.AppendLine("<soapenv:Body>");
            sbEnvelope.Append(GetXMLRicPazienteById(idPaziente));
            sbEnvelope.AppendLine("</soapenv:Body>");
            sbEnvelope.AppendLine("</soapenv:Envelope>");


            string sWebServiceURI = URL_ANAGRAFICA;

            if (!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbEnvelope.ToString();

            var logMessage = sMessage;
            WriteLog(cfMedico, "RicercaPaziente", "Request", logMessage, true);
            try
            {
                // The certificate is resolved only inside the try, so certificate and PIN failures
                // are logged as a failed response before they propagate.
                CardData cardData = null;
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, true);
                return returnedMessage;
            }
            catch(System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:"+ew.GetHttpCode().ToString()+" -  DETAIL:"+ew.Message;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, false);
                throw;
            }
            catch(Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, false);
                throw;
            }
           
        }

      
        /// <summary>
        /// Restituisce l' xml dell' anagrafica di un paziente a partire dal codice fiscale
        /// </summary>
        /// <param name="cfMedico"> il codice fiscale del medico</param>
        /// <param name="cfPaziente"> il codice fiscale del paziente</param> 
        /// <param name="sessoPaziente"> il sesso del paziente</param>
        /// <param name="url">l'url base del server mittente</param>       
        /// <param name="askPin">se l'utente debba essere interrogato per inserire il PIN della smart card al momento dell'utilizzo</param>
        /// <param name="timeout">timeout della connessione in secondi</param>
        /// <param name="proxyServer">(OPZIONALE) l'url del proxy da utilizzare</param>
        /// <param name="proxyUser">(OPZIONALE) l'username di autenticazione sul proxy</param>
        /// <param name="proxyPassword">(OPZIONALE) la password dell' utente di autenticazione sul proxy</param>
        /// <param name="debug">per indicare se si vuole salvare un log del messaggio inviato e ricevuto (default false)</param>
        /// <param name="debugDir">la (OPZIONALE) directory di log (se non specificata verrà scritto nella cartella debug della working directory)(default vuoto)</param>
        /// <returns>il messaggio in formato X101 come descritto nella documentazione regionale</returns>
        public string GetAnagraficaPaziente(string cfMedico,
                                            string cfPaziente,
                                            string sessoPaziente,
                                            string url,
                                            bool askPin,
                                            int timeout,
                                            string proxyServer,
                                            string proxyUser,
                                            string proxyPassword,
                                            bool debug,
                                            string debugDir,
                                            string servicename)
        {
            // Same envelope and endpoint as GetAnagraficaPazienteById, but the body is the
            // fiscal-code query. The distinct tag gives it its own forced-response key in
            // InternalSend.
            string sSincTag = "Richiesta anagrafica del paziente indicando cf,cognome e nome";
            StringBuilder sbEnvelope = new StringBuilder();
            sbEnvelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:qry=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/queryMMG\">");
            sbEnvelope.AppendLine("<soapenv:Header />");
            sbEnvelope.AppendLine("<soapenv:Body>");
            sbEnvelope.Append(GetXMLRicPazienteCF(cfPaziente, sessoPaziente));
            sbEnvelope.AppendLine("</soapenv:Body>");
            sbEnvelope.AppendLine("</soapenv:Envelope>");


            string sWebServiceURI = URL_ANAGRAFICA;

            if (!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbEnvelope.ToString();

            var logMessage = sMessage;
            WriteLog(cfMedico, "RicercaPaziente", "Request", logMessage, true);
            try
            {
                CardData cardData = null;
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString()+" -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, false);
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "RicercaPaziente", "Response", logMessage, false);
                throw;
            }


        }

        public string GetEsenzioniPaziente(string cfMedico, string cfPaziente,  string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {
            string sSincTag = "Richiesta esenzioni del paziente";
            StringBuilder sbRequest = new StringBuilder();
            // This service uses the SOAP 1.1 envelope namespace, unlike the SOAP 1.2 envelopes of
            // the patient queries. InternalSend's default text/xml content type is the SOAP 1.1
            // media type.
            sbRequest.AppendLine("<soapenv:Envelope  xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:esenzioni=\"http://www.e.tornerix.it/apsfe/schema/Esenzioni\">");
            sbRequest.AppendLine("<soapenv:Header/>");
            sbRequest.AppendLine("<soapenv:Body>");            
            sbRequest.Append(GetXmlEsenzioni(cfMedico,cfPaziente));
            sbRequest.AppendLine("</soapenv:Body>");
            sbRequest.AppendLine("</soapenv:Envelope>");


            string sWebServiceURI = URL_ESENZIONI;

            if (!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbRequest.ToString();

            var logMessage = sMessage;
            WriteLog(cfMedico, "EsenzioniPaziente", "Request", logMessage, true);
            try
            {
                CardData cardData = null;
                // Sent with InternalSend's defaults: no extra headers and text/xml;charset=UTF-8.
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "EsenzioniPaziente", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString()+" -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "EsenzioniPaziente", "Response", logMessage, false);
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "EsenzioniPaziente", "Response", logMessage, false);
                throw;
            }


        }

        /// <summary>
        /// Requests prescription numbers (NRE) for the doctor. The endpoint comes from
        /// configuration rather than the url argument, a SOAPAction header is added, and an HTTP
        /// 500 reply is returned as text rather than thrown.
        /// </summary>
        public string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {

            string sSincTag = "Richiesta numeri assegna ricetta";
            // A null or empty type becomes "AL". It is written into the tipergettaassegnata
            // element of the body.
            if (string.IsNullOrEmpty(tipo)) tipo = "AL";
            StringBuilder sbRequest = new StringBuilder();          
            // The envelope start tag spans three lines to declare the regi and s prefixes.
            // GetXmlAssegnoNumeriRicetta writes the Header and the opening Body tag itself, which
            // is why only the closing Body tag appears here.
            sbRequest.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"");
            sbRequest.AppendLine("xmlns:regi=\"http://sanita.regione.tornerix.it/regilite\"");
            sbRequest.AppendLine("xmlns:s=\"http://sanita.regione.tornerix.it/nre/s\">");
            sbRequest.Append(GetXmlAssegnoNumeriRicetta(cfMedico,tipo));
            sbRequest.AppendLine("</soapenv:Body>");
            sbRequest.AppendLine("</soapenv:Envelope>");

            // Reads NRE_WEBSERVICE_URL from the regional properties. An empty result falls back to
            // URL_NRE, and the url parameter plays no part.
            string endpointUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("NRE_WEBSERVICE_URL","", "");

            if (string.IsNullOrEmpty(endpointUrl)) endpointUrl= URL_NRE;

            var sMessage = sbRequest.ToString();
            
            var logMessage = sMessage;
            WriteLog(cfMedico, "RichiestaNRE", "Request", logMessage, true);
            try
            {
                List<string> headers = new List<string>();
                // Headers.Add(string) takes the whole "Name: value" line and splits it at the
                // colon, so the SOAPAction value keeps its quotes.
                headers.Add("SOAPAction: \"assegnaNumeriRicettaRequest\"");
                
                CardData cardData = null;
                // The content type is stated explicitly as text/xml;charset=UTF-8, the same value
                // InternalSend uses by default.
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, endpointUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag,"text/xml;charset=UTF-8", headers);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "RichiestaNRE", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString()+" -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "RichiestaNRE", "Response", logMessage, false);
                // A 500 reply is returned to the caller as the response body held in the exception
                // message, normally a SOAP fault, instead of being thrown. Every other status code
                // is rethrown after logging.
                if (ew.GetHttpCode()==500) return ew.Message;
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "RichiestaNRE", "Response", logMessage, false);
                throw;
            }
        }


        /// <summary>
        /// Restituisce i numeri di ricetta (NRE) assegnati al medico
        /// </summary>
        /// <param name="cfMedico"> il codice fiscale del medico</param>
        /// <param name="url">l'url base del server mittente</param>       
        /// <param name="askPin">se l'utente debba essere interrogato per inserire il PIN della smart card al momento dell'utilizzo</param>
        /// <param name="timeout">timeout della connessione in secondi</param>
        /// <param name="proxyServer">(OPZIONALE) l'url del proxy da utilizzare</param>
        /// <param name="proxyUser">(OPZIONALE) l'username di autenticazione sul proxy</param>
        /// <param name="proxyPassword">(OPZIONALE) la password dell' utente di autenticazione sul proxy</param>
        /// <param name="debug">per indicare se si vuole salvare un log del messaggio inviato e ricevuto (default false)</param>
        /// <param name="debugDir">la (OPZIONALE) directory di log (se non specificata verrà scritto nella cartella debug della working directory)(default vuoto)</param>
        /// <returns>la lista dei pacchetti NRE assegnati</returns>
        public List<NrePacchetto> GetListaNreAssegnati(string cfMedico,
                                                 string url,
                                                 bool askPin,
                                                 int timeout,
                                                 string proxyServer,
                                                 string proxyUser,
                                                 string proxyPassword,
                                                 bool debug,
                                                 string debugDir,
                                                 string servicename)
        {
            // Asks the NRE service which prescription numbers are assigned to the doctor and
            // parses the reply into NrePacchetto entries.
            string sSincTag = "Richiesta verifica numeri assegna ricetta";
            StringBuilder sbRequest = new StringBuilder();
            sbRequest.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"");
            sbRequest.AppendLine("xmlns:regi=\"http://sanita.regione.tornerix.it/regilite\"");
            sbRequest.AppendLine("xmlns:s=\"http://sanita.regione.tornerix.it/nre/s\">");
            sbRequest.Append(GetXmlVerificaNreAssegnati(cfMedico));
            sbRequest.AppendLine("</soapenv:Body>");
            sbRequest.AppendLine("</soapenv:Envelope>");


            // Same endpoint resolution as GetNre: configuration first, then URL_NRE, with the url
            // argument ignored.
            string endpointUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("NRE_WEBSERVICE_URL","", "");


            if (string.IsNullOrEmpty(endpointUrl)) endpointUrl = URL_NRE;

            var sMessage = sbRequest.ToString();
           

            var logMessage = sMessage;
            try
            {
                CardData cardData = null;
                // Unlike the other methods, the request is logged inside the try.
                WriteLog(cfMedico, "VerificaPackNRE", "Request", logMessage, true);
                // This second lookup reads NRE_WEBSERVICE_URL at nation level and treats it as a
                // switch. Only the text "true", in any case, takes the forced-response branch.
                // This check runs before, and separately from, the forced-response check keyed by
                // method name inside InternalSend.
                string forceresponse = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("NRE_WEBSERVICE_URL", "");
                string returnedMessage = string.Empty;

                if (!string.IsNullOrWhiteSpace(forceresponse) && forceresponse.ToLower() == "true")
                    returnedMessage = DAO.Millewin.ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("CalreMex", "", true);
                else
                {
                    List<string> headers = new List<string>();
                    headers.Add("SOAPAction: \"visualizzaNumeriRicettaRequest\"");                    
                    returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, endpointUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag, "text/xml;charset=UTF-8", headers);
                }
                logMessage = returnedMessage;
                WriteLog(cfMedico, "VerificaPackNRE", "Response", logMessage, true);

                // Parsed with InternalUnpackNreSingoliAssegnati, which splits each reply item by
                // fixed positions. A parse failure shows a message box and then comes back to the
                // general handler below.
                return InternalUnpackNreSingoliAssegnati(returnedMessage);

            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString() + " -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "VerificaPackNRE", "Response", logMessage, false);
                throw ew;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "VerificaPackNRE", "Response", logMessage, false);
                throw e;                
            }
        }

        /// <summary>
        /// Looks up a patient's vaccination booklet. cfMedico picks the certificate and names the
        /// log, while idMedico is the operator fiscal code written into the body. An HTTP 500 reply
        /// is returned as text, as in GetNre.
        /// </summary>
        public string GetLibrettoVaccinalePaziente(string cfMedico, string idMedico, string idPaziente,
                                                 string url,
                                                 bool askPin,
                                                 int timeout,
                                                 string proxyServer,
                                                 string proxyUser,
                                                 string proxyPassword,
                                                 bool debug,
                                                 string debugDir)
        {
            string sSincTag = "Richiesta elenco libretto vaccinale";
            StringBuilder sbRequest = new StringBuilder();
            sbRequest.AppendLine("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
            sbRequest.AppendLine("<soap:Header></soap:Header>");
            sbRequest.AppendLine("<soap:Body>");
            sbRequest.Append(GetXmlVaccini(idMedico, idPaziente));
            sbRequest.AppendLine("</soap:Body>");
            sbRequest.AppendLine("</soap:Envelope>");


            // An empty url falls back to the vaccination endpoint constant. Any other value
            // replaces it.
            string endpointUrl = URL_VACCINI_SERVIZIO;

            if (!string.IsNullOrEmpty(url))
            {
                endpointUrl = url;
            }

            var sMessage = sbRequest.ToString();
            
            var logMessage = sMessage;
            WriteLog(cfMedico, "RichiestaLibrettoVaccinale", "Request", logMessage, true);
            try
            {
                List<string> headers = new List<string>();
                // A portCode header picks the operation at the endpoint. The content type is
                // application/soap+xml;charset=UTF-8 instead of InternalSend's default.
                headers.Add("portCode: RFC251_RicercaLibrettoVaccinale");

                CardData cardData = null;
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, endpointUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag, "application/soap+xml;charset=UTF-8", headers);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "RichiestaLibrettoVaccinale", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString()+" - DETAIL:"+ew.Message;
                WriteLog(cfMedico, "RichiestaLibrettoVaccinale", "Response", logMessage, false);
                // As in GetNre, a 500 reply comes back as the fault text, so callers must inspect
                // the returned string, not only catch exceptions.
                if (ew.GetHttpCode() == 500) return ew.Message;
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "RichiestaLibrettoVaccinale", "Response", logMessage, false);
                throw;
            }


        }

        /// <summary>
        /// Builds the Ricerca_Libretto_vaccinale_Req body. It has a header with a new GUID, the
        /// local date and time as separate fields, the operator fiscal code and the patient fiscal
        /// code. The other patient fields are sent as xsi:nil, and the role code is fixed to MMG.
        /// </summary>
        private StringBuilder GetXmlVaccini(string idMedico, string idPaziente)
        {
            DateTime dtNow = DateTime.Now;
            string idRichiesta = Guid.NewGuid().ToString();

            StringBuilder sbRequest = new StringBuilder();

            sbRequest.AppendLine("<ns1:Ricerca_Libretto_vaccinale_Req xmlns:ns1=\"http://service.vaccini.soluzionetornerix.it\" xmlns:ns2=\"http://soluzionetornerix.it/wsregioniDataTypes\" xmlns:ns3=\"http://www.w3.org/2001/XMLSchema\">");
            sbRequest.AppendLine("<ns1:Intestazione>");
            sbRequest.AppendLine("<ns2:IdMessaggio>" + idRichiesta + "</ns2:IdMessaggio>");
            sbRequest.AppendLine("<ns2:DataMessaggio>" + dtNow.ToString("yyyy-MM-dd") + "</ns2:DataMessaggio>");
            sbRequest.AppendLine("<ns2:OraMessaggio>" + dtNow.ToString("HH:mm:ss") + "</ns2:OraMessaggio>");
            sbRequest.AppendLine("</ns1:Intestazione>");
            sbRequest.AppendLine("<ns1:CodiceFiscaleOperatore>" + idMedico + "</ns1:CodiceFiscaleOperatore>");
            sbRequest.AppendLine("<ns1:TessereSanitarie><ns2:CodiceFiscale>" + idPaziente + "</ns2:CodiceFiscale>");
            // The xsi prefix used by these nil elements is declared on the soap:Envelope built in
            // GetLibrettoVaccinalePaziente, so this fragment parses only inside that envelope.
            sbRequest.AppendLine("<ns2:Cognome xsi:nil=\"true\"/>");
            sbRequest.AppendLine("<ns2:Nome xsi:nil=\"true\"/>");
            sbRequest.AppendLine("<ns2:SessoCode xsi:nil=\"true\"/>");
            sbRequest.AppendLine("<ns2:DataNascita xsi:nil=\"true\"/>");
            sbRequest.AppendLine("<ns2:ComuneNascitaCode xsi:nil=\"true\"/>");
            sbRequest.AppendLine("</ns1:TessereSanitarie>");
            sbRequest.AppendLine("<ns1:CodiceRuolo>MMG</ns1:CodiceRuolo>");
            sbRequest.AppendLine("<CodiceRegionePaziente xsi:nil=\"true\"/>");
            sbRequest.AppendLine("</ns1:Ricerca_Libretto_vaccinale_Req>");


            return sbRequest;

        }

        /// <summary>
        /// Builds the AssegnaNumeriRicetta message, including the SOAP Header and the opening Body
        /// tag. The s and regi prefixes come from the envelope written by GetNre. It always asks
        /// for exactly one number, of the given type, for the doctor in the MMG role.
        /// </summary>
        private StringBuilder GetXmlAssegnoNumeriRicetta(string cfMedico, string tipo)
        {
            DateTime dtNow = DateTime.Now;
            string idRichiesta = Guid.NewGuid().ToString();

            StringBuilder sbRequest = new StringBuilder();

            sbRequest.Append("<soapenv:Header/><soapenv:Body><regi:invioEventiSmmgRequestItem><s:messaggio><s:codicecanaleorigine>MMG.1.2.380.1.1.3</s:codicecanaleorigine><s:codicecanaledestinazione>SVILUPPO_WS.1.2.380.1.1.3</s:codicecanaledestinazione>");
            sbRequest.Append("<s:identificativomessaggio>" + idRichiesta + "</s:identificativomessaggio>");
            // The creation timestamp uses the same yyyy-MM-ddTHH:mm:ss.ff local-time pattern as
            // the patient list query.
            sbRequest.Append("<s:datacreazionemessaggio>" + dtNow.ToString("yyyy-MM-ddTHH:mm:ss.ff") + "</s:datacreazionemessaggio><s:tipomessaggio>AssegnaNumeriRicetta</s:tipomessaggio><s:informazioni><s:identificativompsr><s:identificativompstr>");
            sbRequest.Append("<s:codicecomponentemedicocf>" + cfMedico + "</s:codicecomponentemedicocf><s:codiceruolo>MMG</s:codiceruolo></s:identificativompstr></s:identificativompsr>");
            sbRequest.Append("<s:tipergettaassegnata>" + tipo + "</s:tipergettaassegnata>");
            sbRequest.Append("<s:numeroricetteassegnate>1</s:numeroricetteassegnate></s:informazioni></s:messaggio></regi:invioEventiSmmgRequestItem>");

            return sbRequest;

        }

        /// <summary>
        /// Builds the VisualizzaNumeriRicetta message, which lists the numbers already assigned. It
        /// has the same channel codes and doctor block as the assignment request but no type or
        /// count, and it also supplies the Header and the opening Body tag.
        /// </summary>
        private StringBuilder GetXmlVerificaNreAssegnati(string cfMedico)
        {
            DateTime dtNow = DateTime.Now;
            string idRichiesta = Guid.NewGuid().ToString();

            StringBuilder sbRequest = new StringBuilder();

            sbRequest.Append("<soapenv:Header/>");
            sbRequest.Append("<soapenv:Body>");
            sbRequest.Append("<regi:invioEventiSmmgRequestItem><s:messaggio><s:codicecanaleorigine>MMG.1.2.380.1.1.3</s:codicecanaleorigine><s:codicecanaledestinazione>SVILUPPO_WS.1.2.380.1.1.3</s:codicecanaledestinazione>");
            sbRequest.Append("<s:identificativomessaggio>" + idRichiesta + "</s:identificativomessaggio>");
            sbRequest.Append("<s:datacreazionemessaggio>" + dtNow.ToString("yyyy-MM-ddTHH:mm:ss.ff") + "</s:datacreazionemessaggio><s:tipomessaggio>VisualizzaNumeriRicetta</s:tipomessaggio>");
            sbRequest.Append("<s:informazioni><s:identificativompsr><s:identificativompstr><s:codicecomponentemedicocf>" + cfMedico + "</s:codicecomponentemedicocf>");
            sbRequest.Append("<s:codiceruolo>MMG</s:codiceruolo></s:identificativompstr></s:identificativompsr></s:informazioni></s:messaggio></regi:invioEventiSmmgRequestItem>");

            return sbRequest;

        }


        /// <summary>
        /// Parses two reply shapes into NrePacchetto entries. PackNre elements give a first/last
        /// range for each package, and VisualizzaNumeriRicettaRispostaItem elements give single
        /// numbers. Every range entry comes before every single-number entry in the returned list.
        /// </summary>
        public List<NrePacchetto> InternalUnpackListaNreAssegnati(string response)
        {
            List<NrePacchetto> lstOut=new List<NrePacchetto>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("xDiffusione", "http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/DatiDiffusioneNRE");
                ns.AddNamespace("x1", "http://schemas.xmlsoap.org/soap/envelope/");
                ns.AddNamespace("x2", "http://sanita.regione.tornerix.it/regilite");
                ns.AddNamespace("x3", "http://sadda.it.helpmeasap/GetNreDisponibili");

                // The "//" searches match elements at any depth, so the reply needs no fixed
                // envelope layout. A reply without these elements yields an empty list.
                XmlNodeList ndPacchetti = doc.SelectNodes("//xDiffusione:PackNre",ns);
                XmlNodeList ndSingoli = doc.SelectNodes("//x2:VisualizzaNumeriRicettaRispostaItem", ns);

                foreach (XmlNode nd in ndPacchetti)
                {
                    NrePacchetto oPacchetto = new NrePacchetto();

                    // Each listed child must be present. A missing one makes SelectSingleNode
                    // return null, and the InnerText access then throws, which ends in the message
                    // box and rethrow below.
                    oPacchetto.CodRegione = nd.SelectSingleNode("xDiffusione:CodRegione", ns).InnerText;
                    oPacchetto.CodRagPacchetto = nd.SelectSingleNode("xDiffusione:CodRagDocPack", ns).InnerText;
                    oPacchetto.IdentificativoPacchetto = nd.SelectSingleNode("xDiffusione:IdTipoPack", ns).InnerText;
                    oPacchetto.CodPacchetto = nd.SelectSingleNode("xDiffusione:CodPack", ns).InnerText;

                    // The four codes are joined into the package prefix, and Replace removes every
                    // occurrence of it from the full number. With the sample codes "123", "AB",
                    // "1" and "0001", the prefix is "123AB10001", and the number
                    // "123AB10001000042" is reduced to "000042".
                    var sPackCode = oPacchetto.CodRegione + oPacchetto.CodRagPacchetto + oPacchetto.IdentificativoPacchetto +
                                    oPacchetto.CodPacchetto;

                    oPacchetto.PrimoNrePacchetto = nd.SelectSingleNode("xDiffusione:NreAssegnabile", ns).InnerText.Replace(sPackCode, "");
                    oPacchetto.UltimoNrePacchetto= nd.SelectSingleNode("xDiffusione:NreAssegnabileFine", ns).InnerText.Replace(sPackCode, "");
                    lstOut.Add(oPacchetto);
                }

                foreach (XmlNode nS in ndSingoli)
                {
                    string sCodRegione  = nS.SelectSingleNode("x2:codRegione", ns).InnerText;
                    string sCodRagPack  = nS.SelectSingleNode("x2:codRagDocPack", ns).InnerText;
                    string sIdentPack   = nS.SelectSingleNode("x2:identificativoPacchetto", ns).InnerText;
                    string sCodPacchetto= nS.SelectSingleNode("x2:codicePacchetto", ns).InnerText;
                    
                    // Items with an empty package code or grouping code are skipped without error
                    // and add nothing to the list.
                    if(!string.IsNullOrEmpty(sCodPacchetto) && !string.IsNullOrEmpty(sCodRagPack))
                    {
                        XmlNodeList ndListaNre=nS.SelectNodes("x2:listaNumeriRicettaEstraibile",ns);
                        foreach (XmlNode sN in ndListaNre)
                        {
                            NrePacchetto oPacchetto = new NrePacchetto();
                            oPacchetto.CodRegione = sCodRegione;
                            oPacchetto.CodRagPacchetto = sCodRagPack;
                            oPacchetto.IdentificativoPacchetto = sIdentPack;
                            oPacchetto.CodPacchetto = sCodPacchetto;
                            var sPackCode = sCodRegione + sCodRagPack + sIdentPack +sCodPacchetto;
                            oPacchetto.PrimoNrePacchetto = sN.InnerText.Replace(sPackCode, "");
                            // Each extracted single number becomes its own entry, with the same
                            // value as first and last.
                            oPacchetto.UltimoNrePacchetto = sN.InnerText.Replace(sPackCode, "");
                            lstOut.Add(oPacchetto);
                        }
                        
                    }
                }
            }
            catch(Exception ew)
            {
                // The error is shown in a dialog and then rethrown, so callers get both a visible
                // message and the original exception.
                MessageBox.Show("Errore "+ew.Message);
                throw;
            }


            return lstOut;
        }

        /// <summary>
        /// Reads the reply to GetListaNreAssegnati. Every direct child of a soap:Body whose name
        /// contains invioEventiSmmgRispostaItem is treated as one complete number and split by
        /// fixed character positions.
        /// </summary>
        public List<NrePacchetto> InternalUnpackNreSingoliAssegnati(string response)
        {
            List<NrePacchetto> lstOut = new List<NrePacchetto>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                ns.AddNamespace("regi", "http://sanita.regione.tornerix.it/regilite");
                ns.AddNamespace("msg", "http://sanita.regione.tornerix.it/nre/s");

                foreach (XmlNode n in doc.SelectNodes("//soap:Body", ns))
                {
                    foreach (XmlNode l in n.ChildNodes)
                    {
                        
                        // Contains matches on the qualified name, so the item is found whatever
                        // prefix the server uses.
                        if (l.Name.Contains("invioEventiSmmgRispostaItem"))
                        {
                            // InnerText joins all text under the item, so the item is expected to
                            // hold only the number text.
                            string sPackCode = l.InnerText;
                            NrePacchetto oPacchetto = new NrePacchetto();
                            // Layout: 3 region characters, 2 grouping characters, 1 type
                            // character, then a package code of 5 characters for type "4" and 4
                            // characters otherwise. For the sample "123AB400001987654", the region
                            // is "123", grouping "AB", type "4", code "00001" and remainder
                            // "987654". Text shorter than the fixed part throws
                            // ArgumentOutOfRangeException.
                            oPacchetto.CodRegione = sPackCode.Substring(0, 3);
                            oPacchetto.CodRagPacchetto = sPackCode.Substring(3, 2);
                            oPacchetto.IdentificativoPacchetto = sPackCode.Substring(5, 1);
                            if ( oPacchetto.IdentificativoPacchetto.Equals("4"))
                            {
                                oPacchetto.CodPacchetto = sPackCode.Substring(6,5);
                            }
                            else
                                oPacchetto.CodPacchetto = sPackCode.Substring(6, 4);

                            var sPackCodeToReplace = oPacchetto.CodRegione + oPacchetto.CodRagPacchetto + oPacchetto.IdentificativoPacchetto +
                            oPacchetto.CodPacchetto;

                            // First and last are both the remainder after the prefix is removed,
                            // so each entry stands for one number, not a range.
                            oPacchetto.PrimoNrePacchetto = sPackCode.Replace(sPackCodeToReplace, "");
                            oPacchetto.UltimoNrePacchetto = sPackCode.Replace(sPackCodeToReplace, "");
                            lstOut.Add(oPacchetto);
                        }
                    }

                }


            }
            catch (Exception ew)
            {
                MessageBox.Show("Errore " + ew.Message);
                throw;
            }


            return lstOut;
        }

        /// <summary>
        /// Builds the Esenzioni request body. The doctor's fiscal code goes in as the local user,
        /// the request carries a new GUID and a sortable local timestamp, and the patient is
        /// identified by fiscal code only.
        /// </summary>
        private StringBuilder GetXmlEsenzioni(string cfMedico,  string cfPaziente)
        {
            DateTime dtNow = DateTime.Now;
            StringBuilder sbRequest = new StringBuilder();
            string idRichiesta = Guid.NewGuid().ToString();

            sbRequest.Append("<esenzioni:Esenzioni>");
            sbRequest.Append("<esenzioni:Autenticazione><esenzioni:UtenteServizio>SERVICE_USER_PLACEHOLDER</esenzioni:UtenteServizio><esenzioni:PasswordServizio>SERVICE_PASSWORD_PLACEHOLDER</esenzioni:PasswordServizio>");
            sbRequest.Append("<esenzioni:UtenteLocale>" + cfMedico + "</esenzioni:UtenteLocale>");
            sbRequest.Append("<esenzioni:IdRichiesta>" + idRichiesta + "</esenzioni:IdRichiesta>");
            sbRequest.Append("</esenzioni:Autenticazione><esenzioni:Tessera>");
            sbRequest.Append("<esenzioni:codiceFiscale>" + cfPaziente + "</esenzioni:codiceFiscale>");
            sbRequest.Append("</esenzioni:Tessera>");
            sbRequest.Append("<esenzioni:DataRichiesta>" + dtNow.ToString("s") + "</esenzioni:DataRichiesta>");
            sbRequest.Append("</esenzioni:Esenzioni>");

            return sbRequest;

        }


        /// <summary>
        /// Sends a 59-bis flow document supplied by the caller, wrapped in a SOAP 1.1 envelope.
        /// Logging and error handling follow the other service methods under the "InviaFlussi59Bis"
        /// name.
        /// </summary>
        public string InviaFlussi59Bis(string cfMedico,
                                        string flussiXml,
                                        string url,
                                        bool askPin,
                                        int timeout,
                                        string proxyServer,
                                        string proxyUser,
                                        string proxyPassword,
                                        bool debug,
                                        string debugDir,
                                        string servicename)
        {
            string sSincTag = "Invia Flussi 59Bis";
            StringBuilder sbEnvelope = new StringBuilder();

            sbEnvelope.AppendLine("<soapenv:Envelope  xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:flu=\"http://www.apss.tn.it/sanita/flusso59bis/FileFlusso59BIS/v1\">");
            sbEnvelope.AppendLine("<soapenv:Body>");
            sbEnvelope.Append(GetXMLFlussi59Bis(flussiXml));
            sbEnvelope.AppendLine("</soapenv:Body>");
            sbEnvelope.AppendLine("</soapenv:Envelope>");

            String sWebServiceURI = URL_FLUSSI59BIS;

            if (!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbEnvelope.ToString();

            var logMessage = sMessage;
            // sMessage is passed directly and has the same content as logMessage at this point.
            WriteLog(cfMedico, "InviaFlussi59Bis", "Request", sMessage, true);
            try
            {
                CardData cardData = null;
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                WriteLog(cfMedico, "InviaFlussi59Bis", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString() + " -  DETAIL:" + ew.Message;
                WriteLog(cfMedico, "InviaFlussi59Bis", "Response", logMessage, false);
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                WriteLog(cfMedico, "InviaFlussi59Bis", "Response", logMessage, false);
                throw;
            }

        }


        /// <summary>
        /// Wraps the caller's flow XML in an HSUS_RR_IN message with its own GUID header, a local
        /// timestamp to the second and a fixed FlagPro of G. A null flussiXml throws
        /// NullReferenceException at the Replace.
        /// </summary>
        private StringBuilder GetXMLFlussi59Bis(string flussiXml)
        {
            DateTime dtNow = DateTime.Now;
            string idMessaggio = Guid.NewGuid().ToString();

            StringBuilder sbRequest = new StringBuilder();
            // The flu prefix is declared again here with the same URI as on the envelope, and fl1
            // and flu0 are declared only on this element.
            sbRequest.AppendLine("<flu:HSUS_RR_IN xmlns:flu=\"http://www.apss.tn.it/sanita/flusso59bis/FileFlusso59BIS/v1\"");
            sbRequest.AppendLine("xmlns:fl1=\"http://www.apss.tn.it/sanita/flusso59bis/TestataMsg/v1\"");
            sbRequest.AppendLine("xmlns:flu0=\"http://www.apss.tn.it/sanita/flusso59bis/ContestoErogazioneServizio/v1\">");
            sbRequest.AppendLine("<flu:HMSG_MSG><fl1:PrefisMessaggio>");
            sbRequest.AppendLine("<IdMessaggio>" + idMessaggio + "</IdMessaggio>");
            sbRequest.AppendLine("<TipoMessaggio>HSUS_RR_IN</TipoMessaggio>");
            sbRequest.AppendLine("<VersioneMessaggio>1</VersioneMessaggio>");
            sbRequest.AppendLine("<DataOraMessaggio>" + dtNow.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataOraMessaggio>");
            sbRequest.AppendLine("<CampoSpare1/>");
            sbRequest.AppendLine("<CampoSpare2/>");
            sbRequest.AppendLine("</fl1:PrefisMessaggio>");
            sbRequest.AppendLine("</flu:HMSG_MSG>");
            sbRequest.AppendLine("<flu:RecordWs>");
            sbRequest.AppendLine("<flu0:GestioneAllegati>");
            sbRequest.AppendLine("<FlagPro>G</FlagPro>");
            sbRequest.AppendLine("</flu0:GestioneAllegati>");
            sbRequest.AppendLine("<InfoXml>");
            // Only the exact declaration with lowercase "utf-8" is removed, so the document can
            // sit inside InfoXml. A declaration written any other way, such as "UTF-8" or with
            // single quotes, stays in place and is embedded as is.
            sbRequest.Append(flussiXml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", ""));
            sbRequest.AppendLine("</InfoXml></flu:RecordWs>");
            sbRequest.AppendLine("</flu:HSUS_RR_IN>");

            return sbRequest;

        }


        /// <summary>
        /// Sends a patient summary document. A debug emulation switch can turn the request into a
        /// file-based round trip before the send, and the log lines carry the URL and an "Esito
        /// invio:" prefix.
        /// </summary>
        public string InviaPatientSummary(string cfMedico,
                                        string patsumXml,
                                        string url,
                                        bool askPin,
                                        int timeout,
                                        string proxyServer,
                                        string proxyUser,
                                        string proxyPassword,
                                        bool debug,
                                        string debugDir,
                                        string servicename)
        {
            string sSincTag = "Invia Patsum";
            StringBuilder sbEnvelope = new StringBuilder();

            sbEnvelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\">");
            sbEnvelope.AppendLine("<soapenv:Body>");
            sbEnvelope.Append(GetXMLPatsum(patsumXml));
            sbEnvelope.AppendLine("</soapenv:Body>");
            sbEnvelope.AppendLine("</soapenv:Envelope>");

            String sWebServiceURI = URL_PATSUM;

            if (!String.IsNullOrEmpty(url))
            {
                sWebServiceURI = url;
            }

            String sMessage = sbEnvelope.ToString();

            // The switch defaults to "FALSE" when the property manager is missing or the
            // PATSUM_DEBUG_EMUL property is empty. string2logic decides which texts count as true.
            String sDebugEmul = "FALSE";

            if (ManagerProxy.getInstance() != null && ManagerProxy.getInstance().PropertiesManager != null)
            {
                sDebugEmul = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("PATSUM_DEBUG_EMUL", "", "");

                if (string.IsNullOrEmpty(sDebugEmul))
                {
                    sDebugEmul = "FALSE";
                }
            }

            if (Utility.GenericUtils.string2logic(sDebugEmul))
            {
                // In emulation mode the built request is written to DEBUG\response.xml under the
                // base directory. A modal dialog blocks until the user confirms, and the file is
                // then read back as the message to send, so whatever the file holds at that point
                // is what goes out. File.WriteAllText does not create the DEBUG folder, so it must
                // already exist.
                string sFileName = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DEBUG"), "response.xml");
                System.IO.File.WriteAllText(sFileName, sMessage);
                MessageBox.Show("La richiesta è stata salvata nel file " + sFileName + " , premere ok una volta ricevuto in risposta il nuovo file", "Patient Summary");

                sMessage = System.IO.File.ReadAllText(sFileName);
            }

            var logMessage = sMessage;
            // The request log line starts with the endpoint URL, so the log records where the
            // summary was sent.
            logMessage = "URL: " + sWebServiceURI + " - " + logMessage;

            WriteLog(cfMedico, "InviaPatsum", "Request", logMessage, true);
            try
            {
                CardData cardData = null;
                // Sent with InternalSend's default content type even though the envelope uses the
                // SOAP 1.2 namespace.
                var returnedMessage = InternalSend(GetCertificate(cfMedico, askPin,out cardData), sMessage, sWebServiceURI, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, sSincTag);
                logMessage = returnedMessage;
                logMessage = "Esito invio:" + logMessage;
                WriteLog(cfMedico, "InviaPatsum", "Response", logMessage, true);
                return returnedMessage;
            }
            catch (System.Web.HttpException ew)
            {
                logMessage = "HTTP STATUS CODE:" + ew.GetHttpCode().ToString() + " -  DETAIL:" + ew.Message;
                logMessage = "Esito invio:" + logMessage;
                WriteLog(cfMedico, "InviaPatsum", "Response", logMessage, false);
                throw;
            }
            catch (Exception e)
            {
                logMessage = e.Message;
                logMessage = "Esito invio:" + logMessage;
                WriteLog(cfMedico, "InviaPatsum", "Response", logMessage, false);
                throw;
            }

        }

        /// <summary>
        /// Wraps the patient summary in the same TipoQuery_MMG structure as the patient list query,
        /// but the id is a GUID rather than a timestamp. Only the declaration with uppercase
        /// "UTF-8" is stripped, which differs from the lowercase match in GetXMLFlussi59Bis.
        /// </summary>
        private StringBuilder GetXMLPatsum(string patsumXml)
        {
            string idRichiesta = Guid.NewGuid().ToString();
            string dataCreazione = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ff");

            StringBuilder sbRequest = new StringBuilder();
            sbRequest.AppendLine("<tq:TipoQuery_MMG xmlns:tq=\"http://sanita.regione.tornerix.it/rt_domini_micol_sincronizza/TipoQuery_MMG\">");
            sbRequest.AppendLine("<idRichiesta>" + idRichiesta + "</idRichiesta>");
            sbRequest.AppendLine("<idCanaleSorgente>MMG.1.2.380.1.1.3</idCanaleSorgente>");
            sbRequest.AppendLine("<idCanaleTarget>SVILUPPO_WS.1.2.380.1.1.3</idCanaleTarget>");
            sbRequest.AppendLine("<dataCreazioneRichiesta>" + dataCreazione + "</dataCreazioneRichiesta>");
            sbRequest.AppendLine("<pers>");
            sbRequest.AppendLine("<patientSummary>");
            sbRequest.Append(patsumXml.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", ""));
            sbRequest.AppendLine("</patientSummary></pers>");
            sbRequest.AppendLine("</tq:TipoQuery_MMG>");

            return sbRequest;

        }


        /// <summary>
        /// Injected card data are used by the next GetCertificate that finds no cached certificate.
        /// That call looks up the serial number in the store and applies the PIN, skipping the
        /// CONFIG files and the selection GUI. A certificate that is already cached is not cleared,
        /// so it keeps being returned.
        /// </summary>
        public void SetCardData(CardData carddata)
        {
            _cardData = carddata;
           
        }

        /// <summary>
        /// Deletes the saved serial-number file and drops the cached certificate and card data. The
        /// saved PIN file stays; ClearPinFromFile removes it.
        /// </summary>
        public void ClearCertificate(string cfMedico)
        {
            ClearCertificateIdFromFile(cfMedico);
            _certificate = null;
            if (_cardData != null)
            {
                _cardData = null;
            }
        }

        private void ClearCertificateIdFromFile(string cfMedico)
        {
            // The file is CONFIG\<fiscal code>.xml under the base directory. Despite the
            // extension, it holds only the serial number as plain text.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG", cfMedico + ".xml"));

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

        }

        /// <summary>
        /// Deletes CONFIG\&lt;fiscal code&gt;PIN.xml if it exists. GetPin also calls this when the
        /// PIN dialog is cancelled.
        /// </summary>
        public void ClearPinFromFile(string cfMedico)
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG", cfMedico + "PIN.xml"));

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

        }

        /// <summary>
        /// reserved
        /// </summary>
        public void Init()
        {
        }

        
        public int ContaLettori
        {
            get
            {
                // Number of readers reported by the smartcard manager.
                return _sm.ListReaders().Count;
            }
        }

        public bool CardPresent
        {
            get
            {
                // True when the manager reports any inserted card, the same test CheckCard makes
                // before each real send.
                return _sm.isAnySmartCardInserted();
            }
        }

        /// <summary>
        /// The text is turned into bytes with ASCII encoding, so any non-ASCII character becomes
        /// '?' before XmlSerializer reads it.
        /// </summary>
        public CardData Deserialize(string fileData)
        {
            MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(fileData));
            XmlSerializer serializer = new XmlSerializer(typeof(CardData));
            return (CardData)serializer.Deserialize(stream);
        }

        /// <summary>
        /// After serializing, the stream position is at the end. Resetting it to 0 is what lets
        /// ReadToEnd return the XML instead of an empty string.
        /// </summary>
        public string Serialize(CardData data)
        {
            MemoryStream stream = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(data.GetType());
            serializer.Serialize(stream, data);
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }
        #endregion

        #region private functions

        /// <summary>
        /// Order of lookup: an empty fiscal code throws, then the cached certificate is returned,
        /// then injected card data are used, then the serial number saved in CONFIG is looked up in
        /// the store, and finally the GUI selection runs. Only the last two paths resolve a PIN,
        /// save the serial and PIN files and cache the new card data.
        /// </summary>
        public X509Certificate2 GetCertificate(string cfMedico,bool askPin,out CardData carddata)
        {
            if (String.IsNullOrEmpty(cfMedico))
            {
                throw new Exception("Codice fiscale medico necessario per generare il certificato");
            }
            if (_certificate != null)
            {
                carddata = _cardData;
                return _certificate;
            }

            // The literal "SPECIALIST" turns off the PIN prompt, so the PIN can come only from the
            // saved file.
            if ("SPECIALIST".Equals(cfMedico))
            {
                askPin = false;

            }

            X509Certificate2 cert = null;
            

            // With card data already set, the certificate is fetched by their serial number and
            // their PIN is applied, and no files are written. If the serial is not in the
            // CurrentUser store, null is returned and stored as the cached certificate.
            if(_cardData!=null)
            {
                cert = GetCertificateById(_cardData);
                _certificate = cert;
                carddata = _cardData;
                return _certificate;
            }

            cert = GetCertificateByIdFromStore(cfMedico);


            string message = cert == null ? "NON TROVATO CERTIFICATO PER IL MEDICO" : "TROVATO CERTIFICATO PER IL MEDICO";

            Log.Debug("certificato da content store:" + message);

            if (cert == null)
            {
                // SearchCertificates shows the selection GUI. A null result ends the request with
                // an exception.
                cert = SearchCertificates();

                if (cert == null)
                {
                    Log.Debug("certificato da tessera non disponibile");
                    throw new Exception("Certificato del medico non disponibile");
                }
            }

            CardData newCardData = new CardData();

            newCardData.Id = cert.GetSerialNumberString();

            // Without a prompt, the PIN comes from the saved file. GetPin keeps any non-empty PIN,
            // so with askPin=false and no file the PIN stays null and the certificate is used
            // without setting one. With askPin=true the file is skipped and the user is asked.
            if(!askPin)
            {
                newCardData.Pin = GetPinFromFile(cfMedico);
            }
            newCardData.Pin = GetPin(newCardData, askPin, cfMedico);


            Log.Debug("prima che ci sia pin in carddata:" + newCardData.Id);

            // The certificate is fetched again by serial number so that the PIN is applied to its
            // private key. A wrong PIN throws PinException("WRONG_PIN") here, before anything is
            // saved or cached.
            cert = GetCertificateById(newCardData);

            // Files are written only after the PIN was accepted. A null PIN is written as an empty
            // file, which later reads back as "" and is treated as no PIN by GetPin.
            SaveCertificateIdInFile(cfMedico,newCardData.Id);
            SavePinForCertificateInFile(cfMedico, newCardData.Pin);
           


            _certificate = cert;
            _cardData = newCardData;
            carddata = _cardData;

            return _certificate;
        }

        /// <summary>
        /// Returns null when there is no saved PIN file. Otherwise the whole file text goes through
        /// UnprotectPin.
        /// </summary>
        private string GetPinFromFile(string cfMedico)
        {

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG", cfMedico + "PIN.xml"));

            if (!File.Exists(fileName))
            {
                return null;
            }

            string pin = null;
            using (StreamReader sr = new StreamReader(fileName))
            {
                pin = sr.ReadToEnd();
            }

            return UnprotectPin(pin);
        }

        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope and stores the result as Base64, so only the
        /// same Windows user can recover it. Null or empty input is returned unchanged.
        /// </summary>
        private static string ProtectPin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return pin;
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(pin), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Text that is not Base64, or that DPAPI cannot decrypt, is returned as it was stored. A
        /// file with a plain PIN therefore still works. A file protected by another Windows user
        /// yields the Base64 text itself as the PIN, and the key rejects it as WRONG_PIN.
        /// </summary>
        private static string UnprotectPin(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        private void SavePinForCertificateInFile(string cfMedico,string pin)
        {

            // Despite the variable name, this is the CONFIG folder. It is created if missing, and
            // the StreamWriter overwrites any existing PIN file.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG"));
            if (!Directory.Exists(fileName))
            {
                Directory.CreateDirectory(fileName);
            }

            
            using (StreamWriter sr = new StreamWriter(Path.Combine(fileName, cfMedico + "PIN.xml")))
            {
                sr.Write(ProtectPin(pin));
            }
        }

        private void SaveCertificateIdInFile(string cfMedico, string Id)
        {

            // Same folder handling as the PIN file. The serial number is written with Write, not
            // WriteLine, so GetCertificateByIdFromStore reads it back with no trailing newline.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG"));
            if (!Directory.Exists(fileName))
            {
                Directory.CreateDirectory(fileName);
            }

            
            using (StreamWriter sr = new StreamWriter(Path.Combine(fileName, cfMedico + ".xml")))
            {
                sr.Write(Id);
            }
        }
        

        /// <summary>
        /// Seleziona la smartcard ed estrae il certificato
        /// </summary>
        /// <returns></returns>
        private X509Certificate2 SearchCertificates()
        {
            X509Certificate2 cert = null;

            // When the NAZIONE property equals "TORNERIX", the certificate GUI opens directly. Any
            // other value first shows a progress wizard, which stays open around the GUI call
            // until the using block disposes it.
            string regionName =(string) ManagerProxy.getInstance().PropertiesManager.getResourceForNation("NAZIONE", "");
            if ("TORNERIX".Equals(regionName))
            {

                cert = CertificateManager.GetCertificateWithGui();
            }
            else
            {

                using (MilleWizard wizard = new MilleWizard(MilleWizardType.PROGRESSBAR, new string[] { "CERT.TITLE" }))
                {
                    wizard.ShowUntilDisposed("SHOWSUMMARY");
                    cert = CertificateManager.GetCertificateWithGui();
                }
                
            }
                
            return cert;

            
        }

        /// <summary>
        /// A PIN already in the card data wins. Otherwise the user is asked only when askPin is
        /// true. Cancelling deletes the saved PIN file and throws PinException("CANCEL"), and with
        /// askPin false the result is null.
        /// </summary>
        private string GetPin(CardData carddata,bool askPin,string cfMedico)
        {
            if (!string.IsNullOrEmpty(carddata.Pin)) return carddata.Pin;

            string pin = null;

            if (askPin)
            {
                pin = AskPin();
                if (pin == null)
                {
                    ClearPinFromFile(cfMedico);
                    throw new Millennium.Security.PinException("CANCEL", new Exception("Pin non valido"));
                }
            }

            return pin;
        }

        private void WriteLog(string cfMedico, string servizio, string tipo, string message, bool crypt)
        {
            // Each call sets the LogFileName thread property to "<fiscal code>_<service>", for
            // example "X_RichiestaNRE" when the fiscal code is "X", and then passes
            // CONFIG\log4net.config to AddToLogger before getting the CalreMexLog logger.
            string logName = cfMedico + "_" + servizio;
            log4net.ThreadContext.Properties["LogFileName"] = logName;
            string configFile = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONFIG"), "log4net.config");
            LoggerManager.AddToLogger("CalreMexLog", new FileInfo(configFile));
            log4net.ILog logger = log4net.LogManager.GetLogger("CalreMexLog", "CalreMexLog");
            try
            {
                // With crypt true, the message is encrypted before it is written. Any failure in
                // encrypting or writing is swallowed, so logging never interrupts a service call.
                // Failures in the setup steps above the try are not caught.
                string text = tipo + ": " + (crypt ? Eu.Dedalus.MilleCommons.Utility.Crypto.EncryptText(message) : message) + "\r\n";
                logger.Info(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ottiene l' attributo regioneAppartenenza all' interno dell' xml di risposta
        /// </summary>
        /// <param name="xmlAnagrafica">la risposta a getAnagraficaPazienteEasyWay</param>
        /// <returns>il valore di regioneAppartenenza, null se non trovato</returns>
        private String GetRegioneAppartenenza(String xmlAnagrafica)
        {
            // Finds the first asr:prestazioni element anywhere in the document and returns its
            // regioneAppartenenza attribute. Null means the element is absent. If the element
            // exists without the attribute, the indexer returns null and the InnerText access
            // throws.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlAnagrafica);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("asr", "http://sanita.regione.tornerix.it/regione-pdi/schema/Easyway");

            XmlNode nd = doc.SelectSingleNode("//asr:prestazioni", nsmgr);

            if (nd != null)
            {
                return nd.Attributes["regioneAppartenenza"].InnerText;
            }

            return null;
        }


        /// <summary>
        /// Ritorna il certificato indicato dai dati della carta, impostando il PIN se presente
        /// </summary>
        /// <param name="carddata">dati della carta (numero di serie e PIN)</param>
        /// <returns>null se non lo trova</returns>
        private X509Certificate2 GetCertificateById(CardData carddata)
        {
            // The PIN is applied only when it is non-empty. Any exception while setting it is
            // wrapped as PinException("WRONG_PIN"). A serial number not found in the store returns
            // null without error.
            X509Certificate2 cert = GetCertificateById(carddata.Id);

            if (cert != null)
            {
                try
                { 
                    if (!string.IsNullOrEmpty(carddata.Pin))
                    { 
                        X509Certificate2Extension.SetPinForPrivateKey(cert, carddata.Pin);
                    }
                }
                catch (Exception exc)
                {
                    throw new Millennium.Security.PinException("WRONG_PIN", exc);
                }
            }
                
            

            return cert;
        }

        private X509Certificate2 GetCertificateById(string serialNumber)
        {
            X509Certificate2 cert = null;

            try
            {
                // Searches the CurrentUser "My" store by serial number with validOnly=false, so
                // expired or untrusted certificates still match. Only the first match is returned.
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection collection = x509Store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);

                if (collection.Count > 0)
                {
                    X509Certificate2Enumerator enumerator = collection.GetEnumerator();
                    enumerator.MoveNext();
                    cert = enumerator.Current;
                }

                x509Store.Close();
            }
            catch
            {
            }

           
            return cert;
        }

        /// <summary>
        /// Se c'è un certificato per quel cf mdico lo ritorna senza andare in crypto-api
        /// </summary>
        /// <param name="cfMedico"></param>
        /// <returns></returns>
        private X509Certificate2 GetCertificateByIdFromStore(string cfMedico)
        {
            // The serial number is the full text of CONFIG\<fiscal code>.xml. When that file does
            // not exist, a null serial number is passed on and the lookup returns null.
            string serialNumber = null;

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("CONFIG", cfMedico + ".xml"));

            if (File.Exists(fileName))
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    serialNumber = sr.ReadToEnd();
                }

            }


            return GetCertificateById(serialNumber);
        }

        /// <summary>
        /// Chiede il nuovo pin per la smartcard
        /// </summary>
        /// <returns></returns>
        private string AskPin()
        {
           
            // Any dialog result other than OK returns null, which GetPin treats as a cancel.
            Millennium.Security.frmPIN frm = new Millennium.Security.frmPIN();
            if (frm.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            return frm.PIN;

        }

        private void CheckCard()
        {
            // Called by InternalSend after the forced-response check, so a real send needs an
            // inserted card even when the certificate came from the store.
            if (!_sm.isAnySmartCardInserted())
                throw new Exception("nessuna carta trovata, inserire una smart card nel lettore");
        }


        /// <summary>
        /// Posts the message and returns the decoded body of a 200 reply. A reply with a body but a
        /// failing status becomes HttpException with the status code and body. A failure with no
        /// reply becomes a plain Exception with the message only. Anything else is rethrown after
        /// closing the request stream.
        /// </summary>
        private string InternalSend(X509Certificate certificate,string message,string url,string proxyServer,string proxyUser,string proxyPassword,int timeout,bool debug,string debugDir,string sMethodName,string contentType=null,List<string> headers=null)
        {
            if (string.IsNullOrEmpty(sMethodName))
                sMethodName = "msg";

            // A non-empty forced response for this method name is returned at once, skipping the
            // card check, TLS setup and network.
            string forceresponse = DAO.Millewin.ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("CalreMex", sMethodName, true);
            if(!string.IsNullOrEmpty(forceresponse))            
                return forceresponse;            

            CheckCard();

            if (debug)
            {
                Log.Debug(message);
            }

            // Both settings are process-wide on ServicePointManager. The callback accepts a server
            // certificate only when there are no SSL policy errors, and it stays in force for
            // every later HttpWebRequest in the process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (Object sender, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; //non usare mai SecurityProtocolType.SystemDefault
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            if (headers != null)
            {
                foreach (string h in headers)
                {
                    request.Headers.Add(h);
                }
            }
            
            request.KeepAlive=false;
            // The timeout is given in seconds and converted to milliseconds, so 30 becomes 30000.
            request.Timeout = timeout * 1000;
            request.Method = "POST";
            // text/xml;charset=UTF-8 is the default. A non-empty contentType, as given by the NRE
            // and vaccination calls, replaces it.
            request.ContentType = "text/xml;charset=UTF-8";
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }
           
            

            if (!string.IsNullOrEmpty(proxyServer))
            {
                // The second argument bypasses the proxy for local addresses. Credentials are
                // attached only when a proxy user is given, and an empty proxyServer leaves the
                // request's default proxy in place.
                WebProxy proxy = new WebProxy(proxyServer, true);

                if (!string.IsNullOrEmpty(proxyUser))
                {
                    proxy.Credentials = new System.Net.NetworkCredential(proxyUser, proxyPassword);
                }

                request.Proxy = proxy;
            }

            // The smartcard certificate is presented as the TLS client certificate. With the PIN
            // already applied by GetCertificate, the private key can be used without another
            // prompt.
            request.ClientCertificates.Add(certificate);

            //based on my experience, sending post handshake ssl with https webrequest fails, so we send the request using getRequestStream
            Stream postStream = request.GetRequestStream();

            // StreamWriter writes UTF-8 and WriteLine adds a newline after the message. Closing
            // the writer also closes the request stream, which has to happen before GetResponse
            // sends the request.
            using (StreamWriter writer = new StreamWriter(postStream))
            {
                writer.WriteLine(message);
                writer.Close();
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    try { 
                        if (postStream != null)
                            postStream.Close(); }
                    catch
                    {}
                    
                    if (response == null)
                    {
                        throw new Exception("Nessuna risposta dal server");
                    }

                    // GetResponse already throws WebException for error statuses, so this check
                    // catches other non-200 successes such as 202. That Exception goes to the
                    // general catch below, not to the WebException handler.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(response.StatusDescription);
                    }

                    // The reply charset is chosen from the response headers, with UTF-8 as the
                    // last fallback.
                    Encoding encoding = GetEncodingFromResponse(response);

                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        string rString = reader.ReadToEnd();
                        // Both the request and the decoded reply are logged before returning.
                        LogHttpResponse(request, response, message, rString, sMethodName);
                        return rString;
                    }
                }
            }
            catch (WebException ex)
            {
                try
                {
                    //response couldn't be null cause an exception on last call wouldn't create an else response
                    //but added the check in case the library does something different from my assume
                    if (postStream != null)
                        postStream.Close();
                }
                catch
                {}

                // With no response, as with DNS failures, refused connections or timeouts, only
                // the message survives in a plain Exception, so callers' HttpException handlers do
                // not see these cases.
                if (ex.Response == null)
                {
                    throw new Exception(ex.Message);
                }

                
                using (WebResponse response = ex.Response)
                {
                    // The serialized response and its headers, joined with ";", are written to
                    // DEBUG files only when NRE_WEBSERVICE_DEBUG_EMUL is true. The check applies
                    // to every service, not only NRE.
                    var serializedValue = MilleUtilsExtensionMethods.Serialize<WebResponse>(response, false, null);
                    string responseFile = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DEBUG"), "webrespex.xml");
                    string responseHeaders = response.Headers.ToString().Replace(System.Environment.NewLine, ";");
                    string headersFile = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DEBUG"), "webrespexheaders.txt");

                    string debugEmul = "FALSE";
                    if (ManagerProxy.getInstance() != null && ManagerProxy.getInstance().PropertiesManager != null)
                    {
                        debugEmul = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("NRE_WEBSERVICE_DEBUG_EMUL", "", "");

                        if (string.IsNullOrEmpty(debugEmul))
                        {
                            debugEmul = "FALSE";
                        }
                    }


                    if (Utility.GenericUtils.string2logic(debugEmul))
                    {
                        System.IO.File.WriteAllText(responseFile, serializedValue);
                        System.IO.File.WriteAllText(headersFile, responseHeaders);
                    }
                    string postedcontent = null;
                    
                    using (var responseStream = response.GetResponseStream())
                    {
                        // The error body is read with StreamReader's default UTF-8 detection, not
                        // with GetEncodingFromResponse.
                        postedcontent = new StreamReader(responseStream).ReadToEnd();
                    }
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    LogHttpResponse(request, httpResponse, message, postedcontent, sMethodName);
                    if (httpResponse == null)
                        throw new Exception(postedcontent);
                    // Callers read the status code through GetHttpCode, for example to return the
                    // body of a 500. Because it is thrown inside the WebException handler, the
                    // sibling catch(Exception) below does not catch it again.
                    throw new System.Web.HttpException((int)httpResponse.StatusCode, postedcontent);
                }
            }
            catch (Exception)
            {
                // Covers the no-reply check, the non-200 status and failures while reading. The
                // request stream is closed quietly and the original exception is rethrown
                // unchanged.
                try
                {   //response couldn't be null cause an exception on last call wouldn't create an else response
                    //but added the check in case the library does something different from my assume
                    //with webexception (the last one) most probably it wont, but also common exceptions may be thrown (i.e. attachment too big)

                    if (postStream != null)
                        postStream.Close();
                }
                catch
                { }
                 throw;

            }
        }

        /// <summary>
        /// Chooses the reply encoding in this order: the CharacterSet property, then a charset part
        /// of Content-Type, then Content-Encoding taken as an encoding name, then UTF-8. A name
        /// that Encoding.GetEncoding rejects moves on to the next source, so a Content-Encoding of
        /// "gzip" ends in UTF-8.
        /// </summary>
        private Encoding GetEncodingFromResponse(HttpWebResponse oResponse)
        {
            StringBuilder sb = new StringBuilder();
            Encoding encoding = null;

            string charset = oResponse.CharacterSet;
            string contentType = oResponse.ContentType;
            string contentEncoding = oResponse.ContentEncoding;

            sb.AppendLine("CHARSET:" + charset);
            sb.AppendLine("CONTENT TYPE:" + contentType);
            sb.AppendLine("CONTENT ENCODING:" + contentEncoding);

            if (!string.IsNullOrEmpty(charset))
            {
                try
                {
                    encoding = Encoding.GetEncoding(charset);
                }
                catch (ArgumentException)
                {
                    encoding = null;
                }
            }

            if (encoding == null)
            {
                if (!string.IsNullOrEmpty(contentType))
                {
                    // The parts of Content-Type are split on ';' and the first part starting with
                    // "charset", in any case, is used.
                    string charsetPart = contentType.Split(';').FirstOrDefault(oContentTypePart => oContentTypePart.Trim().StartsWith("charset", StringComparison.OrdinalIgnoreCase));
                    if (charsetPart != null)
                    {
                        string charsetPartValue = charsetPart.Trim().Substring("charset".Length).Trim();
                        try
                        {
                            encoding = Encoding.GetEncoding(charsetPartValue);
                        }
                        catch (ArgumentException)
                        {
                            encoding = null;
                        }
                    }
                    else
                    {
                        encoding = null;
                    }
                }
                else
                {
                    encoding = null;
                }
            }

            if (encoding == null)
            {
                if (!string.IsNullOrEmpty(contentEncoding))
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(contentEncoding);
                    }
                    catch (ArgumentException)
                    {
                        encoding = null;
                    }
                }
            }

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            // The header values and the chosen encoding's name and code page are written to the
            // debug log for every successful reply.
            sb.AppendLine(string.Format("ENCODING USED:{0} {1}", encoding.EncodingName, encoding.CodePage));

            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(sb.ToString(), "AUTISM_LOG", "", "", false);
            return encoding;
        }

        #endregion
    }
}
