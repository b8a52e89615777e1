/*
 * Requests a lot from the Liguria endpoint through the NreRichiestaLottoWebReference proxy, then
 * converts the reply into the RichiestaLottoServiceReference receipt type that the other clients
 * return. The endpoint comes from the region's SAL_url_RecuperoLotti property, or from a built-in
 * production address when that property is empty. user and pwd are sent both as network
 * credentials and as Username/Password on the port. A reply code other than "00" becomes an
 * exception carrying the service's Esito text, and the captured SOAP request and response are
 * logged whatever the outcome.
 */
using System;
using Millennium.Log;
using log4net;
using Millennium.LottiNre.RichiestaLottoServiceReference;
using TraceExtension;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using DAO.Millewin;

namespace  Millennium.LottiNre.regionalizzazioni
{
	
	class  GetLottoLiguria   :  AbstractGetLotto
	{
		/// <summary>
		/// Hides the inherited static loggerRequest, so this class's SOAP traces go to
		/// LottiLiguriaLogger while errors still go to the base logger.
		/// </summary>
		private ILog loggerRequest;


		public GetLottoLiguria():base(false)
		{
			loggerRequest = LogManager.GetLogger("LottiNRE", "LottiLiguriaLogger");

        }

        public override LottoRicevutaNRE PrendiLotto(string cfMedico, string codRegione, string identificativoLotto, string user, string pwd, string ProxyServer = "", string ProxyUsername = "", string ProxyPassword = "")
		{
			// validazione del Certificato HTTPS affidata alla piattaforma
			System.Net.ServicePointManager.ServerCertificateValidationCallback = null;

			// aggiunta per versione NRG
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			
			NreRichiestaLottoWebReference.nreRichiestaLottoPort port = new NreRichiestaLottoWebReference.nreRichiestaLottoPort();

			string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SAL_url_RecuperoLotti", codRegione);
			if(string.IsNullOrEmpty(url)) url = "https://salgw.regione.liguria.it/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort";//PRODUZIONE
			port.Url= url;

			NetworkCredential networkCredential = new NetworkCredential(user, pwd);
			port.Credentials = networkCredential;

			port.Username = user;
			port.Password = pwd;

			try
			{
				NreRichiestaLottoWebReference.LottoRichiestaNRE richiesta = new NreRichiestaLottoWebReference.LottoRichiestaNRE();
				richiesta.CFMedico = cfMedico;
				richiesta.CodRegione = codRegione;
				richiesta.IdentificativoLotto = identificativoLotto;
				NreRichiestaLottoWebReference.LottoRicevutaNRE ricevuta = port.richiestaLotto( richiesta );
				if (ricevuta.CodEsito != "00")
				{
					throw new Exception(ricevuta.Esito);
				}

				// Only CodRegione, CodRagLotto, IdentificativoLotto and CodLotto are copied;
				// CodEsito and Esito are left unset on the returned receipt.
				LottoRicevutaNRE ricevutaNre = new LottoRicevutaNRE();
				ricevutaNre.CodRegione = ricevuta.CodRegione;
				ricevutaNre.CodRagLotto = ricevuta.CodRagLotto;
				ricevutaNre.IdentificativoLotto = ricevuta.IdentificativoLotto;
				ricevutaNre.CodLotto = ricevuta.CodLotto;

				return ricevutaNre;
			}
			catch (Exception exc)
			{
				logger.Error(exc);
				throw exc;
			}
			finally
			{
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
		}
	}
}
