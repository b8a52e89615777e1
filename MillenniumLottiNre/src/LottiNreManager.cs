/*
 * Keeps a local SQLite store of NRE batches ("lotti") per doctor's fiscal code and hands out NRE
 * numbers from them one at a time. PrendiLottoSAC asks a region-specific web client for batches.
 * It stores each one through AggiungiLotto, which first checks the batch format with CheckLotto,
 * then settles the protocol range with CheckMinMaxProtocollo, then builds the first NRE with
 * CalcolaNre. DammiNre takes a single NRE from a per-doctor cache first, and otherwise from the
 * first batch the DAO returns, advancing that batch's counters. Database and unexpected failures
 * are rethrown as LottiNreException carrying one of the negative codes below, and GetInfoErrore
 * turns a code into a user message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Data.Common;
using System.Data.SQLite;
using System.Deployment.Application;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using log4net;

using Eu.Dedalus.MilleCommons.Utility;
using Millennium.Log;
using Millennium.LottiNre.RichiestaLottoServiceReference;
using Millennium.LottiNre.regionalizzazioni;
using DAO.Millewin;


namespace Millennium.LottiNre
{
    public class LottiNreManager : ILottiNREManager
    {
        /// <summary>
        /// Static, so every constructor call replaces the logger for all instances, not just the
        /// new one.
        /// </summary>
        private static ILog logger;
 
        /// <summary>
        /// Codes carried by LottiNreException; zero means success and every failure code is
        /// negative.
        /// </summary>
        public const int LOTTI_ERR_OK = 0;
        public const int LOTTI_ERR_SQL = -1;
        public const int LOTTI_ERR_DATI_KO = -2;
        public const int LOTTI_ERR_MINMAX_KO = -3;
        public const int LOTTI_ERR_SPOSTATO_DB = -4;
        public const int LOTTI_ERR_INIT_DB_FAIL = -5;
        public const int LOTTI_ERR_NOT_FOUND = -6;
        public const int LOTTI_ERR_CANNOT_DELETE = -7;
        public const int LOTTI_ERR_HTTP = -8;
        public const int LOTTI_ERR_SOAP = -9;
        public const int LOTTI_ERR_SERV_NON_RAGG = -10;
        public const int LOTTI_ERR_SERV_NON_RAGG_TIMEOUT = -11;
        public const int LOTTI_ERR_SERV_CRED_NOT_VALID = -12;
        public const int LOTTI_ERR_SERV_AUTHENTICATION_ERROR = -13;
        public const int LOTTI_ERR_SERV_PASSW_EXPIRED = -14;
        public const int LOTTI_ERR_SERV_USER_DISABLED = -15;
        public const int LOTTI_ERR_SERVIZIO = -16;
        public const int LOTTI_ERR_SERV_USER_INVALID = -17;
		public const int LOTTI_ERR_BLOCK_CRED = -18;

        /// <summary>
        /// Default texts that GetInfoErrore returns for service errors when the active project list
        /// does not mention Bolzano.
        /// </summary>
        public const string MSG_SERV_NON_RAGG = "Servizio Ricezione lotti NRE non raggiungibile.\nSe la Connessione ad Internet è attiva contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
        public const string MSG_SERV_NON_RAGG_TIMEOUT = "Servizio Ricezione lotti NRE non raggiungibile per Timeout.\nSe la Connessione ad Internet è attiva contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
        public const string MSG_SERV_CRED_NOT_VALID = "Problemi con le credenziali SOGEI (utente errato, password errata, utente inesistente)\nVerificare le credenziali di accesso sul Portale Tessera Sanitaria ed eventualmente contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
        public const string MSG_SERV_AUTHENTICATION_ERROR = "Errore nella modalità di autenticazione";
        public const string MSG_SERV_PASSW_EXPIRED = "Password scaduta\n Rinnovare le credenziali sul Portale Tessera Sanitaria o contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
        public const string MSG_SERV_USER_DISABLED = "Utente disabilitato dal sistema TS.\nContattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
        public const string MSG_SERV_USER_INVALID = "Utente non valido (non presente) dal sistema TS.\nContattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";

        //messaggi codificati per bolzano (errori di autenticazione)
        private const string MSG_SERV_NON_RAGG_BOLZANO = "Servizio Ricezione lotti NRE non raggiungibile.";
        private const string MSG_SERV_NON_RAGG_TIMEOUT_BOLZANO = "Servizio Ricezione lotti NRE non raggiungibile per Timeout.";
        private const string MSG_SERV_AUTHENTICATION_ERROR_BOLZANO = "Errore nella modalità di autenticazione: verificare che le credenziali DEMAT BOLZANO siano correttamente valorizzate.";
        private const string MSG_SERV_CRED_NOT_VALID_BOLZANO = "Problemi con le credenziali DEMAT BOLZANO (utente errato, password errata, utente inesistente)";
        private const string MSG_SERV_PASSW_EXPIRED_BOLZANO = "Password DEMAT BOLZANO scaduta.\n\nControllare e rinnovare la password";
        private const string MSG_SERV_USER_DISABLED_BOLZANO = "Utente disabilitato.";
        private const string MSG_SERV_USER_INVALID_BOLZANO = "Utente non valido (non presente).";

        /// <summary>
        /// Every data method goes through this DAO; it is either injected or built over SQLite by
        /// the second constructor.
        /// </summary>
        private LottiNreDao dao = null;

        /// <summary>
        /// Uses the caller's DAO as is: no connection string is built and no CheckDb runs.
        /// </summary>
        public LottiNreManager(LottiNreDao dao)
        {
            // System.IO.Path is written out in full because this class's own Path property hides
            // the namespace name.
            string logCfgPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "LottiNRE.log.xml");
            LoggerManager.AddToLogger("LottiNRE", new FileInfo(logCfgPath));
            logger = LogManager.GetLogger("LottiNRE", "LottiLogger");

            this.dao = dao;
        }

        /// <summary>
        /// Builds its own SQLite DAO; with bCheckDb false the database is used without being
        /// checked first.
        /// </summary>
        public LottiNreManager(string nome, string path, bool bCheckDb = true)
        {
            // Any non-empty nome switches both the log configuration and the logger repository to
            // the LottiNRC names.
            string logCfgName = System.String.IsNullOrEmpty(nome) ? "LottiNRE" : "LottiNRC";
            string logCfgPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), logCfgName + ".log.xml");

            LoggerManager.AddToLogger(logCfgName, new FileInfo(logCfgPath));
            logger = LogManager.GetLogger(logCfgName, "LottiLogger");

            // These must be set before GetConnection, which reads them to choose the database
            // file.
            this.Nome = nome;
            this.Path = path;

            dao = new LottiNreDao("System.Data.SQLite", GetConnection());

            if (bCheckDb)
            {
                try
                {
                    dao.CheckDb();
                }
                catch (Exception e)
                {
                    // Only the message of the original exception is kept, under
                    // LOTTI_ERR_INIT_DB_FAIL.
                    throw new LottiNreException(LottiNreManager.LOTTI_ERR_INIT_DB_FAIL, e.Message);
                }
            }
        }

        /// <summary>
        /// Passes no client certificate and isNRC false.
        /// </summary>
        [Obsolete("Usare PrendiLottoSAC con parametro aggiuntivo bool isNRC", false)]
        public void PrendiLottoSAC(string cfMedico, string codRegione, string identificativoLotto, string url, string user, string pwd)
        {
            PrendiLottoSAC(cfMedico, codRegione, identificativoLotto, url, user, pwd, null, false);
        }

        /// <summary>
        /// Fetches one or more batches from the regional service and stores each through
        /// AggiungiLotto. Empty inputs raise LOTTI_ERR_DATI_KO before any network call. Exceptions
        /// from the client or from AggiungiLotto reach the caller unchanged.
        /// </summary>
        public void PrendiLottoSAC(string cfMedico, string codRegione, string identificativoLotto, string url, string user, string pwd, X509Certificate2 SSLClientCertificate, bool isNRC)
        {
            if (System.String.IsNullOrEmpty(cfMedico))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_DATI_KO, "Codice Fiscale Medico Vuoto!");
            if (System.String.IsNullOrEmpty(codRegione))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_DATI_KO, "Codice Regione Vuoto!");
            if (System.String.IsNullOrEmpty(identificativoLotto))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_DATI_KO, "Identificativo Lotto Vuoto!");
            if (System.String.IsNullOrEmpty(user))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_DATI_KO, "Nome Utente Vuoto!");
            if (System.String.IsNullOrEmpty(pwd))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_DATI_KO, "Password Vuota!");
            // A password equal to this literal marks credentials as blocked and stops the request
            // with LOTTI_ERR_BLOCK_CRED.
            if ("_BLOCKED".Equals(pwd))
                throw new LottiNreException(LottiNreManager.LOTTI_ERR_BLOCK_CRED, "Credenziali bloccate!");

            LottoRicevutaNRE lottoRicevuta = null;

            // The client depends on region code, URL, certificate and NRC flag; ProxyServer,
            // ProxyUser and ProxyPassword are read later, inside the loop, so they must be set
            // before this call.
            IGetLotto lotti = GetLottoFactory.GetLottiClient(codRegione, url, SSLClientCertificate, isNRC);
            if (lotti == null)
            {
                // A plain Exception, not a LottiNreException, so it carries no LOTTI_ERR code.
                throw new Exception("Regione non gestita");
            }

            //per alcune regioni vengono richiesti più lotti in sequenza (es. bolzano) 
            int iRipetiRecupero;
            // May rewrite identificativoLotto and sets how many times the same request is sent; a
            // count of zero or less fetches nothing.
            identificativoLotto = GetLottoFactory.GetInfoForLottiRequest(codRegione, identificativoLotto, isNRC, out iRipetiRecupero);
            for(int i = 0; i < iRipetiRecupero; i++)
            {
                lottoRicevuta = lotti.PrendiLotto(cfMedico, codRegione, identificativoLotto, user, pwd, ProxyServer, ProxyUser, ProxyPassword);
                // Values come from the service response, not from the request, and min/max 0 tell
                // CheckMinMaxProtocollo to take the whole server range, so each batch is stored as
                // fully unused.
                AggiungiLotto(cfMedico, DateTime.Now, lottoRicevuta.CodRegione, lottoRicevuta.CodRagLotto, lottoRicevuta.IdentificativoLotto, lottoRicevuta.CodLotto, 0, 0);
            }
        }

        /// <summary>
        /// Proxy settings passed to each PrendiLotto call; they may stay null.
        /// </summary>
        public string ProxyServer { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
  
        /// <summary>
        /// Validates and stores a new batch with N and Protocollo at 0. Format failures raise
        /// LOTTI_ERR_DATI_KO and range failures raise LOTTI_ERR_MINMAX_KO, both before any write.
        /// Insert failures are logged and raised as LOTTI_ERR_SQL.
        /// </summary>
        public void AggiungiLotto(string cfMedico, DateTime data, string codRegione, string codRagLotto, string identificativoLotto, string codLotto, int minProtocollo, int maxProtocollo)
        {
            int minProtocolloServer = 0;
            int maxProtocolloServer = 0;
            int totNre = 0;
            // Runs outside the try, so a null codLotto throws a NullReferenceException here rather
            // than a LottiNreException.
            if (!CheckLotto(codRegione, codRagLotto, identificativoLotto, codLotto, out minProtocolloServer, out maxProtocolloServer, out totNre))
                throw new LottiNreException(LOTTI_ERR_DATI_KO, "Dati Lotto non congruenti");
            // The refs may be changed: for a type "1" batch with min 0 and max 0, CheckLotto gives
            // a server range of 0..999, so min stays 0, max becomes 999 and totNre becomes 1000.
            if (!CheckMinMaxProtocollo(ref minProtocollo, ref maxProtocollo, ref totNre, minProtocolloServer, maxProtocolloServer))
                throw new LottiNreException(LOTTI_ERR_MINMAX_KO, "Dati Min e Max protocollo non congruenti " + minProtocollo + " - " + maxProtocollo + " - " + totNre + " - " + minProtocolloServer + " - " + maxProtocolloServer);

            // The stored Nre is the one for minProtocollo, i.e. the first number DammiNre will
            // hand out.
            string nre = CalcolaNre(codRegione, codRagLotto, identificativoLotto, codLotto, minProtocollo);

            try
            {
                Lotto lotto = new Lotto();
                lotto.Cf = cfMedico;
                lotto.Data = data;
                lotto.CodRegione = codRegione;
                lotto.CodRagLotto = codRagLotto;
                lotto.IdentificativoLotto = identificativoLotto;
                lotto.CodLotto = codLotto;
                lotto.MinProtocollo = minProtocollo;
                lotto.MaxProtocollo = maxProtocollo;
                lotto.Nre = nre;
                lotto.TotNre = totNre;
                lotto.N = 0;
                lotto.Protocollo = 0;

                dao.InsertLotto(lotto);
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        //aggiorna db TRUST con lotti gia' consumati
        public void AggiungiLottoTrust(String cfMedico, DateTime data, string codRegione, string codRagLotto, String identificativoLotto, String codLotto, int minProtocollo, int maxProtocollo, int TotNRE, int N, int Protocollo, string NRE)
        {
            try
            {
                // The duplicate key is cf, region, grouping, batch type, batch code and min
                // protocol; a match makes the call a silent no-op. Nothing is validated here, and
                // N, Protocollo and NRE are stored as given.
                if ( ! dao.EsisteLotto(cfMedico, codRegione, codRagLotto, identificativoLotto, codLotto, minProtocollo)) 
                {
                    Lotto lotto = new Lotto();
                    lotto.Cf = cfMedico;
                    lotto.Data = data;
                    lotto.CodRegione = codRegione;
                    lotto.CodRagLotto = codRagLotto;
                    lotto.IdentificativoLotto = identificativoLotto;
                    lotto.CodLotto = codLotto;
                    lotto.MinProtocollo = minProtocollo;
                    lotto.MaxProtocollo = maxProtocollo;
                    lotto.Nre = NRE;
                    lotto.TotNre = TotNRE;
                    lotto.N = N;
                    lotto.Protocollo = Protocollo;

                    dao.InsertLotto(lotto);
                }
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }


        //aggiorna db consumi NRE con NRE non tracciate sul magazzino client main
        public void AggiungiNreToCache(String cfMedico, DateTime data, string nre)
        {
            try
            {
                // A cached NRE already present for this doctor is not inserted again. DammiNre
                // returns cached NREs before touching any batch.
                if (!dao.EsisteNreIntoCache(cfMedico, nre))
                {
                    Lotto lotto = new Lotto();
                    lotto.Cf = cfMedico;
                    lotto.Data = data;
                    lotto.Nre = nre;

                    dao.InsertLottoToCache(lotto);
                }
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        /// <summary>
        /// This method and GetListaCodiciFiscali only wrap DAO errors as LOTTI_ERR_SQL.
        /// </summary>
        public List<Lotto> GetListaLottiValidi(string cfMedico)
        {
            try
            {
                return dao.GetListaLottiValidi(cfMedico);
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        public List<string> GetListaCodiciFiscali()
        {
            try
            {
                return dao.GetListaCodiciFiscali();
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        /// <summary>
        /// Returns the count of NREs still unused across all of the doctor's batches, and an XML
        /// string with a "utente" root carrying the CF attribute and one "lotto" child per batch.
        /// </summary>
        public InfoLotto GetInfoLotto(string cfMedico)
        {
            try
            {
                int rimaste = 0;
                XmlDocument xml = new XmlDocument();
                xml.LoadXml("<utente/>");
                XmlElement xmlUtente = xml.DocumentElement;
                xmlUtente.SetAttribute("CF", cfMedico);

                List<Lotto> lotti = dao.GetListaLotti(cfMedico);
                foreach (Lotto lotto in lotti)
                {
                    XmlElement xmlLotto = xml.CreateElement("lotto");

                    // A used-up batch shows an empty NRE; this changes only the in-memory object,
                    // as nothing here writes back to the database.
                    if (lotto.N == lotto.TotNre)
                        lotto.Nre = "";

                    // For example, batches with TotNre/N of 1000/1000 and 100/40 give 0 + 60 = 60
                    // remaining.
                    rimaste += lotto.TotNre - lotto.N;
                    xmlLotto.AppendChild(CreaElemento(xml, "regione", lotto.CodRegione));
                    xmlLotto.AppendChild(CreaElemento(xml, "raggruppamento", lotto.CodRagLotto));
                    xmlLotto.AppendChild(CreaElemento(xml, "identificativo", lotto.IdentificativoLotto));
                    xmlLotto.AppendChild(CreaElemento(xml, "codice", lotto.CodLotto));
                    xmlLotto.AppendChild(CreaElemento(xml, "data", lotto.Data.ToString("yyyy-MM-dd hh:mm:ss")));
                    xmlLotto.AppendChild(CreaElemento(xml, "min", Convert.ToString(lotto.MinProtocollo)));
                    xmlLotto.AppendChild(CreaElemento(xml, "max", Convert.ToString(lotto.MaxProtocollo)));
                    xmlLotto.AppendChild(CreaElemento(xml, "totali", Convert.ToString(lotto.TotNre)));
                    xmlLotto.AppendChild(CreaElemento(xml, "erogati", Convert.ToString(lotto.N)));
                    xmlLotto.AppendChild(CreaElemento(xml, "NRE", lotto.Nre));
                    xmlLotto.AppendChild(CreaElemento(xml, "sDataUpd", lotto.DataUpd.ToString("yyyy-MM-dd hh:mm:ss")));

                    // Marks the batch valid only while fewer NREs have been handed out than it
                    // holds.
                    string valido = (lotto.N < lotto.TotNre ? "true" : "false");

                    xmlLotto.SetAttribute("valido", valido);

                    xmlUtente.AppendChild(xmlLotto);
                }
                InfoLotto infoLotto = new InfoLotto();
                infoLotto.Rimaste = rimaste;
                infoLotto.Xml = xml.InnerXml;
                return infoLotto;
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        /// <summary>
        /// DAO failures surface as LOTTI_ERR_CANNOT_DELETE, the same code used by EliminaLotto;
        /// LottiNreExceptions pass through as they are.
        /// </summary>
        public bool EsisteLotto(string cfMedico, string codRegione, string codRagLotto, string identificativoLotto, string codLotto, int minProtocollo)
        {
            bool ret = false;

            try
            {
                ret = dao.EsisteLotto(cfMedico, codRegione, codRagLotto, identificativoLotto, codLotto, minProtocollo);
            }
            catch (LottiNreException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_CANNOT_DELETE, e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Looks up the batch without a min protocol and deletes it; a missing batch raises
        /// LOTTI_ERR_NOT_FOUND.
        /// </summary>
        public void EliminaLotto(string cfMedico, string codRegione, string codRagLotto, string identificativoLotto, string codLotto)
        {
            try
            {
                Lotto lotto = dao.GetLotto(cfMedico, codRegione, codRagLotto, identificativoLotto, codLotto);

                if (lotto == null)
                    throw new LottiNreException(LOTTI_ERR_NOT_FOUND, @"Nessun lotto trovato!");

                dao.DeleteLotto(lotto);
            }
            catch (LottiNreException)
            {
                // Rethrown so the NOT_FOUND code above is not rewrapped as CANNOT_DELETE by the
                // general handler.
                throw;
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_CANNOT_DELETE, e.Message);
            }
        }

        /// <summary>
        /// Returns the next NRE for the doctor. Cached NREs are used first and removed once
        /// returned; otherwise the number comes from a batch, whose counters are saved through
        /// dao.Update. If no batch comes back, the dereference throws and the caller sees
        /// LOTTI_ERR_SQL.
        /// </summary>
        public string DammiNre(string cfMedico)
        {
            try
            {
                string nre = dao.GetNreFromCache(cfMedico);

                if (System.String.IsNullOrEmpty(nre))
                {
                    // prendo il primo lotto valido
                    Lotto lotto = dao.GetLotto(cfMedico);

                    // A fresh batch stores Protocollo 0, so the value is raised to the batch's
                    // minimum when that is higher.
                    int protocollo = lotto.Protocollo < lotto.MinProtocollo ? lotto.MinProtocollo : lotto.Protocollo;

                    nre = CalcolaNre(lotto.CodRegione, lotto.CodRagLotto, lotto.IdentificativoLotto, lotto.CodLotto, protocollo);

                    // Total is recomputed from the stored range rather than taken from the row,
                    // e.g. 999 - 0 + 1 = 1000.
                    lotto.TotNre = lotto.MaxProtocollo - lotto.MinProtocollo + 1;

                    lotto.N++;

                    // Trace with Min 0 and N 0: the NRE for protocol 0 is returned, N becomes 1,
                    // and Protocollo and Nre are saved for protocol 1, which is the next call's
                    // number.
                    protocollo = lotto.MinProtocollo + lotto.N;

                    lotto.Nre = CalcolaNre(lotto.CodRegione, lotto.CodRagLotto, lotto.IdentificativoLotto, lotto.CodLotto, protocollo);
                    lotto.Protocollo = protocollo;

                    dao.Update(lotto);
                }
                else
                {
                    // Only the cache row is removed; no batch counters change when a cached NRE is
                    // used.
                    dao.DeleteNreFromCache(nre);
                }

                return nre;
            }
            catch (Exception e)
            {
                throw new LottiNreException(LOTTI_ERR_SQL, e.Message);
            }
        }

        #region metodi privati

        private static XmlElement CreaElemento(XmlDocument xml, string nome, string testo)
        {
            XmlElement elemento = xml.CreateElement(nome);
            elemento.InnerText = testo;
            return elemento;
        }
   
        public string Nome { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Defaults to "LottiNRE.db3" relative to the working directory; with Nome "lotti.db3" and
        /// Path "data" the result is Path.Combine of the two plus ";Version=3;".
        /// </summary>
        private string GetConnection()
        {
            string nomeDb = System.String.IsNullOrEmpty(Nome) ? "LottiNRE.db3" : Nome;
            nomeDb = System.String.IsNullOrEmpty(Path) ? nomeDb : System.IO.Path.Combine(Path, nomeDb);

            return @"Data Source=" + nomeDb + ";Version=3;";
        }

        /// <summary>
        /// Joins the four codes and pads the protocol with leading zeros to a width set by the
        /// batch type. After CheckLotto the result is always 15 characters long: type "2" with
        /// region "080", grouping "12", code "12345" and protocol 7 gives an 11-character prefix
        /// plus "0007".
        /// </summary>
        private string CalcolaNre(string codRegione, string codRagLotto, string identificativoLotto, string codLotto, int protocollo)
        {
            string nre = codRegione + codRagLotto + identificativoLotto + codLotto;
            int numDigit = 0;
            string prot = @"000000000" + Convert.ToString(protocollo);

            switch (identificativoLotto)
            {
                case @"0":
                    numDigit = 2;
                    break;
                case @"1":
                    numDigit = 3;
                    break;
                case @"2":
                    numDigit = 4;
                    break;
                case @"3":
                    numDigit = 5;
                    break;
                case @"4":
                    numDigit = 9;
                    break;
                default:
                    numDigit = 15 - nre.Length;
                    break;
            }

            // Keeps only the last numDigit characters, so a protocol with more digits than that
            // loses its leading ones.
            prot = prot.Substring(prot.Length - numDigit);
            nre += prot;

            return nre;
        }

        /// <summary>
        /// Fills non-positive inputs from the server range, raises max to min if it is smaller, and
        /// rejects ranges outside the server limits. On success totNre is recomputed from the final
        /// range, e.g. inputs 10 and 5 with server 0..999 become 10..10 and totNre 1.
        /// </summary>
        private bool CheckMinMaxProtocollo(ref int minProtIn, ref int maxProtIn, ref int totNre, int minProtocollo, int maxProtocollo)
        {
            //se il protocollo è a zero allora prendo i limiti che arrivano dal server
            if (minProtIn <= 0) minProtIn = minProtocollo; 
            if (maxProtIn <= 0) maxProtIn = maxProtocollo;

            //il massimo non può essere minore del minimo
            if (maxProtIn < minProtIn)
                maxProtIn = minProtIn;
            
            //controllo i protocolli max ricevuto siano all'interno di quelli che arrivano dal server
            if (minProtIn < minProtocollo)
            {
                logger.Error("minProtIn > minProtocollo: " + minProtIn + " > " + minProtocollo);
                return false;
            }

            if (maxProtIn > maxProtocollo)
            {
                logger.Error("maxProtIn > maxProtocollo: " + maxProtIn + " > " + maxProtocollo);
                return false;
            }

            //il numero di nre è dato dalla differenza tra max e min
            totNre = maxProtIn - minProtIn + 1;
            return true;
        }

        /// <summary>
        /// Batch type 0-4 fixes the length of codLotto and the batch size: type 4 needs an empty
        /// codLotto, 2 and 3 give 10000 and 100000 numbers. The region code must be 3 characters and
        /// the grouping code 2.
        /// </summary>
        private bool CheckLotto(string codRegione, string codRagLotto, string identificativoLotto, string codLotto, out int minProtocollo, out int maxProtocollo, out int totNre)
        {
            // A null codLotto throws here before any check runs.
            int len = codLotto.Length;
            minProtocollo = 0;
            maxProtocollo = 0;
            totNre = 0;

            switch (identificativoLotto)
            {
                case @"0":
                    if (len != 7) return false;
                    totNre = 100;
                    break;
                case @"1":
                    if (len != 6) return false;
                    totNre = 1000;
                    break;
                case @"2":
                    if (len != 5) return false;
                    totNre = 10000;
                    break;
                case @"3":
                    if (len != 4) return false;
                    totNre = 100000;
                    break;
                case @"4":
                    if (len != 0) return false;
                    totNre = 1000;
                    break;
                default:
                    return false;
            }

            if (codRegione.Length != 3) return false;
            if (identificativoLotto.Length != 1) return false;
            if (codRagLotto.Length != 2) return false;

            if (!Int32.TryParse(identificativoLotto, out _)) return false;

            // codLotto must be numeric; only type 4 has an empty one.
            if (len > 0 && !Int32.TryParse(codLotto, out _)) return false;

            minProtocollo = 0;
            // The server range always starts at 0, so a type "1" batch covers 0..999.
            maxProtocollo = minProtocollo + totNre - 1;

            return true;
        }
        #endregion

        #region errori

        /// <summary>
        /// Static, so it works without an instance; fixed-text codes return before the Bolzano
        /// setting is read.
        /// </summary>
        public static string GetInfoErrore(int nErrore)
        {
            if (nErrore == LOTTI_ERR_OK) return "Lotto recuperato con successo";
            if (nErrore == LOTTI_ERR_SQL) return "Errore sql interno";
            if (nErrore == LOTTI_ERR_DATI_KO) return "Dati lotto non congruenti";
            if (nErrore == LOTTI_ERR_MINMAX_KO) return "Dati Min e Max protocollo non congruenti";
            if (nErrore == LOTTI_ERR_SPOSTATO_DB) return "Deposito lotti cambiato di dispositivo";
            if (nErrore == LOTTI_ERR_INIT_DB_FAIL) return "Non riesco a inizializzare il deposito lotti";
            if (nErrore == LOTTI_ERR_NOT_FOUND) return "Non riesco a trovare il lotto";
            if (nErrore == LOTTI_ERR_CANNOT_DELETE) return "Non riesco a cancellare il lotto";
            if (nErrore == LOTTI_ERR_HTTP) return "Errore nella chiamata http";
            if (nErrore == LOTTI_ERR_SOAP) return "Errore nella chiamata al servizio internet";
			if (nErrore == LOTTI_ERR_BLOCK_CRED) return "Credenziali bloccate.\n Provvedere al rinnovo";
            // The Bolzano variants are chosen when the "DEMAT_lista_progetti_attivi" resource
            // contains "bolzano" in any letter case; a null or empty value selects the default
            // texts.
            string nazione = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "DEMAT_lista_progetti_attivi");
            bool IsBolzano = string.IsNullOrEmpty(nazione) ? false : nazione.ToLower().Contains("bolzano");

            if (nErrore == LOTTI_ERR_SERV_NON_RAGG)
                return IsBolzano ? MSG_SERV_NON_RAGG_BOLZANO : MSG_SERV_NON_RAGG;
            if (nErrore == LOTTI_ERR_SERV_NON_RAGG_TIMEOUT)
                return IsBolzano ? MSG_SERV_NON_RAGG_TIMEOUT_BOLZANO : MSG_SERV_NON_RAGG_TIMEOUT;
            if (nErrore == LOTTI_ERR_SERV_CRED_NOT_VALID)
                return IsBolzano ? MSG_SERV_CRED_NOT_VALID_BOLZANO : MSG_SERV_CRED_NOT_VALID;
            if (nErrore == LOTTI_ERR_SERV_AUTHENTICATION_ERROR)
                return IsBolzano ? MSG_SERV_AUTHENTICATION_ERROR_BOLZANO : MSG_SERV_AUTHENTICATION_ERROR;
            if (nErrore == LOTTI_ERR_SERV_PASSW_EXPIRED)
                return IsBolzano ? MSG_SERV_PASSW_EXPIRED_BOLZANO : MSG_SERV_PASSW_EXPIRED;
            if (nErrore == LOTTI_ERR_SERV_USER_DISABLED)
                return IsBolzano ? MSG_SERV_USER_DISABLED_BOLZANO : MSG_SERV_USER_DISABLED;
            if (nErrore == LOTTI_ERR_SERV_USER_INVALID)
                return IsBolzano ? MSG_SERV_USER_INVALID_BOLZANO : MSG_SERV_USER_INVALID;

            // Any code without a branch above, LOTTI_ERR_SERVIZIO among them, gets this generic
            // text.
            return "Errore sconosciuto";
        }
        #endregion

    }
}
