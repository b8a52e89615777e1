/*
 * Requests a lot from the Piemonte service, and trusts its server through a regional certificate
 * when the platform chain check fails. PrendiLotto installs ValidateServerCertificate process-wide
 * and resolves the endpoint via UrlFromRegistry, with a built-in fallback. It also attaches the
 * certificate from GetSSLCertificate as a client certificate and sets the global default proxy
 * from SetWebProxy. Credential-related failures are rethrown with a fixed message for the user,
 * and every call logs the captured SOAP traffic.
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
	public  class   GetLottoPiemonte : AbstractGetLotto
	{
		private ILog loggerRequest;
		/// <summary>
		/// Replaces the service text when the error mentions an expired password, invalid
		/// credentials or an invalid user.
		/// </summary>
		private string MSG_SERV_CRED_NOT_VALID = "Credenziali non valide (utente errato, password errata)" + Environment.NewLine + "Controllare e rinnovare la password collegandosi al portale regionale.";

		public GetLottoPiemonte():base(false)
		{
			loggerRequest = LogManager.GetLogger("LottiNRE", "LottiPiemonteLogger");
        }

        public override LottoRicevutaNRE PrendiLotto(string cfMedico, string codRegione, string identificativoLotto, string user, string pwd, string ProxyServer = "", string ProxyUser = "", string ProxyPassword = "")
		{
			// validazione del Certificato HTTPS (piattaforma o certificato regionale SIRPE)
			System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

			// aggiunta per versione NRG
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			nreRichiestaLottoPort port = new nreRichiestaLottoPort();
			
			string url = UrlFromRegistry("SIRPE_url_lotti_nre");
			if(string.IsNullOrEmpty(url)) url= "https://svc-sanita-internet.reteunitaria.piemonte.it/REL/service/richiestaLotto";

			port.Url = url;

			X509Certificate2 cert=GetSSLCertificate();			
            if (cert!=null) port.ClientCertificates.Add(cert);

			NetworkCredential networkCredential = new NetworkCredential(user, pwd);
			port.Credentials = networkCredential;

			port.Username =user;
			port.Password = pwd;

			logger.Debug("Piemonte Lotti Username: "+port.Username);
			logger.Debug("Piemonte Lotti Password: ********");

			// 30000 ms gives each call thirty seconds before the port times out.
			port.Timeout = 30000;
			// An empty ProxyServer yields null, so later WebRequests in the process go without a
			// proxy instead of keeping an earlier setting.
			WebRequest.DefaultWebProxy = SetWebProxy(ProxyServer, ProxyUser, ProxyPassword);

			try
			{
				LottoRichiestaNRE richiesta = new LottoRichiestaNRE();
				richiesta.CFMedico = cfMedico;
				richiesta.CodRegione = codRegione;
				richiesta.IdentificativoLotto = identificativoLotto;

				LottoRicevutaNRE ricevuta = port.richiestaLotto( richiesta );
				if (ricevuta.CodEsito != "00")
				{
					throw new Exception(ricevuta.Esito);
				}

				// A successful reply is returned with IdentificativoLotto forced to "1". This
				// matches the "1" that GetInfoForLottiRequest always sends for Piemonte.
				ricevuta.IdentificativoLotto = "1";
				return ricevuta;
			}
			catch (Exception exc)
			{
				logger.Error(exc);
				if(exc.Message != null)
				{
					// Matching is case-insensitive, so "Password Scaduta" also maps to
					// MSG_SERV_CRED_NOT_VALID. For "utenza bloccata" the text is kept, but the
					// result is a plain Exception instead of the original type.
					if(exc.Message.ToLower().Contains("password scaduta") || exc.Message.ToLower().Contains("credenziali invalide") || exc.Message.ToLower().Contains("utente non valido"))
					{
						//messaggio chiaro per il farmacista
						throw new Exception(this.MSG_SERV_CRED_NOT_VALID);
					}
					else if(exc.Message.ToLower().Contains("utenza bloccata"))
					{
						throw new Exception(exc.Message);
					}
				}
				
				// Any other error surfaces as its inner exception when there is one, or else as
				// the original exception.
				if (exc.InnerException != null) throw exc.InnerException;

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

		static private X509Certificate2 GetSSLCertificate()
        {
            // The CA file is tried first and the server certificate file second. Whichever is
            // found serves both as the client certificate and as the trust anchor in
            // ValidateServerCertificate.
            X509Certificate2 cert = ManagerProxy.getInstance().CertManager.getResourceForRegion(@"cert\SIRPE\CASistemaPiemonte.cer", GetLottoFactory.PIEMONTE);
            if (cert != null) return cert;
            else
            {
                return ManagerProxy.getInstance().CertManager.getResourceForRegion(@"cert\SIRPE\svc-sanita-internet.reteunitaria.piemonte.it.crt", GetLottoFactory.PIEMONTE);
            }
		}

		static private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Only a chain error on its own gets a second check. A name mismatch, alone or
			// together with chain errors, is rejected.
			if (sslPolicyErrors == SslPolicyErrors.None) return true;
			if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || certificate == null) return false;

			X509Certificate2 regionalCert = GetSSLCertificate();
			if (regionalCert == null) return false;

			X509Chain regionalChain = new X509Chain();
			regionalChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			// The rebuilt chain skips revocation and accepts an unknown root, and it can use the
			// regional certificate from the extra store.
			regionalChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			regionalChain.ChainPolicy.ExtraStore.Add(regionalCert);
			if (!regionalChain.Build(new X509Certificate2(certificate))) return false;

			// Acceptance requires the regional certificate itself among the built chain elements,
			// compared by thumbprint ignoring case. A chain that builds without it is refused.
			foreach (X509ChainElement element in regionalChain.ChainElements)
			{
				if (string.Equals(element.Certificate.Thumbprint, regionalCert.Thumbprint, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		static private string UrlFromRegistry(string RegStr)
		{
			object url = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", RegStr, GetLottoFactory.PIEMONTE);
			// A missing property gives an empty string and a non-string value gives null; the
			// caller treats both alike through IsNullOrEmpty.
			if(url==null) 
			{
				return string.Empty;
			}				
			else
			{
				return url as string;
			}
			
		}

		static private WebProxy SetWebProxy(string ProxyServer, string ProxyUsername, string ProxyPassword)
		{
			WebProxy proxySettings = null;

			if (!String.IsNullOrEmpty(ProxyServer))
			{
				proxySettings = new WebProxy(ProxyServer, true);

				// Explicit credentials need both a username and a password; otherwise the proxy
				// uses the process's default credentials. Local addresses always bypass the proxy.
				if (!String.IsNullOrEmpty(ProxyUsername) && !String.IsNullOrEmpty(ProxyPassword))
				{
					proxySettings.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
				}
				else
				{
					proxySettings.UseDefaultCredentials = true;
				}
			}

			return proxySettings;
		}
	}
}
