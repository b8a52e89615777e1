/*
 * Exposes health-card reader access and health-service requests to COM clients, and handles
 * incoming event notifications. Most public methods forward to the single TornerixManager and turn
 * HttpException and PinException into returned strings instead of throwing. Notification reads
 * values from an event XML and posts an XML body to a configured REST endpoint. When the reply
 * carries a matching identifier, it inserts or updates a database row through MilleDbStorage.
 * InviaSchedaValutazioneSanitaria deserializes an XML record, gets a token from JwtToken, then
 * posts the record as JSON through invioScheda. Before each REST call, the process-wide
 * ServicePointManager certificate and protocol settings are reset.
 */
using HealthCardInterop;
using log4net;
using Millennium.PDS.Contract;
using MilleBridge;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Utility;
using X1V1Gateway;
using static nhvjlPBkgdmCa8fFK4E.tTdxiMBtfl7gmn8GKNA;

namespace CalreMex
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach members
    /// through IHealthCardGateway, IPdsNotification or late binding.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CalreMex.1.0")]
    [ComVisible(true)]
    public class CalreMex : IHealthCardGateway, IPdsNotification
    {
		/// <summary>
		/// Assigned in the constructor only when the logging configuration file exists; otherwise
		/// it stays null.
		/// </summary>
		private static ILog log;
		/// <summary>
		/// One manager instance per object serves every card and web-service call and is
		/// initialized in the constructor.
		/// </summary>
		private TornerixManager manager;

		/// <summary>
		/// Together with debugDir, forwarded to each manager web-service call except
		/// GetCertificate.
		/// </summary>
		private bool debug;
        private string debugDir;
        /// <summary>
        /// Parsed once at construction from the Mille DSN connection string; used by Notification's
        /// storage and by CreateConnection.
        /// </summary>
        private DBConnectionParams connectionParams;
        /// <summary>
        /// Only set inside Notification, just before CreateConnection is called; until then it is
        /// null.
        /// </summary>
        private DbProviderFactory providerFactory;

        public bool Debug
        {
            get
            {
                return debug;
            }
            set
            {
                debug = value;
            }
        }

        public string Debugdir
        {
            get
            {
                return debugDir;
            }
            set
            {
                debugDir = value;
            }
        }

        /// <summary>
        /// Loads the connection parameters, optionally configures logging, then calls manager.Init,
        /// so the reader state is ready before any member is used.
        /// </summary>
        public CalreMex()
        {
            manager = new TornerixManager();
            connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            if (File.Exists(NEKBIUHKHJ(564979649 ^ 564969987)))
            {
                // ConfigureAndWatch reloads the log4net settings whenever the file changes, so
                // logging can be retuned without restarting the host.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NEKBIUHKHJ(unchecked(-(1560341955)) ^ -1560332339)), NEKBIUHKHJ(-1461199005 ^ -1461192031))));
                log = LogManager.GetLogger(typeof(CalreMex));
            }
            manager.Init();
        }

        public int ContaLettori
        {
            get { return manager.ContaLettori; }
        }

        public bool CardPresent
        {
            get { return manager.CardPresent; }
        }

        /// <summary>
        /// Returns the serialized card data on success. Failures also come back as strings, so the
        /// caller has to inspect the content.
        /// </summary>
        public string GetCertificate(string cfMedico, bool askPin)
        {
            try
            {
                CardData cardData;
                this.manager.GetCertificate(cfMedico, askPin, out cardData);
                return this.manager.Serialize(cardData);
            }
            catch (Millennium.Security.PinException)
            {
                // After a PIN error, ClearPinFromFile is called for this doctor code before the
                // fixed error string is returned.
                this.manager.ClearPinFromFile(cfMedico);
                return NEKBIUHKHJ(2009487503 ^ 2009497231);
            }
            catch (Exception ex)
            {
                // Any other failure returns a fixed prefix followed by the exception message.
                return NEKBIUHKHJ(1011908202 >> 3 ^ 126495227) + ex.Message;
            }
        }

        public string GetListaPazienti(string cfMedico, string dataInizio, string dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
		{
			// A fixed culture with its own separator and patterns makes date parsing independent
			// of the machine locale.
			System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(NEKBIUHKHJ(594269773 ^ 622670174 ^ 108446039));
			ci.DateTimeFormat.DateSeparator = NEKBIUHKHJ(-1890122761 ^ -1890114139);
			ci.DateTimeFormat.ShortDatePattern = NEKBIUHKHJ(unchecked(120605418 - 498130121) ^ -377533775);
			ci.DateTimeFormat.LongDatePattern = NEKBIUHKHJ(-753541610 ^ -753534330);
			DateTime? dtInizio = null;
			// A null or empty date leaves the bound null, so the manager receives no start or end
			// limit.
			if (!String.IsNullOrEmpty(dataInizio))
				dtInizio = DateTime.Parse(dataInizio, ci);


			// Parsing sits outside the try, so a malformed date throws FormatException to the
			// caller instead of returning a string.
			DateTime? dtFine = null;
			if (!String.IsNullOrEmpty(dataFine))
				dtFine = DateTime.Parse(dataFine, ci);
			try
			{
				// Each forwarding method passes the debug settings plus a fixed string of its own
				// as the last argument.
				return manager.GetListaPazienti(cfMedico, dtInizio, dtFine, stato, url, askPin, timeout
				, proxyServer, proxyUser, proxyPassword, debug, debugDir, NEKBIUHKHJ(1508979409 >> 5 ^ 47165390));
			}
			catch (System.Web.HttpException htex)
			{
				return htex.Message;
			}
			catch (Millennium.Security.PinException)
			{
				return NEKBIUHKHJ(unchecked(-1937556204 + 2126541497) ^ 188975435);
			}
		}	

		/// <summary>
		/// Only HttpException and PinException are converted; any other exception propagates to the
		/// COM caller.
		/// </summary>
		public string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {

            try
            {
                return manager.GetAnagraficaPaziente(cfMedico, cfPaziente, sessoPaziente, url, askPin, timeout
                    , proxyServer, proxyUser, proxyPassword, debug, debugDir, NEKBIUHKHJ(618539768 ^ 618531914));
            }
            catch (System.Web.HttpException htex)
            {
                return htex.Message;
            }
            catch (Millennium.Security.PinException)
            {
                return NEKBIUHKHJ(1881079483 ^ 1881069629);
            }
        }


        public string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            try
            {
                return manager.GetAnagraficaPazienteById(cfMedico, idPaziente, url, askPin, timeout,
                                                            proxyServer, proxyUser, proxyPassword,
                                                            debug, debugDir, NEKBIUHKHJ(-1077895776 ^ -1077888238));
            }
            catch (System.Web.HttpException htex)
            {
                return htex.Message;
            }
            catch (Millennium.Security.PinException)
            {
                return NEKBIUHKHJ(-1914945634 ^ 277318499 ^ -1654943109);
            }
        }

        /// <summary>
        /// Unlike its siblings, this method catches every exception, and an HttpException yields a
        /// fixed string rather than its message.
        /// </summary>
        public string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            try
            {
                return manager.GetEsenzioniPaziente(cfMedico, cfPaziente, url, askPin, timeout
                    , proxyServer, proxyUser, proxyPassword, debug, debugDir, NEKBIUHKHJ(unchecked(-(1287309998)) ^ -1287318648));
            }
            catch (System.Web.HttpException)
            {
                return NEKBIUHKHJ(-957960582 ^ -957970064);
            }
            catch (Millennium.Security.PinException)
            {
                return NEKBIUHKHJ(unchecked(-(1287309998)) ^ -1287318572);
            }
            catch (Exception)
            {
                return NEKBIUHKHJ(unchecked(655903440 + -367711625) ^ 288182861);
            }
        }

        public string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
		{
			try
			{
				// The url argument is discarded: the manager always receives an empty string here.
				url = String.Empty;
				return manager.GetNre(cfMedico, tipo, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, debug, debugDir, NEKBIUHKHJ(unchecked(-(737830755)) ^ -737820733));
			}
			catch (System.Web.HttpException htex)
			{
				return htex.Message;
			}
			catch (Millennium.Security.PinException)
			{
				return NEKBIUHKHJ(1468608895 ^ -1499664241 ^ -250222730);
			}
        }

        public string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            try
            {
                return manager.InviaPatientSummary(cfMedico, patsumXml, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, debug, debugDir, NEKBIUHKHJ(1654527256 ^ 1654534752));

            }
            catch (System.Web.HttpException htex)
            {
                return htex.Message;
            }
            catch (Millennium.Security.PinException)
            {
                return NEKBIUHKHJ(-1940361750 ^ -1940370580);
            }
        }

        public string GetLibrettoVaccinalePaziente(string cfMedico,
												   string idMedico,
												   string idPaziente,
                                                   string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            try
            {
                // Unlike the other forwarding calls, no fixed trailing string is passed.
                return manager.GetLibrettoVaccinalePaziente(cfMedico, idMedico, idPaziente, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, debug, debugDir);

            }
            catch (System.Web.HttpException htex)
            {
                return htex.Message;
            }
            catch (Millennium.Security.PinException)
            {
                return NEKBIUHKHJ(1661465914 ^ 1661457340);
            }
        }

		/// <summary>
		/// Reads two hex digits per character. For example, "4142" gives 0x41 = 65 'A' and 0x42 =
		/// 66 'B', so "AB". Empty input returns "". An odd length makes Substring throw on the last
		/// digit, and non-hex text makes ToUInt32 throw FormatException.
		/// </summary>
		public static string ConvertHexToString(string HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Doubles each single quote, so O'Brien becomes O''Brien inside a quoted SQL literal. Null
        /// stays null and concatenates as nothing.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns the raw REST reply, or an empty string when the call fails before a reply
        /// arrives. Errors after the XML is read are logged, not thrown.
        /// </summary>
        public string Notification(string evento, string datiXml, string custom)
        {
            string Response = string.Empty;
            //prendo i valori
            var x = new XmlDocument();
            // Loading and node selection sit outside the try, so malformed datiXml or a missing
            // node throws to the caller.
            x.LoadXml(datiXml);
            string MaskedBarcode = x.SelectSingleNode(NEKBIUHKHJ(unchecked(1716885397 + 1793765831) ^ -784306442)).InnerText;
            // Both values arrive hex-encoded and are turned back into text with
            // ConvertHexToString.
            var cod_diag = ConvertHexToString(x.SelectSingleNode(NEKBIUHKHJ(-286881834 ^ -286875634)).InnerText);
            var info_esito = ConvertHexToString(x.SelectSingleNode(NEKBIUHKHJ(1373627583 ^ 1373621429)).InnerText);

            // This is a process-wide setting: it accepts only certificates with no policy errors,
            // allows TLS 1.0 to 1.2, and affects every later request in the process.
            ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;
            try
            {
				//recupero l'endpoint
				string endpoint = string.Empty;
                // A non-empty second resource value overrides the endpoint. Otherwise the base
                // address gets a fixed suffix.
                string baseMilleApiRestEndpoint = (string)X1V1GatewayUtils.GetX1V1Resource(NEKBIUHKHJ(-699768505 ^ -699774607), NEKBIUHKHJ(1133483997 ^ -988702526 ^ -2036455593), NEKBIUHKHJ(~1076298901 ^ -1076308996), "");
                string test = (string)X1V1GatewayUtils.GetX1V1Resource(NEKBIUHKHJ(-1665088537 ^ -1665078319), NEKBIUHKHJ(-1817401515 ^ -1817407489), NEKBIUHKHJ(-1703921087 ^ -1703931177), "");
                if (!string.IsNullOrEmpty(test))
                {
					endpoint = test;
                }
                else
                {
					endpoint = baseMilleApiRestEndpoint + NEKBIUHKHJ(-1176250631 ^ -1176240587);
                }
				//preparo la request
				var BodyXml = new StringBuilder(327);
				BodyXml.AppendLine(NEKBIUHKHJ(unchecked(-(1287309998)) ^ -1287316084));
                BodyXml.AppendLine(NEKBIUHKHJ(-957960582 ^ -957970536));
                BodyXml.AppendLine(NEKBIUHKHJ(-1561748098 ^ -1561741456));
                BodyXml.AppendLine(NEKBIUHKHJ(-35433248 ^ -35422508));
                // Only MaskedBarcode varies. The other fragments are fixed, and each AppendLine
                // adds a newline.
                BodyXml.AppendLine(NEKBIUHKHJ(1213619319 ^ 1213625883) + MaskedBarcode + NEKBIUHKHJ(-83716919 << 3 ^ -669741846));
                BodyXml.AppendLine(NEKBIUHKHJ(unchecked(120510530 + 926475480) ^ 1046976466));
                BodyXml.AppendLine(NEKBIUHKHJ(unchecked(-(737830755)) ^ -737823841));
                BodyXml.AppendLine(NEKBIUHKHJ(-699768505 ^ -699774355));

				string body = BodyXml.ToString();

				// log chiamata
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(body, NEKBIUHKHJ(-1593553443 << 2 ^ -2079252510), NEKBIUHKHJ(-1665088537 ^ -1665079117), NEKBIUHKHJ(-911919291 >> 1 ^ -455954234), false);
				// eseguo la chiamata
				var client = new RestClient();
                client.Options.BaseUrl = new Uri(endpoint);
                // RestSharp's MaxTimeout is in milliseconds, so the call gives up after 3 seconds.
                client.Options.MaxTimeout = 3000;
                client.Authenticator = new HttpBasicAuthenticator(NEKBIUHKHJ(1967727325 ^ 1967720877), NEKBIUHKHJ(unchecked(-(1741151013)) ^ -1741156437));
				var request = new RestRequest();
				request.Method = Method.Post;
				request.AddHeader(NEKBIUHKHJ(-1218785289 << 6 ^ -692857276), NEKBIUHKHJ(-1412590924 ^ -1360605807 ^ 86734009));
				request.AddParameter(NEKBIUHKHJ(-546655982 << 6 ^ -626233490), body, ParameterType.RequestBody);
				// A null response leaves Response null. LoadXml below then throws, and the catch
				// logs the failure.
				Response = client.Execute(request)?.Content;
                // log chiamata
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(Response, NEKBIUHKHJ(-1140722979 ^ -1140729269), NEKBIUHKHJ(-149878805 ^ -149869377), NEKBIUHKHJ(-739126724 ^ 1975400129 ^ -1504718951), false);

                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(Response);
                // Registers two prefixes so the XPath on the next lines can resolve prefixed
                // element names.
                var mgr = new XmlNamespaceManager(xmldoc.NameTable);
                mgr.AddNamespace(NEKBIUHKHJ(-753541610 ^ -753536492), NEKBIUHKHJ(-957960582 ^ -957971856));
                mgr.AddNamespace(NEKBIUHKHJ(-1160521163 << 6 ^ -1258913362), NEKBIUHKHJ(-588931133 ^ -588934461));
                var idPrescrizioneSunshine = xmldoc.SelectSingleNode(NEKBIUHKHJ(unchecked(1753047822 + 119934618) ^ 1872977396), mgr)?.InnerText;

                // A database write happens only when the identifier exists and starts with the
                // fixed prefix. Any other reply is returned as is.
                if (!string.IsNullOrEmpty(idPrescrizioneSunshine) && idPrescrizioneSunshine.StartsWith(NEKBIUHKHJ(-579372135 << 4 ^ -680029012)))
                {
					// se ok -> update con idprescrizione salvato in DB

					using(MilleDbStorage storage=new MilleDbStorage(connectionParams))
					{
						// The field is set so that CreateConnection can build a connection from
						// the storage's provider.
						providerFactory = storage.ProviderFactory;
						using (DbConnection connection = CreateConnection())
						{
							// A null scalar means no row exists for this cod_diag. A new row is
							// then inserted with a getUid6 id, info_esito and the identifier.
							// Otherwise only the identifier of the existing row is updated.
							if (storage.ScalarExecute(NEKBIUHKHJ(-1077895776 ^ -1077890842) + EscapeSql(cod_diag) + NEKBIUHKHJ(1795337674 ^ 1795326974)) == null)
							{
								storage.SqlExecute(NEKBIUHKHJ(98097567 ^ 98105253) + EscapeSql(cod_diag) + NEKBIUHKHJ(~1076298901 ^ -1076308890) + MilleBridgeUtility.getUid6() + NEKBIUHKHJ(887827795 ^ 887816799) + EscapeSql(info_esito) + NEKBIUHKHJ(-957960582 ^ -957972126) + EscapeSql(idPrescrizioneSunshine) + NEKBIUHKHJ(-1160521163 << 6 ^ -1258904876));
							}
							else
							{
								storage.SqlExecute(NEKBIUHKHJ(-35433248 ^ -35423362) + EscapeSql(idPrescrizioneSunshine) + NEKBIUHKHJ(-2088709119 ^ -2088698909) + EscapeSql(cod_diag) + NEKBIUHKHJ(unchecked(-(-1166039484)) ^ 1166047112));
							}
						}
					}
                }
            }
            catch (Exception htex)
            {
                // Every failure after the endpoint lookup ends here. It is logged as a response
                // and swallowed, and Response keeps whatever was already assigned.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(htex.Message, NEKBIUHKHJ(-546655982 << 6 ^ -626234346), NEKBIUHKHJ(-1561748098 ^ -1561743904), NEKBIUHKHJ(~-504883222 ^ 504873841), false);
            }



            return Response;
        }

        /// <summary>
        /// Precondition: providerFactory must already be set, or this throws
        /// NullReferenceException. The returned connection is open, and the caller must dispose it.
        /// </summary>
        protected internal DbConnection CreateConnection()
        {
            DbConnection cnn = providerFactory.CreateConnection();
            cnn.ConnectionString = connectionParams.ConnectionString();
            cnn.Open();
            return cnn;
        }

        /// <summary>
        /// An empty return means the record was accepted; any other string describes the failure.
        /// </summary>
        public string InviaSchedaValutazioneSanitaria(string xml)
        {
            SchedaTSE scheda = null;
            XmlSerializer serializer = new XmlSerializer(typeof(SchedaTSE));
            using (StringReader reader = new StringReader(xml))
            {
                // Deserialization sits outside the try, so XML that does not match SchedaTSE
                // throws InvalidOperationException to the caller.
                scheda = (SchedaTSE)serializer.Deserialize(reader);
            }

            try
            {
                // JwtToken returns an empty string on failure, and the send still runs with that
                // empty token.
                string token = JwtToken();
                return invioScheda(scheda, token);
            }
            catch (Exception e)
            {
                // Exceptions from either step come back wrapped between two fixed strings.
                return NEKBIUHKHJ(-235709231 ^ -235705237) + e.Message + NEKBIUHKHJ(unchecked(-640536226 + -427078697) ^ -1067627035);
            }
        }

        /// <summary>
        /// Returns an empty string when the reply's status is true; otherwise it returns the error
        /// description or an exception message.
        /// </summary>
        private string invioScheda(SchedaTSE scheda, string token)
        {
            ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            // A region resource can override the URL; an empty value falls back to a fixed
            // default.
            string urlInvioScheda = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(NEKBIUHKHJ(-1515099195 ^ -1515109389), NEKBIUHKHJ(-1090812511 ^ -1090800265), "");
            if (string.IsNullOrEmpty(urlInvioScheda))
            {
                urlInvioScheda = NEKBIUHKHJ(unchecked(-1937556204 + 2126541497) ^ 188981043);
            }

            RestClient client = new RestClient(urlInvioScheda);
            RestRequest request = new RestRequest
            {
                Method = Method.Post
            };

            request.AddJsonBody(scheda, NEKBIUHKHJ(-1438081783 >> 4 ^ -89868164));
            // The header value is a fixed prefix followed by the token from JwtToken.
            request.AddHeader(NEKBIUHKHJ(unchecked(-2034513083 + 2040039274) ^ 5530495), NEKBIUHKHJ(1011908202 >> 3 ^ 126500387) + token);
            // Execute runs outside the inner try, so any exception it raises reaches the catch in
            // InviaSchedaValutazioneSanitaria.
            RestResponse response = client.Execute(request);


            try
            {
                // The record is serialized again only for the request log, using default
                // JsonConvert settings.
                var requestBody = JsonConvert.SerializeObject(scheda);
                //log chiamata api
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(urlInvioScheda + NEKBIUHKHJ(-1077895776 ^ -1077891168) + requestBody, NEKBIUHKHJ(1213619319 ^ 1213618099), NEKBIUHKHJ(1750045471 ^ 1750049043), NEKBIUHKHJ(1213619319 ^ 1213626131), false);
                //log risposta api
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, NEKBIUHKHJ(1795337674 ^ 1795335694), NEKBIUHKHJ(1881079483 ^ 1881066679), NEKBIUHKHJ(unchecked(-1545871856 + -702825295) ^ 2046276005), false);


                // Null content makes DeserializeObject throw, and empty content yields null so
                // resp.status throws. Both cases end in the catch, which returns the message.
                var resp = JsonConvert.DeserializeObject<SchedaTseResponse>(response.Content, settings);
                if (resp.status)
                {                    
                    return string.Empty;
                }
                else
                {
                    // This throw is caught just below, so the service's description becomes the
                    // return value.
                    throw new Exception(resp.err_status_message.description);
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns the token when the service reports success. Every failure, including a status of
        /// false, yields an empty string.
        /// </summary>
        private string JwtToken()
        {
            ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };


            // Same override-or-default lookup as the send URL: an empty resource value selects a
            // fixed URL.
            string urlToken = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(NEKBIUHKHJ(~-1180079834 ^ 1180090095), NEKBIUHKHJ(~-614234139 ^ 614222420), "");
            if (string.IsNullOrEmpty(urlToken))
            {
                urlToken = NEKBIUHKHJ(844990013 ^ 845001919);
            }
            // Fixed username and user id are used unless a region resource supplies a non-empty
            // replacement.
            var username = NEKBIUHKHJ(-167876575 ^ -167879929);
            var testUsername = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(NEKBIUHKHJ(-1904208587 ^ -1904198397), NEKBIUHKHJ(2097223057 ^ 1517125915 ^ 661432240), "");
            if (!string.IsNullOrEmpty(testUsername))
            {
                username = testUsername;
            }

            var idUtente = NEKBIUHKHJ(98097567 ^ 98102001);
            var testIdUtente = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(NEKBIUHKHJ(1881079483 ^ 1881069197), NEKBIUHKHJ(1468608895 ^ -1499664241 ^ -250219918), "");
            if (!string.IsNullOrEmpty(testIdUtente))
            {
                idUtente = testIdUtente;
            }


            var client = new RestClient(urlToken);
            var request = new RestRequest
            {
                Method = Method.Post
            };
            // The JSON body carries two fields, username and id_utente.
            request.AddJsonBody(new
            {
                username = username,
                id_utente = idUtente
            }, NEKBIUHKHJ(-588931133 ^ -588927377));
            var response = client.Execute(request);

            try
            {
                //log chiamata api
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(urlToken, NEKBIUHKHJ(-1411805696 ^ -1411807804), NEKBIUHKHJ(unchecked(-(1287309998)) ^ -1287321886), NEKBIUHKHJ(2009487503 ^ 2009494507), false);
                //log risposta api
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, NEKBIUHKHJ(-1411805696 ^ -1411807804), NEKBIUHKHJ(-944589697 << 4 ^ 2066445376), NEKBIUHKHJ(1244283237 ^ 1244293633), false);

                var restResp = JsonConvert.DeserializeObject<TokenSchedaValutazione>(response.Content, settings);
                if (restResp.status)
                {
                    return restResp.data.token;
                }
                else
                {
                    // This exception is caught and discarded by the empty catch, so the method
                    // falls through to the empty return.
                    throw new Exception(restResp.err_status_message);
                }
            }
            catch (Exception)
            {

            }

            return string.Empty;

        }


    }
}
