/*
 * Requests a lot from the SAC service, through the national endpoint or a custom one, and turns
 * every failure into a LottiNreException with a LottiNreManager code. PrendiLotto builds the port
 * with url, credentials and an optional client certificate, then sets the process-wide default
 * proxy and calls richiestaLotto. It logs the captured SOAP traffic, and falls back to
 * InternalParseRicevutaManualmente when the proxy returned nothing but a response document was
 * captured. The client certificate comes from the constructor or, for Bolzano with a configuration
 * flag, from the certificate store by serial number.
 */
using System;
using System.Linq;
using Millennium.Log;
using log4net;
using TraceExtension;
using System.Xml;

using Millennium.LottiNre.RichiestaLottoServiceReference;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using System.Xml.Xsl;
using DAO.Millewin;

namespace Millennium.LottiNre.regionalizzazioni
{
    /// <summary>
    /// Classe per speicalizzazione del comportamento per il partner applicativo "Sistema di Accoglienza Centrale (SAC)", ossia SOGEI
    /// </summary>
    public class GetLottoSAC : AbstractGetLotto
	{


		/// <summary>
		/// National default endpoint, used whenever the configured or supplied url is empty.
		/// </summary>
		private const string LOTTI_URL = "https://mirservice.sanita.finanze.it/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort";
		private string url = null;
        private X509Certificate2 SSLClientCertificate = null;

        /// <summary>
        /// Takes the endpoint from the national sac_nre_url property and sets no client
        /// certificate, so only the Bolzano branch of GetRegionalSSLClientCertificate can supply
        /// one.
        /// </summary>
        public GetLottoSAC( bool isNRC = false):base(isNRC)
        {
            url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "sac_nre_url");
            if (string.IsNullOrEmpty(url)) url = LOTTI_URL;
        }

        /// <summary>
        /// A null or empty customUrl falls back to LOTTI_URL. A non-null certificate passed here
        /// takes precedence over any region lookup.
        /// </summary>
        public GetLottoSAC(string customUrl, X509Certificate2 customSSLClientCertificate = null,  bool isNRC = false) : base(isNRC)
        {
            url = customUrl;
            if (string.IsNullOrEmpty(url)) url = LOTTI_URL;
            SSLClientCertificate = customSSLClientCertificate;
        }

        private X509Certificate2 GetRegionalSSLClientCertificate(string codRegione)
        {
            X509Certificate2 cert = null;            

            // The constructor certificate wins; next comes Bolzano with its flag property enabled.
            // Any other region gets null, and the request then goes without a client certificate.
            // codRegione must not be null when no certificate was supplied.
            if (SSLClientCertificate != null)
            {
                cert = SSLClientCertificate;
            }
            else if (codRegione.Equals(GetLottoFactory.BOLZANO) && IsDematMillelight((string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "Bolzano_Demat_Millelight", codRegione)))
            {
                // Recupero parametri di configurazione per uso corretto certificato SSL (local)
                string s_Cert_store_location_for_local_debug = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "Cert_store_location_for_local_debug", codRegione);

                // LETTURA PARAMETRI da Resources. se DB_DELETE(NULL) si applica il settaggio default
                bool Cert_store_location_for_local_debug = "1".Equals(s_Cert_store_location_for_local_debug);
                                
                // Recupero Certificato SSL (local)/(PROD)
                string s_Bolzano_Certificate_SerialNumber = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "Bolzano_Certificate_SerialNumber", codRegione);                
                // Only "1" in Cert_store_location_for_local_debug sets the flag; a missing or
                // different value leaves it false.
                cert = LoadCertificate(Cert_store_location_for_local_debug, s_Bolzano_Certificate_SerialNumber);
            }
            return cert;
        }

        private static bool IsDematMillelight(string DematMillelight)
        {
            if (string.IsNullOrEmpty(DematMillelight)) return false;
            // Substring test on the literal list: "si", "yes", "1" and "True" return true, while
            // "no" or "TRUE" return false.
            return "1|True|true|yes|si".Contains(DematMillelight);
        }

        private X509Certificate2 LoadCertificate(bool Cert_store_location_for_local_debug, string s_Bolzano_Certificate_SerialNumber)
        {
            X509Certificate2 cert = null;
            string serialNumber = s_Bolzano_Certificate_SerialNumber;
            // An empty serial number skips the store lookup and returns null.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                cert = ManagerProxy.getInstance().CertManager.getResourceFromStore(serialNumber, Cert_store_location_for_local_debug);
            }
            return cert;
        }

        #region FUNZIONI BASE
        public override LottoRicevutaNRE PrendiLotto(string cfMedico, string codRegione, string identificativoLotto, string user, string pwd, string ProxyServer = "", string ProxyUser = "", string ProxyPassword = "")
		{
            logger.Debug("PrendiLottoSAC START");

            //01. HTTPS Callback 
            // validazione del Certificato HTTPS affidata alla piattaforma
            System.Net.ServicePointManager.ServerCertificateValidationCallback = null;

            //02. aggiunta per versione NRG
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //03. Inizializzazione servizio
            RichiestaLottoServiceReference.nreRichiestaLottoPort port;
			// Setup failures become LOTTI_ERR_HTTP so callers see one code for configuration problems.
			try
            {
                port = new RichiestaLottoServiceReference.nreRichiestaLottoPort();
                port.Url = url;
                port.Username = user;
                port.Password = pwd;
                                
                // aggiunta certificato SSL (eventuale)
                X509Certificate2 cert = GetRegionalSSLClientCertificate(codRegione);
                if (cert != null) port.ClientCertificates.Add(cert);
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_HTTP, e.Message);
            }

            // Impostazione del Web Proxy in base alla stazione
            WebRequest.DefaultWebProxy = null;
            // The default proxy is cleared first, so a proxy from an earlier call never carries
            // over. When ProxyServer is set, local addresses bypass the proxy. Credentials are
            // attached only when ProxyUser is non-empty, even if the password is empty.
            if (!string.IsNullOrEmpty(ProxyServer))
            {
                WebProxy proxySettings = new WebProxy(ProxyServer, true);

                if (!string.IsNullOrEmpty(ProxyUser))
                    proxySettings.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);

                WebRequest.DefaultWebProxy = proxySettings;
            }

            // Esecuzione del servizio Web del SAC
            LottoRicevutaNRE risposta = null;
			try
            {                
				// Costruisco la richiesta di lotto
				LottoRichiestaNRE richiesta = new LottoRichiestaNRE();
				richiesta.CFMedico = cfMedico;
				richiesta.CodRegione = codRegione;
				richiesta.IdentificativoLotto = identificativoLotto;

				// Eseguo la richiesta di lotto
				risposta = port.richiestaLotto(richiesta);
			}
            catch (Exception exc)
            {
                logger.Error(exc.Message, exc);

                // The code is chosen from the message text alone: "Rejected by policy" gives
                // LOTTI_ERR_SERV_AUTHENTICATION_ERROR, and an unrecognised message gives
                // LOTTI_ERR_HTTP.
                int errorCode = DecodeErrorCodeFromMessage(exc.Message);
                throw new LottiNreException(errorCode, "Richiesta Lotto al SAC fallita.\nDescrizione eccezione: " + exc.Message);
			}
			finally
			{
				// This runs whether the call succeeded or threw, so failed exchanges are logged
				// too.
				if (TraceExtension.TraceExtension.XmlRequest != null)
				{
					LoggerObject l = new LoggerObject(TraceExtension.TraceExtension.XmlRequest.InnerXml, cfMedico, codRegione);
					loggerRequest.Info(l);
				}

				if (TraceExtension.TraceExtension.XmlResponse != null)
				{
					LoggerObject l = new LoggerObject(TraceExtension.TraceExtension.XmlResponse.InnerXml, cfMedico, codRegione);
					loggerRequest.Info(l);
				}
			}

            // When the generated proxy returned no object but a response document was captured,
            // that document is parsed by hand. The parsing runs outside the try, so its exceptions
            // reach the caller unchanged.
            if (risposta == null && TraceExtension.TraceExtension.XmlResponse != null)
            {
                risposta = InternalParseRicevutaManualmente(TraceExtension.TraceExtension.XmlResponse);
            }
            if (risposta == null)
            {
                logger.Error("Richiesta lotto: Risposta nulla");
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_SOAP, "Richiesta lotto: Risposta nulla");
            }
            // Null response and non-"00" result both use LOTTI_ERR_SOAP; the service text and code go into the
            // message.
            if (!"00".Equals(risposta.CodEsito))
            {
                logger.Error("Richiesta lotto: Esito non buono. Ricevuto codice " + risposta.CodEsito);
                // For example, CodEsito "01" with an empty Esito produces the message " (01)".
                string s = string.IsNullOrEmpty(risposta.Esito) ? "" : risposta.Esito;
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_SOAP, s + " (" + risposta.CodEsito + ")");
            }

			return risposta;
		}

        private int DecodeErrorCodeFromMessage(string message)
        {
            // Checked in this order; a message matching several phrases gets the first code, e.g.
            // "password scaduta" with "credenziali invalide" gives LOTTI_ERR_SERV_PASSW_EXPIRED.
            if (message.ToLower().Contains("rejected by policy")) return LottiNreManager.LOTTI_ERR_SERV_AUTHENTICATION_ERROR;
            else if (message.ToLower().Contains("password scaduta")) return LottiNreManager.LOTTI_ERR_SERV_PASSW_EXPIRED;
            else if (message.ToLower().Contains("utente scaduto") || message.ToLower().Contains("utente disabilitato")) return LottiNreManager.LOTTI_ERR_SERV_USER_DISABLED;
            else if (message.ToLower().Contains("credenziali invalide")) return LottiNreManager.LOTTI_ERR_SERV_CRED_NOT_VALID;
            else if (message.ToLower().Contains("utente non valido")) return LottiNreManager.LOTTI_ERR_SERV_USER_INVALID;
            else return LottiNreManager.LOTTI_ERR_HTTP;
        }
        #endregion



        private LottoRicevutaNRE InternalParseRicevutaManualmente(XmlDocument xmlDoc)
        {
            LottoRicevutaNRE ret = new LottoRicevutaNRE();

            // The prefixes bind the SOAP envelope and three SAC namespaces. The XPath queries
            // below match on these namespaces, not on whatever prefixes the document itself uses.
            XmlNamespaceManager mgr = new XmlNamespaceManager(xmlDoc.NameTable);
            mgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            mgr.AddNamespace("ns3", "http://lottorichiesta.wsdl.nre.mirsac.sanita.finanze.it");
            mgr.AddNamespace("p666", "http://lottorichiesta.wsdl.nre.mirsac.sanita.finanze.it/wsdl/");
            mgr.AddNamespace("p328", "http://lottoricevuta.xsd.nre.mirsac.sanita.finanze.it");

            // verifica se esiste SOAP-BODY            
            XmlNode body = xmlDoc.SelectSingleNode("//soapenv:Envelope/soapenv:Body", mgr);

            // verifica se la risposta è un richiestaLottoResponse            
            XmlNode n = null;
            // The receipt may sit in a richiestaLottoResponse wrapper in either of two namespaces,
            // or directly in the Body, which is then searched as it is.
            if (body.SelectSingleNode("p666:richiestaLottoResponse", mgr) != null)
            {
                n = body.SelectSingleNode("p666:richiestaLottoResponse", mgr);
            }
            else
            {
                if (body.SelectSingleNode("ns3:richiestaLottoResponse", mgr) != null)
                {
                    n = body.SelectSingleNode("ns3:richiestaLottoResponse", mgr);
                }
                else
                {
                    n = body;
                }
            }

            // verifica se la risposta contiene un LottoRicevutaNRE
            if (n.SelectSingleNode("p328:LottoRicevutaNRE", mgr) != null)
            {
                n = n.SelectSingleNode("p328:LottoRicevutaNRE", mgr);
            }

            // lettura dell'esito e dei dati del lotto
            XmlNode codiceEsito = n.SelectSingleNode("p328:CodEsito", mgr);
            ret.CodEsito = codiceEsito.InnerText;
            // On "00" only the lot fields are filled, otherwise only Esito; PrendiLotto then puts
            // Esito into its exception message.
            if ("00".Equals(ret.CodEsito))
            {
                ret.CodRegione = n.SelectSingleNode("p328:CodRegione", mgr).InnerText;
                ret.CodRagLotto = n.SelectSingleNode("p328:CodRagLotto", mgr).InnerText;
                ret.IdentificativoLotto = n.SelectSingleNode("p328:IdentificativoLotto", mgr).InnerText;
                ret.CodLotto = n.SelectSingleNode("p328:CodLotto", mgr).InnerText;
            }
            else
            {
                ret.Esito = n.SelectSingleNode("p328:Esito", mgr).InnerText;
            }
            return ret;
        }
    }
}
