/*
 * Takes pending TORNERIX rows from the local queue, turns each into an HL7 CDA document and posts
 * it as a SOAP request over client-certificate TLS; rows of subtype D are posted as a
 * nullification instead. DoWork first makes sure a certificate can be obtained through
 * InternalInitializeEnviroment. It then runs InternalDoWork under a lock, which fetches rows,
 * cancels matching send/delete pairs and builds the CDA with CreaCda. CreaCda uses host-generated
 * XML, an embedded XSLT and edits made after the transform. The CDA is wrapped by CreaSoapMessage
 * or CreaSoapMessageDelete and sent by SendPrescription, whose parsed server errors decide whether
 * a row ends as S, W or E. The timer interval grows after a run with failures and drops back to 30
 * seconds after a clean one. The TornerixManager instance and the cached _carddata are shared by
 * every call and can be filled from a memory-mapped block, a pushed property or a certificate
 * lookup.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;

using Beans;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Web;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Eu.Dedalus.MilleCommons.Beans.Beans;
using CalreMex;
using Utility;
using Millennium.Log;
using Eu.Dedalus.MilleCommons.Beans;
using Millennium.Queue.Consumer;
using MilleBridge.Queue;
using Beans.Commons;
using Millennium.Security;
using System.Drawing;
using Millennium.Millewin.Contract;
using Utility.Crypto.LicenseKeyLib;

namespace Plugin_Tornerix
{
    public class Plugin : Millennium.Queue.Consumer.MainQueuePlugin
    {
        /// <summary>
        /// Used three ways: as the queue type filter in InternalDoWork, as the log4net repository
        /// and logger name in InternalLogMessage, and as the first argument of the patient id
        /// lookup in GetIdUniversale.
        /// </summary>
        public const string ID				    = "TORNERIX";
		/// <summary>
		/// Name of the project that CheckLicense looks for in the doctor's project list; a doctor
		/// without it, and without an associated holder who has it, is disabled.
		/// </summary>
		public const string TIPO_TRASMISSIONE   = "integrazione_tornerix";
        const string titolo					    = "Plugin Tornerix";
		/// <summary>
		/// Error code that InternalParseError puts on any error whose text mentions SSL/TLS;
		/// HasSSLError looks for it so such failures surface as CardException rather than
		/// HttpException.
		/// </summary>
		const string SSL_ERROR                  = "SSL01";
        /// <summary>
        /// Fallback endpoint, used only when the resource option read in SendPrescription is null
        /// or empty.
        /// </summary>
        const string URL_EPRESCRIPTION          = "https://apimed.regione.tornerix.it/InvioEventiePrescriptionMMG/v1";
        /// <summary>
        /// Base step in milliseconds for the retry backoff computed at the end of InternalDoWork;
        /// it is also the upper bound of the random jitter added to it.
        /// </summary>
        const int _long_interval				= 120000;
		/// <summary>
		/// Single manager shared by certificate lookup, card-data deserialization and sending, so
		/// card data set through SetCardData stays in effect for later calls.
		/// </summary>
		readonly TornerixManager tornerixManager = new TornerixManager();
        /// <summary>
        /// When true, notifications carry "n of total" counters, and InternalDoWork asks the host
        /// to close the application once the run ends.
        /// </summary>
        private bool _showProgress				= false;
        /// <summary>
        /// Count of consecutive runs that ended with go_sleep set, capped at 5 and reset to 0 after
        /// a clean run; it multiplies _long_interval.
        /// </summary>
        private int _numtentativi				= 0;
		/// <summary>
		/// Stays false until InternalInitializeEnviroment succeeds, so every DoWork call retries
		/// initialization, certificate prompt included, until it does.
		/// </summary>
		private bool myEnvReady					= false;
        private string _logdb;
        private static log4net.ILog				Logger = log4net.LogManager.GetLogger(typeof(Plugin));

        /// <summary>
        /// Cached card data; null means it has not been loaded yet, which is what makes
        /// SetCardDataFromMemory and SetCardDataFromParameters do any work.
        /// </summary>
        private CardData _carddata;
        /// <summary>
        /// Serializes InternalDoWork so a timer tick and a ScheduleNow call cannot process the same
        /// queue rows at once.
        /// </summary>
        private Object thisLock = new Object();
         
        /// <summary>
        /// Reads the plugin's name, description, author and version from the assembly attributes
        /// and creates the main control. Failures are only logged, so the plugin may start with
        /// those fields unset.
        /// </summary>
        protected override void Init()
        {
            try {
                AssemblyInfoHelper hInfo = new AssemblyInfoHelper(typeof(Plugin));
                _name = hInfo.Title;
                _description = hInfo.Description;
                _author = hInfo.Company;
                _version = hInfo.AssemblyVersion;
                _mainInterface = new ctrlMain();
                // Relative path, so the history database is resolved against the process's current
                // directory, just like the log folder used in CleanupData.
                _logdb = Path.Combine("log", "TORNERIX_LOG.db3");
            } catch (Exception ex) {
                Logger.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Loads card data only when nothing is cached, reading the "card_data" memory block. An
        /// empty block leaves _carddata null, so the next call tries again.
        /// </summary>
        private void SetCardDataFromMemory() {
            if (_carddata == null) {
                string mmf_carddata = leggiFileInMemoria("card_data");

                if (!string.IsNullOrEmpty(mmf_carddata)) {
                    Logger.Debug("_cd is not null");
                    _carddata = tornerixManager.Deserialize(mmf_carddata);
                    tornerixManager.SetCardData(_carddata);
                } else {
                    Logger.Debug("_cd is null");
                }
            }
        }

        /// <summary>
        /// Fills _carddata through a certificate lookup for the current user when nothing is
        /// cached. Lookup failures are logged and rethrown, so the method either returns true or
        /// throws.
        /// </summary>
        private bool SetCardDataFromParameters(QueueEntry row) {
            if (_carddata == null) {
                try {
                    CardData cd = new CardData();
                    tornerixManager.GetCertificate(Globals.User.CodiceFiscale, false, out cd);
                    _carddata = cd;
                    tornerixManager.SetCardData(_carddata);
                } catch (Exception ex) {
                    Logger.Error("Rilevata eccezione nel recupero del certificato", ex);
                    throw;
                }
            }
            return true;
        }


        /// <summary>
        /// Dropping the cached card data forces the next InitializeEnviroment to reload it from the
        /// memory block.
        /// </summary>
        protected override void UnInitializeEnviroment()
        {
            _carddata = null;
        }

        /// <summary>
        /// Errors while reading card data are downgraded to a warning and the method always returns
        /// true. The real readiness check happens lazily in DoWork through
        /// InternalInitializeEnviroment.
        /// </summary>
        protected override bool InitializeEnviroment()
        {
            try {
                SetCardDataFromMemory();
            } catch (Exception ex) {
                Logger.Warn(ex.Message, ex);
            }
            return true;
        }



        /// <summary>
        /// Runs two independent cleanups in separate try blocks, so a database failure does not
        /// stop the log-folder purge. Both only log their errors.
        /// </summary>
        protected override void CleanupData()
        {
            try {
                using (QueueConsumerDao dao = new QueueConsumerDao(Connection)) {
                    // Elimino messaggi trasmessi da più di 1 settimana
                    dao.Delete(null, true, false, false, 7);
                }
                HistoryManager hist = new HistoryManager(_logdb);
                // Compacting after the delete reclaims the space freed in the history database.
                hist.Delete("EPRESCRIPTION", 180);  //cancellato ogni 6 mesi
                hist.Vacuum();
            } catch (Exception ex) {
                Logger.Error(ex.Message);
            }
			
			// pulizia cartella di log
			try
            {
                // Only the log files of the year two before the current one are matched, so each
                // year's files are removed once that year is two years past. Older leftovers stay
                // untouched by this filter.
                DateTime lastyear = DateTime.Now.AddYears(-2);
				
                string appLog = "log";
                // With a current year of N, the pattern matches names that contain
                // "_EPRESCRIPTION_" followed by N-2 and end in ".log".
                string filter = "*_EPRESCRIPTION_" + lastyear.ToString("yyyy") + "*.log";

                string[] fileList = System.IO.Directory.GetFiles(appLog, filter);
                foreach (string file in fileList)
                    File.Delete(file);                
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }
		
		/// <summary>
		/// Checks whether the given tax code has TIPO_TRASMISSIONE among the projects the host
		/// returns for it.
		/// </summary>
		bool InternalHaProgetto(string cfMedico){
			List<string> listaprogetti = Globals.Millewin.GetListaProgetti(cfMedico);
            return listaprogetti.Contains(TIPO_TRASMISSIONE);		
		}

        /// <summary>
        /// Enables the plugin when the current doctor has the project or, for an associated user,
        /// when any of their holders has it. Returns false without further checks when the
        /// no-credentials mode applies, and greys the status only on the final disabled path.
        /// </summary>
        protected override bool CheckLicense()
        {
			string cfMedico = Globals.User.CodiceFiscale;

		    Logger.Info("Check license for: " + cfMedico);
			
			if (User != null){
				Logger.Info("Check license for cf: " + User.CodiceFiscale);
				Logger.Info("Check license for codasl: " + User.CodiceAsl);
			}else{
                Logger.Info("User is null");
            }

            // In no-credentials mode an associated user never gets a license here, whatever
            // projects exist.
            bool nocred = InternalNoCredenziali();
            if (nocred)
                return false;

            if (InternalHaProgetto(cfMedico)) {
                Logger.Info(cfMedico + "Ha Progetto");
                return true;
            } else {
                Logger.Info(cfMedico + " Non ha Progetto");
                // Holders are checked in list order, and the first one with the project enables
                // the plugin.
                if (Globals.User.Tipo == TipoUtente.Associato) {
                    foreach (string titolare in Globals.User.TitolariAssociati) {
                        if (InternalHaProgetto(titolare))
                            return true;
                    }
                }
            }

            Logger.Info(cfMedico + " Disabilitato");

			ctrlMain main = (ctrlMain)_mainInterface;
			main.SetStatus(Color.Gray);
			return false;
        }

        /// <summary>
        /// Lazily prepares the environment on the first call, and again on every later call until
        /// preparation succeeds. Only then does it enter the lock and process the queue.
        /// </summary>
        protected override void DoWork()
        {
            Logger.Info("Called DoWork.");

            if (!myEnvReady) {
                myEnvReady = InternalInitializeEnviroment(true);
            }
            if (!myEnvReady)
                return;

            lock (thisLock)
            {
                InternalDoWork();
            }
            
        }

        /// <summary>
        /// Processes every N or E row of this plugin that belongs to the current user, oldest
        /// update first. Each row is built into a CDA if needed, sent, and given its outcome. Stops
        /// early on engine, card, HTTP or retry-status failures, then sets the next timer interval
        /// from whether anything failed.
        /// </summary>
        private void InternalDoWork()
        {
            Logger.Info("LockService :" + Plugin_Tornerix.Properties.Settings.Default.LockService.ToString());
            // With LockService on, the run returns before touching the status light or the timer,
            // so the current interval stays as it is.
            if (Plugin_Tornerix.Properties.Settings.Default.LockService)
                return;

            Logger.Info("LockService tetst passed.");

            ctrlMain main = (ctrlMain)_mainInterface;
            try{
                // Yellow marks a run in progress; the finally block turns it lime whatever the
                // outcome.
                main.SetStatus(Color.Yellow);
                using(QueueConsumerDao myDb = new QueueConsumerDao(Connection))
                {
                    List<string> tipi = new List<string>();
                    tipi.Add(ID);
                    List<string> statuses = new List<string>();
					statuses.Add("N");
                    statuses.Add("E");
                    List<string> orderByFields = new List<string>();
                    orderByFields.Add("date_upd");

                // Only rows in N and E are fetched, so rows moved to W or S are never retried by
                // this loop.
                List<QueueEntry> entries = myDb.Get(tipi, statuses, null, null, null, orderByFields, null, null);
                // Removes send/delete pairs for the same prescription before anything is sent, so
                // neither of the two reaches the server.
                entries = gestisciCancellazioni(myDb, entries);

                bool go_sleep = false;

                IdMwUser idmw = Globals.User.IdMw;
                int conta = 0;
                int tot = entries.Count;
                foreach (QueueEntry row in entries)
                {
						string cfPaziente = null;
						// The counter advances before the user check, so the "n of total" shown in
						// notifications counts every fetched row, skipped rows included.
						conta++;
                        // Rows queued by another user id are left untouched for that user's own
                        // session.
                        if (!idmw.IdEsa.Equals(row.UserIdMw.IdEsa))
                        {
                            continue;
                        }                        
                            
                        //importa dal certificato
                        if (string.IsNullOrEmpty(row.Data))
                        {
                            // A row with neither a built CDA nor source parameters cannot be
                            // processed and is skipped without a status change.
                            if (string.IsNullOrEmpty(row.DataSend))
                            {
                                continue;
                            }

                            try {
                                // cfPaziente is filled by CreaCda from the host XML and is passed
                                // on to SendPrescription.
                                row.Data = CreaCda(row.DataSend, out cfPaziente);
								
								// A null CDA means the host produced no usable XML. The row moves
								// to W, which takes it out of future fetches.
								if (string.IsNullOrEmpty(row.Data)){
									row.Status   = "W";
                                    row.Response = "Impossibile creare CDA impegnativa";
                                    myDb.Update(row);
                                    myDb.UpdateHistory(row);
                                    continue;
								}
								
                            }catch(System.Runtime.InteropServices.COMException){
                                // A COM failure is treated as a host engine fault: the host is
                                // told, the run stops and the longer backoff interval is chosen.
                                OnSendMessage(new SendMessageArgs("ENGINE_FAULT"));
                                go_sleep = true;
                                break;
                            }catch (TornerixException ex){
								row.Status   = "W";
                                row.Response = ex.Message;
                                myDb.Update(row);
                                myDb.UpdateHistory(row);
								
								// A TornerixException with code 0 is an expected data problem. It
								// is recorded on the row but raises no error popup.
								if (ex.Code != 0){
									Logger.Error(ex.Message);
									OnNotify(new NotifyArgs(NotifyType.Error, titolo,"Errore nella creazione CDA\nContattare Sanivo e segnalare il seguente problema\n[" +  ex.Message + "]"));
                                }
                                continue;
                            } catch (Exception ex) {
                                Logger.Error(ex.Message);
                                row.Status = "W";
                                row.Response = ex.Message;
                                myDb.Update(row);
                                myDb.UpdateHistory(row);
                                OnNotify(new NotifyArgs(NotifyType.Error, titolo, "Errore nella creazione CDA\nContattare Sanivo e segnalare il seguente problema\n[" + ex.Message + "]"));
                                continue;
                            }
                            // Saving the generated CDA means later runs skip generation and read
                            // the patient tax code back with GetCfPazienteFromCda.
                            myDb.Update(row);
                        }
                        else
                        {
                            // For a row whose CDA already exists, the patient tax code comes from
                            // the stored CDA; it is null if the CDA lacks it or cannot be parsed.
                            cfPaziente = GetCfPazienteFromCda(row.Data);
                        }
						
						var data = row.Data;
						
						try{
							
							Logger.Debug(data);
							
							
							string messageContent = null;
							// Subtype D builds a nullification message around row.Data; every
							// other subtype sends row.Data as a base64 CDA.
							if ("D".Equals(row.Subtype)){
								messageContent = CreaSoapMessageDelete(data);
							} else {
								messageContent = CreaSoapMessage(data);
							}
							
							Logger.Debug(messageContent);
							
							string msgErr = "";
							// Returns S on HTTP 200, or W when the server reports a blocking
							// error. Other failures arrive as exceptions handled by the catch
							// blocks below.
							string result = SendPrescription(cfPaziente, messageContent, out msgErr);
							// A P result is stored as E, so the row is fetched and sent again on
							// the next run; S and W are stored as they are.
							row.Status = result == "P" ? "E" : result;
                            row.Response = msgErr;
                            row.DateSend = DateTime.Now;
                            myDb.Update(row);
                            // The switch only decides notifications and history. The row status
                            // has already been saved above.
                            switch (result) {
                                case "S":
                                    String messageNotify = null;
                                    if ("D".Equals(row.Subtype))
                                    {
                                        if (_showProgress)
                                        {
                                            messageNotify = "Prescrizione " + conta + " di " + tot + " eliminata con successo";
                                        }
                                        else
                                        {
                                            messageNotify = "Prescrizione eliminata con successo";
                                        }
                                    }
                                    else
                                    {
                                        if (_showProgress)
                                            messageNotify = "Prescrizione " + conta + " di " + tot + " inviata con successo";
                                        else
                                            messageNotify = "Prescrizione inviata con successo";
                                    }
                                    OnNotify(new NotifyArgs(NotifyType.Notification, titolo, messageNotify));

                                    break;
								case "P": 
									//succede quando la ricetta è bloccata (stato P)
									OnNotify(new NotifyArgs(NotifyType.Error, titolo, row.Response));
									break;
                                // Reached with W: the row is copied to history and the user is
                                // told, and go_sleep lengthens the next interval although the loop
                                // goes on.
                                default:
									myDb.UpdateHistory(row);
                                    String message = null;
                                    if ("D".Equals(row.Subtype))
                                    {
									    if (_showProgress)
                                            message = "Problemi nella cancellazione della prescrizione " + conta + " di " + tot + "\n" + row.Response;
                                        else
                                            message = "Problemi nella cancellazione della prescrizione\n" + row.Response;
                                    }
									else
									{
										if (_showProgress)
                                            message = "Prescrizione " + conta + " di " + tot + " non accolta dal sistema\n" + row.Response;
                                        else
                                            message = "Prescrizione non accolta dal sistema\n" + row.Response;
									}
                                    OnNotify(new NotifyArgs(NotifyType.Error, titolo, message));
                                    go_sleep = true;
                                    break;
                            }
							
							// An E status here, which comes only from a P result, ends the run
							// after a short pause and leaves the remaining rows for the next tick.
							if (row.Status.Equals("E")){
								go_sleep = true;
								Thread.Sleep(2000);
								break;
							}
                        }catch (HttpException hex){
							Logger.Error(hex.StackTrace);
                            row.Status = "E";
                            row.Response = hex.Message;
                            myDb.Update(row);
                            myDb.UpdateHistory(row);
                            string message = "";
                            if (_showProgress)
                                message = "Prescrizione " + conta + " di " + tot + " non accolta dal sistema\n[" + hex.Message + "]";
                            else
                                message = "Prescrizione non accolta dal sistema\n[" + hex.Message + "]";
                            OnNotify(new NotifyArgs(NotifyType.Error, titolo, message));
                            go_sleep = true;
                            // A 503 or 404 adds a two-second pause before leaving the loop.
                            if (hex.GetHttpCode() == 503 || hex.GetHttpCode() == 404)  { 
                                Thread.Sleep(2000);
                            }
                            break;
						
						}catch(System.Runtime.InteropServices.COMException){
                            OnSendMessage(new SendMessageArgs("ENGINE_FAULT"));
                            go_sleep = true;
                            break;
                        }catch (CardException cex) {
                            Logger.Error(cex.Message);
                            string msg_err = "";
							if ("D".Equals(row.Subtype)){
								msg_err += "Cancellazione fallita: "; 
							} else {
								msg_err += "Invio fallito: ";
							}
                            msg_err += "si suggerisce di riaprire Millewin.\nSe il problema persiste contattare l'assistenza Sanivo.";
							OnNotify(new NotifyArgs(NotifyType.Error, titolo, msg_err));
                            go_sleep = true;
							break;
						} catch (Exception ex){
                            Logger.Error(ex.Message);
                            Logger.Error(ex.StackTrace);
                            row.Status = "E";
                            row.Response = ex.Message;
                            myDb.Update(row);
                            myDb.UpdateHistory(row);
                            string message = null;
							if (_showProgress)
                                message = "Prescrizione " + conta + " di " + tot + " non accolta dal sistema\n[" + ex.Message + "]";
                            else
                                message = "Prescrizione non accolta dal sistema\n[" + ex.Message + "]";
							OnNotify(new NotifyArgs(NotifyType.Error, titolo,message));
                            go_sleep = true;
                        }
                        
                        // Spaces consecutive sends two seconds apart.
                        Thread.Sleep(2000);

                }
                // Example: on the third failing run in a row _numtentativi becomes 3 and the
                // interval is 3*120000 plus a random value from 1 to 119999, so 360001 to 479999
                // ms. From the fifth failure on, the range stays 600001 to 719999 ms.
                if (go_sleep) {
                    if (_numtentativi < 5)
                        _numtentativi++;
                    
                    Random rnd =  new Random();
                    int newinterval = (_numtentativi * _long_interval) + rnd.Next(1, _long_interval);
                    SetTimerInterval(newinterval);
                } else {
                    // A run without failures resets the backoff and polls again after 30 seconds.
                    _numtentativi = 0;
                    SetTimerInterval(30000);
                }

                }

            }
            catch(Exception ex)
            {
                Logger.Error(ex.StackTrace);
            }
            finally
            {
                // After a run started by ScheduleNow, the host is asked to close the application
                // named by _name.
                main.SetStatus(Color.Lime);
            if (_showProgress)
                OnSendMessage(new SendMessageArgs("CLOSE_APP|" + _name));

            }

        }

        /// <summary>
        /// Pairs each pending delete row with a pending non-delete row whose parameters hold the
        /// same IdImpegnativaMw. Both rows of a pair are saved as S and dropped from the returned
        /// list. A delete row without a match stays in the list and will be sent.
        /// </summary>
        private List<QueueEntry> gestisciCancellazioni(QueueConsumerDao myDb, List<QueueEntry> entries) {
            var deletionEntries = entries.FindAll(entry => entry.Subtype == "D");

            foreach (QueueEntry dropEntry in deletionEntries) {
                string idImpMw = dropEntry.PrescriptionId;

                // Find returns only the first match, so each delete cancels at most one send row;
                // rows without DataSend cannot match.
                QueueEntry sendEntry = entries.Find(delegate(QueueEntry entry) {
                    if (entry.Subtype == "D")
                        return false;
                    if (string.IsNullOrEmpty(entry.DataSend))
                        return false;
                    
                    // The match is a plain substring test on the encoded parameter text, so the
                    // element must appear in exactly this form, with no whitespace or
                    // attribute-order differences.
                    string strSearch = "<parameter name=\"IdImpegnativaMw\">" + idImpMw + "</parameter>";
                    return entry.DataSend.Contains(strSearch);
                });

                if (sendEntry != null) {
                    dropEntry.Status = "S";
                    myDb.Update(dropEntry);

                    sendEntry.Status = "S";
                    myDb.Update(sendEntry);
                }
            }

            // Rows just set to S are filtered out here; the fetch only returned N and E rows, so
            // no other row can be S.
            var newEntries = entries.FindAll(entry => entry.Status != "S");
            return newEntries;
        }
		
		/// <summary>
		/// Returns the extension attribute of the patient id in the CDA. Returns null when the node
		/// is missing or when any exception occurs, for example from malformed XML or a missing
		/// extension attribute.
		/// </summary>
		private string GetCfPazienteFromCda(string xml){
            try {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the stored XML are
                // not fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("r", "urn:hl7-org:v3");

                XmlNode n = doc.SelectSingleNode("//r:ClinicalDocument/r:recordTarget/r:patientRole/r:id[@root='2.16.840.1.113883.2.9.4.3.2']", ns);

                if (n != null)
                    return n.Attributes["extension"].InnerText;
                else
                    return null;
            } catch (Exception) {
                return null;
            }
            
        }
		
        /// <summary>
        /// True only when the global option no_credenziali is exactly "1" and the user is an
        /// associated one; any other value or user type gives false.
        /// </summary>
        private bool InternalNoCredenziali() {
            string noCred = Globals.Millewin.GetOpzione(TipoOpzione.Globale, "no_credenziali");
            Logger.Debug("NoCredenziali: " + noCred);
            bool go = "1".Equals(noCred);
            go = go && (Globals.User.Tipo == TipoUtente.Associato);
            return go;
        }

        /// <summary>
        /// Checks that a certificate can be obtained for the current doctor, reporting PIN and
        /// other errors to the user. On success it registers the plugin in the host's close list
        /// and turns the status green. Returns false in no-credentials mode before anything is
        /// shown.
        /// </summary>
        private bool InternalInitializeEnviroment(bool getCertificate) {
            string errMessage = string.Empty;
            string cfMedico = Globals.User.CodiceFiscale;
            bool noCred = InternalNoCredenziali();
            if (noCred)
                return false;
            Logger.Info("noCred :" + noCred.ToString());
            bool noCard = false;

            ctrlMain main = (ctrlMain)_mainInterface;
            main.SetStatus(Color.Gray);
            try {
                // Every call site in this class passes true, so the certificate lookup always runs
                // there. A null certificate means the user picked none.
                if (getCertificate) {
                    CardData cd = null;
                    X509Certificate2 cert = tornerixManager.GetCertificate(cfMedico, noCard, out cd);
                    if (cert == null) {
                        Logger.Error("Nessun certificato scelto.");
                        OnNotify(new NotifyArgs(NotifyType.Error, "Smart Card Manager", "Nessun certificato scelto. L'invio prescrizioni alla Regione Tornerix non è stato avviato."));
                        return false;
                    }
                }
            } catch (Millennium.Security.PinException pex) {
                Logger.Error(pex.Message);
				Logger.Error("Tipo Errore:" + pex.InnerException.GetType().ToString());
				Logger.Error(pex.InnerException.Message);
                errMessage = pex.Message + "\nMessaggio originale: [" + pex.InnerException.Message + "]"; 
                OnNotify(new NotifyArgs(NotifyType.Error, "Smart Card Manager", errMessage));
                return false;
            } catch (Exception ex) {
                errMessage = ex.Message;
                Logger.Error(ex.Message);
                OnNotify(new NotifyArgs(NotifyType.Error, "Smart Card Manager", errMessage));
                return false;
            }
            // Registration with the close list happens only after a successful initialization.
            OnSendMessage(new SendMessageArgs("ADD_PLUGIN_TO_LIST_FOR_CLOSE" + "|" + _name));
            main.SetStatus(Color.Green);
            Logger.Info("InternalInitializeEnviroment with success.");
            return true;
        }

        /// <summary>
        /// Builds the CDA for one prescription. The host first writes its prescription XML to a
        /// temp file; that XML is then patched in memory, saved back and run through the embedded
        /// XSLT into a second temp file, and the result is edited further. Returns null when the
        /// host XML is missing, empty or lacks Elenco_impegnative, and reports the patient tax code
        /// through cfPaziente.
        /// </summary>
        private string CreaCda(string parametri, out string cfPaziente)
        {
            Dictionary<string, QueueParameter> dic = null;
            string id_impegnativa = null;
            string id_paziente = null;
            string NRE = null;
            try {
                // Any missing key among IdImpegnativaMw, IdAssistitoMw and Nre, or a decode
                // failure, ends in a single exception that quotes the raw parameter string.
                dic = QueueParameterExtensionMethods.DecodeParameters(parametri);
                id_impegnativa = dic["IdImpegnativaMw"].Value;
                // Only values of exactly 7 characters for the prescription id and 22 for the
                // patient id go through StringToHex. Values of any other length are used as
                // received.
                if (id_impegnativa.Length == 7) {
                    id_impegnativa = GenericExtensionMethods.StringToHex(id_impegnativa);
                }
                id_paziente = dic["IdAssistitoMw"].Value;
                if (id_paziente.Length == 22) { // controllo se la stringa che mi arriva el'eseadecimale dell'idPrivato
                    id_paziente = GenericExtensionMethods.StringToHex(id_paziente);
                }
				NRE = dic["Nre"].Value;
            } catch (Exception) {
                throw new Exception("Stringa dei parametri non valida. Ricevuto:\n" + parametri);
            }



            // Both temp file names depend only on the prescription id, so generating the same
            // prescription again overwrites the same two files.
            string tempPath = Path.GetTempPath();

            string filenameImpegnativa = "imp_" + id_impegnativa + ".xml";
            string filenameCda = "imp_" + id_impegnativa + "_R.xml";

            string filepathImpegnativa = Path.Combine(tempPath, filenameImpegnativa);
            string filepathCda = Path.Combine(tempPath, filenameCda);

            try {
                cfPaziente = null;

                 //delete files
                if (File.Exists(filepathImpegnativa))
                    File.Delete(filepathImpegnativa);

                // The old file is deleted first so that the existence check below reflects only
                // what this call produced.
                Globals.Millewin.GeneraXmlImpegnativa(id_paziente, id_impegnativa, filepathImpegnativa);

                if (!File.Exists(filepathImpegnativa))
                    return null;

                XmlDocument originalDoc = new XmlDocument();

                
                string xmlImpegnativa = null;
                using (StreamReader sr = new StreamReader(filepathImpegnativa)) {
                    xmlImpegnativa = sr.ReadToEnd();
                    if (string.IsNullOrEmpty(xmlImpegnativa))
                        return null;
                    originalDoc.LoadXml(xmlImpegnativa);
                }

                XmlNode elencoImpegnativeNode = originalDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_impegnative");
                if (elencoImpegnativeNode == null) {
                    return null;
                }

                XmlNode patientNode = originalDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                if (patientNode == null) {
                    Logger.Error("Impossibile determinare il codice fiscale.\nxml: " + xmlImpegnativa);
                    // Raised with code 0, although the catch at the end of this method rethrows it
                    // as a plain Exception.
                    throw new TornerixException(0, "Impossibile determinare il codice fiscale!");
                }

                XmlNode impegnativaNode = elencoImpegnativeNode.SelectSingleNode("IMPEGNATIVA");
				// The NRE from the queue parameters fills id_aggiuntivo only when the host left it
				// empty. A missing attribute raises an exception, which is wrapped below.
				if (string.IsNullOrEmpty(impegnativaNode.Attributes["id_aggiuntivo"].Value)){
					impegnativaNode.Attributes["id_aggiuntivo"].Value = NRE;
				}
				
                 XmlNode mmgNode = originalDoc.SelectSingleNode("//Publ_Impegnativa/Intestazione");

                // Sender and holder blocks are built from the doctor records only when the host
                // XML does not already contain them.
                XmlNode senderNode = mmgNode.SelectSingleNode("MEDICO_INVIANTE");
                if (senderNode == null) {
                    senderNode = CreaFirmatario(originalDoc, impegnativaNode);
                    mmgNode.AppendChild(senderNode);
                }

                XmlNode titolareNode = mmgNode.SelectSingleNode("MEDICO_TITOLARE");
                if (titolareNode == null) {
                    titolareNode = CreaTitolare(originalDoc, impegnativaNode);
                    mmgNode.AppendChild(titolareNode);
                }

                cfPaziente = patientNode.InnerText;

                // Either identifier is enough to continue; only when both are empty does the CDA
                // build stop.
                string idUniversale = GetIdUniversale(id_paziente);
                if (string.IsNullOrEmpty(cfPaziente) && string.IsNullOrEmpty(idUniversale))
                    throw new TornerixException(0, "Impossibile determinare il paziente!");

                // The modified document must be saved before the transform, because the XSLT reads
                // from filepathImpegnativa and not from memory.
                originalDoc.Save(filepathImpegnativa);

                XslCompiledTransform xsltTransf = new XslCompiledTransform();

                // The stylesheet is loaded from an embedded manifest resource, so renaming the
                // resource or the default namespace breaks the load.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Plugin_Tornerix.Resources.MW_PUBL_IMPEGNATIVA_to_CDA2_TORNERIX.xsl")) {
                    using (XmlTextReader tr = new XmlTextReader(s)) {
                        xsltTransf.Load(tr);
                        xsltTransf.Transform(filepathImpegnativa, filepathCda);
                    }
                }

                XmlDocument transformDoc = new XmlDocument();

                // The XSLT output is loaded from disk because Transform wrote it to filepathCda.
                transformDoc.Load(filepathCda);

                XmlNamespaceManager manager = new XmlNamespaceManager(transformDoc.NameTable);
                manager.AddNamespace("v3", "urn:hl7-org:v3");
                manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

                

                // aggiungi id universale dopo il codice fiscale
                if (!string.IsNullOrEmpty(idUniversale)) {
                    // InsertAfter with a null reference node puts the new id at the start of
                    // patientRole, which happens when the CDA has no tax-code id.
                    XmlNode patientRoleNode = transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:recordTarget/v3:patientRole", manager);
                    XmlNode cfNode = transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:recordTarget/v3:patientRole/v3:id[@root=\"2.16.840.1.113883.2.9.4.3.2\"]", manager);

                    XmlElement id_universale = transformDoc.CreateElement("id", "urn:hl7-org:v3");
                    patientRoleNode.InsertAfter(id_universale, cfNode);
                    XmlAttribute root = transformDoc.CreateAttribute("root");
                    root.Value = "2.16.840.1.113883.2.9.2.90.4.1";
                    id_universale.Attributes.Append(root);
                    XmlAttribute extension = transformDoc.CreateAttribute("extension");
                    extension.Value = idUniversale;
                    id_universale.Attributes.Append(extension);
                 }

                // Modifiche per nuova versione CDA2

                // Sostituisci ClinicalDocument.id
                System.Guid uuid = System.Guid.NewGuid();
                // A fresh GUID is used on every build, and the same value goes into both
                // ClinicalDocument.id and setId. Regenerating a CDA therefore always yields a new
                // document identity.
                XmlAttribute newid = transformDoc.CreateAttribute("extension");
                newid.Value = uuid.ToString();

                // Sostituisci ClinicalDocument.setId
                XmlAttribute setid = transformDoc.CreateAttribute("extension");
                setid.Value = uuid.ToString();

                // SetNamedItem replaces the existing extension attribute; the id and setId nodes
                // must exist, or the call throws and the exception is wrapped below.
                transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:id", manager).Attributes.SetNamedItem(newid);
                transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:setId", manager).Attributes.SetNamedItem(setid);

                // Sostituisci ClinicalDocument.legalAuthenticator.assignedEntity.id con l'utente 
                transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:legalAuthenticator/v3:assignedEntity/v3:id", manager).Attributes["extension"].Value = Globals.Millewin.User.CodiceFiscale;

                // Sostituisci code.assignedAuthor nodo Author con il codice del contratto del medico
                string contratto = Globals.Millewin.GetOpzione(TipoOpzione.Globale, "contratto");

                // The author code from the stylesheet is overridden only when the global contratto
                // option has a value.
                if (!string.IsNullOrEmpty(contratto)) {
                    transformDoc.SelectSingleNode("//v3:ClinicalDocument/v3:author/v3:assignedAuthor/v3:code", manager).Attributes["code"].Value = contratto;
                }

                // Returns the serialized text of the whole document, which InternalDoWork stores
                // in row.Data.
                return transformDoc.InnerXml;
            }catch(System.Runtime.InteropServices.COMException){
                throw;
            } catch (Exception ex) {
                // Every other exception, including the TornerixException raised above, leaves as a
                // plain Exception carrying the inner message.
                throw new Exception("Errore nella generazione dell'impegnativa. Ricevuto:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the MEDICO_INVIANTE block for the doctor whose id sits in
        /// id_medico_firmatario_impegnativa_mw. A missing element throws on InnerText.
        /// </summary>
        private XmlNode CreaFirmatario(XmlDocument originalDoc, XmlNode nodoImpegnativa){
			IdMwUser idmw = IdMwUser.GetIdMw(nodoImpegnativa.SelectSingleNode("id_medico_firmatario_impegnativa_mw").InnerText);
            User medico = Globals.Millewin.GetProfessionista(idmw);
            
			XmlNode senderNode = originalDoc.CreateElement("MEDICO_INVIANTE");
			
			XmlNode mmgNode = CreaNodoMMG(originalDoc, medico);
			
			senderNode.AppendChild(mmgNode);
				
			return senderNode;
			
        }

        /// <summary>
        /// Creates an MMG element owned by originalDoc and fills it from the doctor record: the
        /// regional code, then PERSONA with tax code, surname and name, then ASL_DI_CONVENZIONE/ASL
        /// with the local and regional codes. The caller appends it, and it ends up in the file the
        /// XSLT transforms.
        /// </summary>
        private XmlNode CreaNodoMMG(XmlDocument originalDoc, User medico)
        {   
			XmlNode mmgNode = originalDoc.CreateElement("MMG");
				//CODICE REGIONALE MMG
				XmlNode mmgNodeCodice = originalDoc.CreateElement("codice_regionale_mmg");
				mmgNodeCodice.InnerText = medico.CodiceRegionale;
				mmgNode.AppendChild(mmgNodeCodice);
					//PERSONA
					XmlNode mmgNodePersona = originalDoc.CreateElement("PERSONA");
					mmgNode.AppendChild(mmgNodePersona);
						//CODICE FISCALE
						XmlNode mmgNodeCodiceFiscale = originalDoc.CreateElement("codice_fiscale");
						mmgNodePersona.AppendChild(mmgNodeCodiceFiscale);
						mmgNodeCodiceFiscale.InnerText = medico.CodiceFiscale;
						//COGNOME
						XmlNode mmgNodeCognome = originalDoc.CreateElement("cognome");
						mmgNodePersona.AppendChild(mmgNodeCognome);
						mmgNodeCognome.InnerText = medico.Cognome;
						//NOME
						XmlNode mmgNodeNome = originalDoc.CreateElement("nome_persona");
						mmgNodePersona.AppendChild(mmgNodeNome);
						mmgNodeNome.InnerText = medico.Nome;
					//ASL_DI_CONVENZIONE		
					XmlNode mmgNodeAsl = originalDoc.CreateElement("ASL_DI_CONVENZIONE");
					mmgNode.AppendChild(mmgNodeAsl);
						//ASL
						XmlNode mmgNodeAslNode = originalDoc.CreateElement("ASL");
						mmgNodeAsl.AppendChild(mmgNodeAslNode);
							//CODICE ASL
							XmlNode mmgNodeAslCodice = originalDoc.CreateElement("codice_asl");
							mmgNodeAslNode.AppendChild(mmgNodeAslCodice);
							mmgNodeAslCodice.InnerText = medico.CodiceAsl;
							//CODICE REGIONE
							XmlNode mmgNodeRegioneCodice = originalDoc.CreateElement("codice_regione");
							mmgNodeAslNode.AppendChild(mmgNodeRegioneCodice);
							mmgNodeRegioneCodice.InnerText = medico.CodiceRegione;

			return mmgNode;
		}

        /// <summary>
        /// Same as CreaFirmatario but builds MEDICO_TITOLARE from id_medico_titolare_mw.
        /// </summary>
        private XmlNode CreaTitolare(XmlDocument originalDoc, XmlNode nodoImpegnativa)
        {
			IdMwUser idmw = IdMwUser.GetIdMw(nodoImpegnativa.SelectSingleNode("id_medico_titolare_mw").InnerText);
            User medico = Globals.Millewin.GetProfessionista(idmw);
            
			XmlNode titolareNode = originalDoc.CreateElement("MEDICO_TITOLARE");
			
			XmlNode mmgNode = CreaNodoMMG(originalDoc, medico);
			
			titolareNode.AppendChild(mmgNode);
			
			return titolareNode;	
				
        }


        
        /// <summary>
        /// Looks up the patient's private id for this plugin's ID. Returns null when the lookup
        /// throws, returns null (Contains then throws and is caught), or returns a value containing
        /// a space; an empty result is returned as is.
        /// </summary>
        private string GetIdUniversale(string IdAssistitoMw) {
            try{
                string id = Globals.Millewin.GetIdPrivatoMedTrackPaziente(ID, IdAssistitoMw);
                if (id.Contains(" "))
                    return null;
                else
                    return id;
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps the CDA text in a SOAP envelope with fixed transmission headers. The CDA travels
        /// as a base64 MIME part inside a CDATA section of the clinicalDocument text element.
        /// </summary>
        private String CreaSoapMessage(String dati){
		
		
			StringBuilder sb = new StringBuilder();
			  
			//Testata
			sb.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
				sb.AppendLine("<soapenv:Header/>");
				sb.AppendLine("<soapenv:Body>");
					sb.AppendLine("<v3:RCMR_IN000002UV02 xmlns:v3=\"urn:hl7-org:v3\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:hl7-org:v3 ../processable/multicacheschemas/RCMR_IN000002UV02.xsd\" ITSVersion=\"XML_1.0\">");
						sb.AppendLine("<v3:id root=\"2.16.840.1.113883.2.9.2.90.3.1.4.3\" extension=\"IDMSG\" displayable=\"true\" assigningAuthorityName=\"Azienda\" />");
						sb.AppendLine("<v3:creationTime value=\"20000101102033+0200\" />");
						sb.AppendLine("<v3:interactionId root=\"2.16.840.1.113883.1.6\"\textension=\"RCMR_IN000002UV01\" />");
						sb.AppendLine("<v3:processingCode code=\"P\" />");
						sb.AppendLine("<v3:processingModeCode code=\"T\" />");
						sb.AppendLine("<v3:acceptAckCode code=\"AL\" />");
						//RECEIVER
						sb.AppendLine("<v3:receiver typeCode=\"RCV\">");
							sb.AppendLine("<v3:device determinerCode=\"INSTANCE\" classCode=\"DEV\">");
								sb.AppendLine("<v3:id root=\"2.16.840.1.113883.2.9.2.90.3.1.4.5\" extension=\"2\" displayable=\"true\" assigningAuthorityName=\"Azienda\" />");
							sb.AppendLine("</v3:device>");
						sb.AppendLine("</v3:receiver>");
						//SENDER
						sb.AppendLine("<v3:sender typeCode=\"SND\">");
							sb.AppendLine("<v3:device determinerCode=\"INSTANCE\" classCode=\"DEV\">");
								sb.AppendLine("<v3:id root=\"2.16.840.1.113883.2.9.2.90106.4.5\" extension=\"TEST_MITTENTE\" displayable=\"true\" assigningAuthorityName=\"Azienda\" />");
							sb.AppendLine("</v3:device>");
						sb.AppendLine("</v3:sender>");
						sb.AppendLine("<v3:controlActProcess moodCode=\"EVN\" classCode=\"CACT\">");
							sb.AppendLine("<v3:subject typeCode=\"SUBJ\">");
							
				//ClinicalDocument
				sb.AppendLine("<v3:clinicalDocument moodCode=\"EVN\" classCode=\"DOCCLIN\">");
								sb.AppendLine("<v3:id root=\"61d1a24f-b47e-41aa-ae95-f8ac302f4eeb\" />");
									sb.AppendLine("<v3:code code=\"93000\" codeSystem=\"2.16.840.1.113883.6.12\" codeSystemName=\"CPT-4\" />");
										sb.AppendLine("<v3:text xsi:type=\"v3:ED\" representation=\"TXT\" mediaType=\"multipart/mixed\">");

                sb.AppendLine("<![CDATA[");    //CDATA da incolonnare a sinistra
											sb.AppendLine("MIME-Version: 1.0");
											sb.AppendLine("Content-Type: multipart/mixed; boundary=\"HL7-CDA-boundary\"");
											sb.AppendLine("--HL7-CDA-boundary");
											sb.AppendLine("Content-Type: application/octet-stream");
											sb.AppendLine("Content-Transfer-Encoding: base64");
											sb.AppendLine("");

                // The CDA travels as UTF-8, as its XML declaration says. InsertLineBreaks wraps
                // the base64 output at 76 characters per line.
                string baseCDA = Convert.ToBase64String(Encoding.UTF8.GetBytes(dati), Base64FormattingOptions.InsertLineBreaks);
                    
                    
                    // Base64 output cannot contain the sequence "]]>", so the CDA payload can
                    // never end the CDATA section early.
                    sb.AppendLine(baseCDA);
                    
											sb.AppendLine("");
											sb.AppendLine("--HL7-CDA-boundary--");
				sb.AppendLine("]]>");      //fine CDATA
				
										sb.AppendLine("</v3:text>");
											//eventuali ramificazioni
										sb.AppendLine("<v3:statusCode />");
											//data del servizio
										sb.AppendLine("<v3:effectiveTime value=\"20100505162231\" />");
											//livello di segretezza
										sb.AppendLine("<v3:confidentialityCode code=\"???D_BLINDED???\" codeSystemName=\"???CDISC???\" />");
											//versione
										sb.AppendLine("<v3:versionNumber />");
											//destinatario
										sb.AppendLine("<v3:recordTarget typeCode=\"RCT\"><v3:patient classCode=\"PAT\"><v3:id /><v3:statusCode /><v3:patientPerson determinerCode=\"INSTANCE\" classCode=\"PSN\"></v3:patientPerson></v3:patient></v3:recordTarget>");
											//autore
										sb.AppendLine("<v3:author typeCode=\"AUT\"><v3:time /><v3:assignedAuthor classCode=\"ASSIGNED\"><v3:id /></v3:assignedAuthor></v3:author>");
											//contesto
										sb.AppendLine("<v3:custodian typeCode=\"CST\"><v3:assignedCustodian classCode=\"ASSIGNED\"><v3:representedOrganization determinerCode=\"INSTANCE\" classCode=\"ORG\"><v3:id /></v3:representedOrganization></v3:assignedCustodian></v3:custodian>");
				sb.AppendLine("</v3:clinicalDocument></v3:subject></v3:controlActProcess>");
				//Close ClinicalDocument
				
				sb.AppendLine("</v3:RCMR_IN000002UV02>");
			sb.AppendLine("</soapenv:Body>");
		sb.AppendLine("</soapenv:Envelope>");
			  
			return sb.ToString();
		  
			  
		  
			}

        /// <summary>
        /// Writes one log entry, holding the type line and the value, to a per-call logger whose
        /// configuration is loaded from logCfg next to the executable. Errors during the write are
        /// swallowed so logging never interrupts sending.
        /// </summary>
        private void InternalLogMessage(string cfMedico, string name, string type, string value, bool encode) {
            string filename_prefix = cfMedico + "_" + name;
            // The log4net thread-context property fileprefix is set to "<tax code>_<name>" before
            // the configuration is added, so each entry carries the doctor's tax code and the log
            // name.
            log4net.ThreadContext.Properties["fileprefix"] = filename_prefix;

            string configPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "TORNERIX.log.xml");
            LoggerManager.AddToLogger(ID, new System.IO.FileInfo(configPath));

            log4net.ILog logger = log4net.LogManager.GetLogger(ID, ID);
            try {
				// With encode true, the value goes through Crypto.EncryptText; every call in this
				// class passes false, so requests and responses are written as they are.
				string cypherBase64 = (encode ? Crypto.EncryptText(value) : value);

                string logVal = type + "\n" + cypherBase64 + "\n"; 

                logger.Info(logVal);
            }
            catch
            {
				
			}
        }
		
		/// <summary>
		/// Builds the nullification message. The message id and the nullifying document id are new
		/// uppercase GUIDs, and the replaced parent document id is dati, inserted as it is.
		/// </summary>
		private String CreaSoapMessageDelete(String dati){
		
            String idMessaggio = System.Guid.NewGuid().ToString().ToUpper();
            String idAnnullamento = System.Guid.NewGuid().ToString().ToUpper();
			
			DateTime now = DateTime.Now; 
			
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
			sb.AppendLine("<soapenv:Header/>");
			sb.AppendLine("<soapenv:Body>");

			sb.AppendLine("<v3:RCMR_IN000023UV02 xmlns:v3=\"urn:hl7-org:v3\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ITSVersion=\"XML_1.0\">");
					sb.AppendLine("<v3:id assigningAuthorityName=\"Azienda\" displayable=\"true\" extension=\"" + idMessaggio + "\" root=\"2.16.840.1.113883.2.9.2.90.3.1.4.3\" />");
					// The timestamp is the local time plus the UTC offset with its colon removed;
					// an offset of +02:00 becomes "+0200".
					sb.AppendLine("<v3:creationTime value=\"" + now.ToString("yyyyMMddHHmmss") + now.ToString("zzz").Replace(":", "") + "\"/>");
					sb.AppendLine("<v3:interactionId extension=\"RCMR_IN000002UV01\" root=\"2.16.840.1.113883.1.6\"/>");
					sb.AppendLine("<v3:processingCode code=\"P\"/>");
					sb.AppendLine("<v3:processingModeCode code=\"T\"/>");
					sb.AppendLine("<v3:acceptAckCode code=\"AL\"/>");
					//RECEIVER
					sb.AppendLine("<v3:receiver typeCode=\"RCV\">");
						sb.AppendLine("<v3:device classCode=\"DEV\" determinerCode=\"INSTANCE\"\txmlns:v3=\"urn:hl7-org:v3\">");
							sb.AppendLine("<v3:id assigningAuthorityName=\"Azienda\" displayable=\"true\" extension=\"2\" root=\"2.16.840.1.113883.2.9.2.90.3.1.4.5\" xmlns:v3=\"urn:hl7-org:v3\" />");
						sb.AppendLine("</v3:device>");
					sb.AppendLine("</v3:receiver>");
					//SENDER
					sb.AppendLine("<v3:sender typeCode=\"SND\">");
					sb.AppendLine("<v3:device classCode=\"DEV\" determinerCode=\"INSTANCE\" xmlns:v3=\"urn:hl7-org:v3\">");
							sb.AppendLine("<v3:id assigningAuthorityName=\"Azienda\" displayable=\"true\" extension=\"TEST_MITTENTE\" root=\"2.16.840.1.113883.2.9.2.90106.4.5\" xmlns:v3=\"urn:hl7-org:v3\" />");
					sb.AppendLine("</v3:device>");
						
					sb.AppendLine("</v3:sender>");
					sb.AppendLine("<v3:controlActProcess classCode=\"CACT\" moodCode=\"EVN\">");
						sb.AppendLine("<v3:subject typeCode=\"SUBJ\" xmlns:v3=\"urn:hl7-org:v3\">");


						sb.AppendLine("<v3:clinicalDocument classCode=\"DOCCLIN\" moodCode=\"EVN\" xmlns:v3=\"urn:hl7-org:v3\">");
								sb.AppendLine("<v3:id extension=\"" + idAnnullamento + "\" root=\"2.16.840.1.113883.2.9.2.99.99\" xmlns:v3=\"urn:hl7-org:v3\"/>");
								sb.AppendLine("<v3:code code=\"57828-6\" codeSystem=\"2.16.840.1.113883.6.1\" codeSystemName=\"CPT-4\" xmlns:v3=\"urn:hl7-org:v3\" />");
								sb.AppendLine("<v3:text mediaType=\"text/plain\" representation=\"TXT\" xmlns:v3=\"urn:hl7-org:v3\" xsi:type=\"v3:ED\"/>");
								// The NULLIFIED status together with the RPLC relatedDocument
								// below is what turns this message into a cancellation of the
								// earlier document.
								sb.AppendLine("<v3:statusCode xmlns:v3=\"urn:hl7-org:v3\" code=\"NULLIFIED\"/>");
								sb.AppendLine("<v3:effectiveTime value=\"" + now.ToString("yyyyMMddHHmmss") + "\" xmlns:v3=\"urn:hl7-org:v3\"/>");
								sb.AppendLine("<v3:confidentialityCode code=\"R\" codeSystemName=\"???CDISC???\" xmlns:v3=\"urn:hl7-org:v3\" />");
								sb.AppendLine("<v3:versionNumber xmlns:v3=\"urn:hl7-org:v3\"/>");

								sb.AppendLine("<v3:recordTarget typeCode=\"RCT\" xmlns:v3=\"urn:hl7-org:v3\">");
								sb.AppendLine("<v3:patient classCode=\"PAT\" xmlns:v3=\"urn:hl7-org:v3\">");
										sb.AppendLine("<v3:id xmlns:v3=\"urn:hl7-org:v3\"/>");
										sb.AppendLine("<v3:statusCode xmlns:v3=\"urn:hl7-org:v3\"/>");
										sb.AppendLine("<v3:patientPerson classCode=\"PSN\" determinerCode=\"INSTANCE\" xmlns:v3=\"urn:hl7-org:v3\" />");
								sb.AppendLine("</v3:patient>");
								sb.AppendLine("</v3:recordTarget>");
								sb.AppendLine("<v3:author typeCode=\"AUT\" xmlns:v3=\"urn:hl7-org:v3\">");
								sb.AppendLine("<v3:time xmlns:v3=\"urn:hl7-org:v3\"/>");
								sb.AppendLine("<v3:assignedAuthor classCode=\"ASSIGNED\" xmlns:v3=\"urn:hl7-org:v3\">");
										sb.AppendLine("<v3:id xmlns:v3=\"urn:hl7-org:v3\"/>");
								sb.AppendLine("</v3:assignedAuthor>");
								sb.AppendLine("</v3:author>");
								sb.AppendLine("<v3:custodian typeCode=\"CST\" xmlns:v3=\"urn:hl7-org:v3\">");
								sb.AppendLine("<v3:assignedCustodian classCode=\"ASSIGNED\" xmlns:v3=\"urn:hl7-org:v3\">");
										sb.AppendLine("<v3:representedOrganization classCode=\"ORG\" determinerCode=\"INSTANCE\" xmlns:v3=\"urn:hl7-org:v3\">");
										sb.AppendLine("<v3:id xmlns:v3=\"urn:hl7-org:v3\"/>");
										sb.AppendLine("</v3:representedOrganization>");
								sb.AppendLine("</v3:assignedCustodian>");
								sb.AppendLine("</v3:custodian>");
								sb.AppendLine("<v3:relatedDocument typeCode=\"RPLC\">");
								sb.AppendLine("<v3:parentDocument moodCode=\"EVN\" classCode=\"DOCCLIN\">");
										// Whatever row.Data holds for a D row is placed here as
										// the extension of the document being replaced.
										sb.AppendLine("<v3:id root=\"2.16.840.1.113883.2.9.4.3.8\" extension=\"" + dati + "\"/>"); //documentlid
								sb.AppendLine("</v3:parentDocument>");
								sb.AppendLine("</v3:relatedDocument>");
								
								
								
						sb.AppendLine("</v3:clinicalDocument>");
						sb.AppendLine("</v3:subject>");
					sb.AppendLine("</v3:controlActProcess>");
				sb.AppendLine("</v3:RCMR_IN000023UV02>");
				
			sb.AppendLine("</soapenv:Body>");
		sb.AppendLine("</soapenv:Envelope>");
			  
			return sb.ToString();
		  
			  
		  
		}

        /// <summary>
        /// Posts one SOAP message with the doctor's client certificate and logs both request and
        /// response. Returns S with the response body on HTTP 200, or W with a short text on a
        /// blocking server error. Other failures are thrown as CardException, HttpException or
        /// Exception for InternalDoWork to classify.
        /// </summary>
        private string SendPrescription(string cfPaziente, string soapMessage, out string errMessage) {
            string strBody = null;
            string cfMedico = Globals.User.CodiceFiscale;

            //log
            strBody = soapMessage;
            InternalLogMessage(cfMedico, "EPRESCRIPTION", "REQUEST", strBody, false);

            // ServicePointManager settings are process-wide, so this callback, which accepts a
            // server certificate only when there are no policy errors, applies to every later
            // HttpWebRequest in the process.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((s, c, ch, e) => { return e == SslPolicyErrors.None; });
            // Allows TLS 1.0, 1.1 and 1.2 for the connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			
            // A configured resource option overrides the built-in endpoint.
            string uri_eprescription = Globals.Millewin.GetOpzione(TipoOpzione.Risorsa, @"mw_gate\TORNERIX\url_eprescription");
            if (string.IsNullOrEmpty(uri_eprescription))
                uri_eprescription = URL_EPRESCRIPTION;
				
			string proxyServer=null;
            string proxyusername=null;
            string proxypassword=null;
            // The proxy is used only when proxydisabled reads exactly "no" and a server name is
            // set; credentials are attached only when a user name is set.
            bool proxyenabled = (Globals.Millewin.GetOpzione(TipoOpzione.Risorsa, "OPZIONI\\proxydisabled") == "no");
            if (proxyenabled){
              proxyServer = Globals.Millewin.GetOpzione(TipoOpzione.Risorsa, "OPZIONI\\proxyserver");
              proxyusername = Globals.Millewin.GetOpzione(TipoOpzione.Risorsa, "OPZIONI\\proxyusername");
              proxypassword = Globals.Millewin.GetOpzione(TipoOpzione.Risorsa, "OPZIONI\\proxypassword");
            }
			
            // Keep-alive is off, so every post opens a new connection, and the five-minute timeout
            // covers the whole exchange.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri_eprescription);
            req.KeepAlive = false;
            req.Timeout = 300000;
            req.Method = "POST";
            req.ContentType = "text/xml;";
            req.Headers.Add("SOAPAction", "");
			if (!string.IsNullOrEmpty(proxyServer)){
				WebProxy wproxy = new WebProxy(proxyServer, true);
                if (!string.IsNullOrEmpty(proxyusername))
                    wproxy.Credentials = new NetworkCredential(proxyusername, proxypassword);
                req.Proxy = wproxy;
			}

            bool noCard = false;
            CardData cd = null;
            // The certificate is fetched again for each send, and the card data returned with it
            // is discarded.
            req.ClientCertificates.Add(tornerixManager.GetCertificate(cfMedico, noCard, out cd));

            // The message is written with StreamWriter's default UTF-8 encoding, and WriteLine
            // adds a trailing newline.
            Stream requestStream = req.GetRequestStream();
            using (StreamWriter swr = new StreamWriter(requestStream)) {
                swr.WriteLine(soapMessage);
                swr.Close();
            }

            string read = string.Empty;
            try {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        if (requestStream != null)
                            requestStream.Close();
                        // A null response yields W with an empty message, which takes the row out
                        // of future fetches.
                        if (resp != null) {
                            // HttpWebRequest raises WebException for error statuses, so this
                            // branch only sees other non-200 success codes and turns them into a
                            // generic failure.
                            if (!(resp.StatusCode == System.Net.HttpStatusCode.OK)) {
                                throw new Exception(resp.StatusDescription);
                            } else {
                                using (StreamReader reader = new StreamReader(resp.GetResponseStream())) {
                                    read = reader.ReadToEnd();
                                    strBody = read;
                                    InternalLogMessage(cfMedico, "EPRESCRIPTION", "RESPONSE", strBody, false);

                                    errMessage = read;
                                    return "S";
                                }
                            }
                    } else {
                            errMessage = "";
                            return "W";
                        }
                    }
                }catch(WebException webex)
                {
                    // Without a response the failure happened at connection level: an SSL/TLS
                    // message is reported as a card problem and anything else as a generic error.
                    if (requestStream != null)
                    requestStream.Close();
                    if (webex.Response == null) {
                        if (webex.Message.Contains("SSL/TLS")) {
                            throw new CardException("[SSL01] Certificato non valido (MW002)");
                        }

                        throw new Exception(webex.Message);
                    }

                    using (WebResponse response = webex.Response) {
                        HttpWebResponse httpResponse = (HttpWebResponse)response;
					    HttpStatusCode code = httpResponse.StatusCode;

                        Logger.Error(code);

                        string body = null;
                        using (Stream data = response.GetResponseStream()) {
							body = new StreamReader(data).ReadToEnd();
							
                            strBody = body;
                            InternalLogMessage(cfMedico, "EPRESCRIPTION", "RESPONSE", strBody, false);
							
							Logger.Error(body);
						}
						
						
            
                        // The body is parsed before the status switch so that both the
                        // blocking-error check and the error texts can use it.
                        var parseErrorInvio =InternalParseError(body);
                        switch (code) {
                            case HttpStatusCode.InternalServerError:
                                // On a 500, blocking errors win: the row goes to W with the error
                                // text instead of being retried.
                                if (HasBlockingError(parseErrorInvio, out string blockingError)) {
                                    errMessage = blockingError;
                                    return "W";
                                }

                                    
                                if (parseErrorInvio.Count > 0) {
                                    
                                    // Only the first parsed error's code and description are
                                    // shown, even when several were found.
                                    if (HasSSLError(parseErrorInvio)) {
                                        throw new CardException("[" + parseErrorInvio[0].Codice + "] " + parseErrorInvio[0].Descrizione);
                                    } else {
                                        throw new HttpException((int) code, "[" + parseErrorInvio[0].Codice + "] " + parseErrorInvio[0].Descrizione);
                                    }

                                } else
                                    throw new HttpException((int) code, body);
                            // A 503 always carries the fixed unavailability text, whatever the
                            // body says.
                            case HttpStatusCode.ServiceUnavailable:
                                throw new HttpException((int) code, "Servizio temporaneamente non disponibile");
                            // Any other status uses the first parsed error when present, otherwise
                            // the raw body.
                            default:
								if (parseErrorInvio.Count > 0){
									throw new HttpException((int) code,"[" + parseErrorInvio[0].Codice + "] " + parseErrorInvio[0].Descrizione);
								}else{
									throw new HttpException((int) code, body);
								}
                        }
                    }
            }
            catch (Exception ex)
            {
                // Only exceptions raised in the try body reach this handler. Those thrown inside
                // the WebException handler above propagate directly and are not logged here.
                if(requestStream!=null)
                    requestStream.Close();

                strBody = ex.Message;
                InternalLogMessage(cfMedico, "EPRESCRIPTION", "RESPONSE", strBody, false);
				Logger.Error(ex.Message);
                
                // The original exception is rethrown so that InternalDoWork's typed handlers still
                // see its type.
                throw;
            }
        }




		/// <summary>
		/// True when any parsed error carries the SSL_ERROR code.
		/// </summary>
		private bool HasSSLError(List<ErroreInvio> errors) {
			bool ret = false;
            foreach (ErroreInvio err in errors) {
                if (SSL_ERROR.Equals(err.Codice)) {
						ret = true;
						break;
				}
			}
			return ret;	
		}
        /// <summary>
        /// Scans the errors in order and returns at the first one that is blocking, either by a
        /// case-insensitive description phrase or by code E003, E004, E005, E009, E010, E012, E013
        /// or E014. Two of the phrases map to the fixed texts "NRE non trovato" and "NRE non
        /// valido"; the others return the server description. Returns false with an empty text when
        /// none match.
        /// </summary>
        private bool HasBlockingError(List<ErroreInvio> errors, out string errorText)
        {
			for(int i = 0; i < errors.Count; i++){
				ErroreInvio err = errors[i];
				// Within one error, the description phrases are tested before the codes, so an
				// error matching both returns its phrase result.
				if (err.Descrizione.ToLower().Contains("cda eprescription non valido")){
					errorText = err.Descrizione;
					return true;
				}else if(err.Descrizione.ToLower().Contains("impossibile recuperare informazioni su")){					
                    errorText = "NRE non trovato";
					return true;	
				}else if(err.Descrizione.ToLower().Contains("eprescription gestionenre non valido")){
					errorText = "NRE non valido";
					return true;
				} else if (err.Codice.Equals("E003")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E004")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E005")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E009")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E010")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E012")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E013")) {
                    errorText = err.Descrizione;
                    return true;
                } else if (err.Codice.Equals("E014")) {
                    errorText = err.Descrizione;
                    return true;
                }
            }
            errorText = "";
            return false;
        }

        /// <summary>
        /// Collects errors from a SOAP Fault and from acknowledgementDetail entries of type E.
        /// Server stack-trace texts are masked and SSL/TLS texts normalised. Parsing stops at the
        /// first exception and returns whatever was collected, so a non-XML body yields an empty
        /// list.
        /// </summary>
        private List<ErroreInvio> InternalParseError(string errorText)
        {
            
            List<ErroreInvio> result = new List<ErroreInvio>();

            try
            {

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(errorText);

                // GetElementsByTagName matches the qualified name, so only a fault element written
                // with the env prefix is found.
                XmlNodeList responseFaultNl = doc.GetElementsByTagName("env:Fault");

                if (responseFaultNl.Count > 0)
                {
                    // Errore SOAP<Fault>
                    ErroreInvio errInvio = new ErroreInvio();
                    // The aps: prefix is removed from the fault code, so a code written with that
                    // prefix compares equal to codes such as E003 in HasBlockingError.
                    errInvio.Codice = responseFaultNl[0].SelectSingleNode("faultcode").InnerText.Replace("aps:", "");
                    errInvio.Descrizione = responseFaultNl[0].SelectSingleNode("faultstring").InnerText;
                    
                    if (errInvio.Descrizione.Contains("SSL/TLS")) {
                        errInvio.Codice = SSL_ERROR;
                        errInvio.Descrizione = "Certificato non valido (MW002)";
                    }

                    result.Add(errInvio);
                }


                //v3:acknowledgementDetail
                XmlNodeList acknowledgementDetailsNl = doc.GetElementsByTagName("v3:acknowledgementDetail");

                foreach (XmlNode cd in acknowledgementDetailsNl)
                {
                    // Acknowledgement details of any type other than E are ignored; a detail
                    // without typeCode throws and ends parsing.
                    if (!"E".Equals(cd.Attributes["typeCode"].InnerText))
                        continue;
                    
                    ErroreInvio errInvio = new ErroreInvio();
                    errInvio.Codice = cd["v3:code"].Attributes["code"].InnerText;
                    errInvio.Descrizione = cd["v3:text"].InnerText;

                    result.Add(errInvio);
                }

                // Descriptions that contain a Java source reference are replaced with a generic
                // MW001 text, and SSL/TLS texts get the SSL_ERROR code, for every collected error.
                foreach(ErroreInvio ew in result) {
					if (ew.Descrizione.Contains(".java:")) {
						ew.Descrizione = "Errore interno del server (MW001)";
					}

                    if (ew.Descrizione.Contains("SSL/TLS")) {
                        ew.Codice = SSL_ERROR;
                        ew.Descrizione = "Certificato non valido (MW002)";
                    }
				}

                return result;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// Reads text from the named memory mapping, opened with size 10000, and disposes the
        /// mapping before returning.
        /// </summary>
        private string leggiFileInMemoria(string key)
        {
            // The Global\ prefix puts the mapping name in the Windows global kernel namespace, so
            // it is visible across sessions.
            string mappa = @"Global\" + key;

            using (MMF mappedFile = new MMF(mappa, 10000)) { 
                string xml = mappedFile.LeggiFileMappatoInMemoria();
                return xml;
            }

        }

        /// <summary>
        /// Asks the host to show a reconnect message when the manager reports no smart-card
        /// readers.
        /// </summary>
        private void SetCardManager()
        {
            if (tornerixManager.ContaLettori == 0)
            {
                _host.Feedback("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione",this);
            }
        }

        public override void CheckDataOnDemand()
        {
        }
               
        public override void EnableService(bool bEnable)
        {
        }

        /// <summary>
        /// A call made while _showProgress is already true returns at once. Otherwise the flag is
        /// set, which switches DoWork to counted notifications and to closing the application
        /// afterwards.
        /// </summary>
        protected override void ScheduleNow(string value)
		{
            if (_showProgress)
                return;
            _showProgress = true;
            DoWork();
        }

        /// <summary>
        /// Reacts only to the card_data property: the pushed value replaces the cached card data
        /// and the manager's copy.
        /// </summary>
        protected override void PropertySet(string name, string value) {
            Logger.Debug("PropertySet - Name: " + name);
            if (!"card_data".Equals(name))
                return;
            _carddata = tornerixManager.Deserialize(value);
            tornerixManager.SetCardData(_carddata);
            // The result overwrites myEnvReady, so a failed certificate lookup here makes the next
            // DoWork retry initialization.
            myEnvReady = InternalInitializeEnviroment(true);
        }
    }
}
