/*
 * Drives the prescription-sending plugin end to end. The constructor makes a temporary working
 * folder, a host holding the user, professional, options and private patient ids, and a queue
 * database. Helpers insert send ("I") and cancel ("D") queue rows and read them back by id.
 * PluginBehindLicence calls the protected work methods directly, since Start is refused by the
 * licence check here. Each test runs a pass and checks row statuses, responses, the CDA the server
 * stored, the timer and the messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Beans;
using Beans.Commons;
using CalreMex;
using Eu.Dedalus.MilleCommons.Beans.Beans;
using MilleBridge.Queue;
using Millennium.Millewin.Contract;
using Millennium.Queue.Consumer;
using Millennium.Security.SmartcardLibrary;
using Xunit;

namespace Tests
{
    /// <summary>What the host does after the licence check, which the stand-in licence never passes.</summary>
    public class PluginBehindLicence : Plugin_Tornerix.Plugin
    {
        /// <summary>
        /// Init runs in the constructor, so every instance is ready for the calls below it.
        /// </summary>
        public PluginBehindLicence() { Init(); }
        public void Pass() { DoWork(); }
        public void Property(string name, string value) { PropertySet(name, value); }
        public void Now() { ScheduleNow(""); }
        public void Cleanup() { CleanupData(); }
    }

    public class PluginTests : HostTest
    {
        private const string PazienteMw = "PAZIENTE00000000000101";
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string cwd = Environment.CurrentDirectory;
        private readonly Millewin host = new Millewin();
        private readonly PluginBehindLicence plugin = new PluginBehindLicence();

        public PluginTests()
        {
            Directory.CreateDirectory(dir);
            // The working folder becomes the current directory, so relative paths such as "log" in
            // the cleanup test land inside it.
            Environment.CurrentDirectory = dir;
            Globals.User = new User { CodiceFiscale = Medico, IdMw = IdMwUser.GetIdMw("MED1") };
            host.User = Globals.User;
            host.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_eprescription"] = server.UrlOf("https://apimed.regione.tornerix.it/InvioEventiePrescriptionMMG/v1");
            host.Opzioni["Globale|contratto"] = "CONTR-42";
            host.Professionisti["MED1"] = new User { CodiceFiscale = Medico, Cognome = "ROSSI", Nome = "MARIO", CodiceRegionale = "MMG0042", CodiceAsl = "101", CodiceRegione = "090" };
            // The private id is keyed by the hex form of the patient's host id, and it appears in
            // the CDA as the regional patient id.
            host.IdPrivati["TORNERIX|" + Utility.GenericExtensionMethods.StringToHex(PazienteMw)] = "UNIV0101";
            Globals.Millewin = host;
            // Each test instance gets its own queue database inside its folder.
            plugin.Connection = "Data Source=" + Path.Combine(dir, "queue.db3");
        }

        public override void Dispose()
        {
            base.Dispose();
            // The current directory and LockService are shared by the whole process, so both are
            // restored for the next test.
            Environment.CurrentDirectory = cwd;
            Plugin_Tornerix.Properties.Settings.Default.LockService = false;
        }

        private string NuovoNre()
        {
            // Asks the test server for a fresh NRE; the answer is XML whose root text is the
            // number.
            string answer = new TornerixManager().GetNre(Medico, "AL", null, false, 10, null, null, null, false, null, "");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(answer);
            return doc.DocumentElement.InnerText;
        }

        private QueueEntry Accoda(string impegnativa, string nre, string utente = "MED1")
        {
            // A send row: its DataSend carries the prescription id, the patient id and the NRE as
            // parameter elements.
            return Accoda(new QueueEntry { Subtype = "I", PrescriptionId = impegnativa, DataSend = "<parameter name=\"IdImpegnativaMw\">" + impegnativa + "</parameter><parameter name=\"IdAssistitoMw\">" + PazienteMw + "</parameter><parameter name=\"Nre\">" + nre + "</parameter>" }, utente);
        }

        private QueueEntry Annulla(string impegnativa, string nre)
        {
            // A cancel row carries the NRE in Data and only the prescription id in DataSend.
            return Accoda(new QueueEntry { Subtype = "D", PrescriptionId = impegnativa, Data = nre, DataSend = "<parameter name=\"IdImpegnativaMw\">" + impegnativa + "</parameter>" }, "MED1");
        }

        private QueueEntry Accoda(QueueEntry entry, string utente)
        {
            entry.Tipo = Plugin_Tornerix.Plugin.ID;
            // Status N marks a new row, which is the kind a pass processes in these tests.
            entry.Status = "N";
            entry.UserIdMw = IdMwUser.GetIdMw(utente);
            entry.DateUpd = DateTime.Now;
            using (QueueConsumerDao dao = new QueueConsumerDao(plugin.Connection))
                dao.Insert(entry);
            return entry;
        }

        private QueueEntry Riga(QueueEntry entry)
        {
            using (QueueConsumerDao dao = new QueueConsumerDao(plugin.Connection))
                return dao.Get(new List<string> { Plugin_Tornerix.Plugin.ID }, new List<string> { "N", "E", "W", "S" }, null, null, null, new List<string> { "date_upd" }, null, null).Single(e => e.Id == entry.Id);
        }

        private string Cda(string nre, string xpath)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("v3", "urn:hl7-org:v3");
            // Returns the extension attribute of the node found in the stored CDA, with the v3
            // prefix bound to the HL7 namespace.
            return ((XmlElement)server.Prescrizioni[nre].SelectSingleNode(xpath, ns)).GetAttribute("extension");
        }

        [Fact]
        public void CheckLicense_RefusesAndGreysTheStatus()
        {
            Plugin_Tornerix.Plugin started = new Plugin_Tornerix.Plugin();
            // Start fails the licence check and greys the main interface.
            Assert.False(started.Start());
            Assert.Equal(Color.Gray, started.MainInterface.BackColor);

            // Even as an associate with no_credenziali set, Start still returns false.
            Globals.User.Tipo = TipoUtente.Associato;
            Globals.User.TitolariAssociati.Add("VRDGPP60A01H501X");
            host.Opzioni["Globale|no_credenziali"] = "1";
            Assert.False(new Plugin_Tornerix.Plugin().Start());
        }

        [Fact]
        public void Pass_SendsThePrescriptionThenCancelsIt()
        {
            string nre = NuovoNre();
            // A non-ASCII first name checks that the CDA keeps the character intact.
            host.Professionisti["MED1"].Nome = "NICOLÒ";
            QueueEntry invio = Accoda("IMP0001", nre);

            plugin.Pass();

            Assert.Equal("S", Riga(invio).Status);
            Assert.Contains(nre, Riga(invio).Response);
            Assert.Equal("NICOLÒ", server.Prescrizioni[nre].GetElementsByTagName("given", "urn:hl7-org:v3")[0].InnerText);
            Assert.Equal(Bianchi, Cda(nre, "//v3:recordTarget/v3:patientRole/v3:id[@root='2.16.840.1.113883.2.9.4.3.2']"));
            Assert.Equal("UNIV0101", Cda(nre, "//v3:recordTarget/v3:patientRole/v3:id[@root='2.16.840.1.113883.2.9.2.90.4.1']"));
            Assert.Equal(Medico, Cda(nre, "//v3:legalAuthenticator/v3:assignedEntity/v3:id"));
            Assert.Equal("CONTR-42", ((XmlElement)server.Prescrizioni[nre].GetElementsByTagName("code", "urn:hl7-org:v3").Cast<XmlElement>().Single(e => e.ParentNode.LocalName == "assignedAuthor")).GetAttribute("code"));
            // After a successful pass the timer interval is 30000 ms.
            Assert.Equal(30000, plugin.TimerInterval);

            QueueEntry annullamento = Annulla("IMP0001", nre);
            plugin.Pass();

            Assert.Equal("S", Riga(annullamento).Status);
            // The cancel removes the prescription from the test server.
            Assert.Empty(server.Prescrizioni);
        }

        [Fact]
        public void Pass_SendAndCancellationOfOnePrescriptionCancelEachOther()
        {
            string nre = NuovoNre();
            QueueEntry invio = Accoda("IMP0001", nre);
            QueueEntry annullamento = Annulla("IMP0001", nre);

            // Both rows end as S with no response, so the pair is settled without a reply from the
            // server.
            plugin.Pass();

            Assert.Equal("S", Riga(invio).Status);
            Assert.Equal("S", Riga(annullamento).Status);
            Assert.Null(Riga(invio).Response);
            Assert.Null(Riga(annullamento).Response);
        }

        [Fact]
        public void Pass_RefusalsSetAsideOrRetry()
        {
            string nre = NuovoNre();
            Accoda("IMP0001", nre);
            // The first send succeeds, so the later rows for IMP0001 meet a prescription that
            // already exists.
            plugin.Pass();

            QueueEntry altroUtente = Accoda("IMP0001", nre, "MED2");
            QueueEntry sconosciuta = Accoda("IMP0099", nre);
            QueueEntry senzaCf = Accoda("IMP0002", nre);
            QueueEntry nreIgnoto = Accoda("IMP0001", "090A11004299999");
            QueueEntry doppia = Accoda("IMP0001", nre);
            QueueEntry dopo = Accoda("IMP0001", nre);

            plugin.Pass();

            // The MED2 row belongs to another user and is left as N.
            Assert.Equal("N", Riga(altroUtente).Status);
            Assert.Equal("W", Riga(sconosciuta).Status);
            Assert.Equal("Impossibile creare CDA impegnativa", Riga(sconosciuta).Response);
            Assert.Equal("W", Riga(senzaCf).Status);
            Assert.EndsWith("Impossibile determinare il codice fiscale!", Riga(senzaCf).Response);
            Assert.Equal("W", Riga(nreIgnoto).Status);
            Assert.Equal("NRE non trovato", Riga(nreIgnoto).Response);
            // Resending IMP0001 is refused by the server with an [E002] response and status E.
            Assert.Equal("E", Riga(doppia).Status);
            Assert.StartsWith("[E002]", Riga(doppia).Response);
            // The row queued after the E row is left as N in this pass, and the timer backs off
            // beyond 120000 ms.
            Assert.Equal("N", Riga(dopo).Status);
            Assert.True(plugin.TimerInterval > 120000);
        }

        [Fact]
        public void Pass_DoesNothingWhenLocked()
        {
            // LockService is a shared setting, so Dispose resets it.
            Plugin_Tornerix.Properties.Settings.Default.LockService = true;
            QueueEntry invio = Accoda("IMP0001", NuovoNre());

            plugin.Pass();

            Assert.Equal("N", Riga(invio).Status);
        }

        [Fact]
        public void PropertySet_TakesTheCardData()
        {
            // Card data built from the certificate's serial number and the correct PIN.
            CardData card = new CardData { Id = CertificateManager.GetCertificateWithGui().GetSerialNumberString(), Pin = CertificateManager.CardPin };
            plugin.Property("card_data", new TornerixManager().Serialize(card));
            Assert.Equal(Color.Green, plugin.MainInterface.BackColor);
            Assert.Contains(plugin.Messages, m => m.Message.StartsWith("ADD_PLUGIN_TO_LIST_FOR_CLOSE|"));

            PluginBehindLicence other = new PluginBehindLicence();
            // A fresh plugin given a wrong PIN stays grey and raises a WRONG_PIN error
            // notification.
            card.Pin = "00000000";
            other.Property("card_data", new TornerixManager().Serialize(card));
            Assert.Equal(Color.Gray, other.MainInterface.BackColor);
            Assert.Contains(other.Notifications, n => n.Type == NotifyType.Error && n.Message.StartsWith("WRONG_PIN"));
        }

        [Fact]
        public void ScheduleNow_OnePassWithProgress()
        {
            Accoda("IMP0001", NuovoNre());

            plugin.Now();

            // ScheduleNow reports progress for each prescription and its last message asks to
            // close the application.
            Assert.Contains(plugin.Notifications, n => n.Message == "Prescrizione 1 di 1 inviata con successo");
            Assert.Equal("CLOSE_APP|Plugin Tornerix", plugin.Messages.Last().Message);
        }

        [Fact]
        public void CleanupData_DeletesWeekOldSentEntries()
        {
            // Created relative to the temporary working folder set in the constructor.
            Directory.CreateDirectory("log");
            // Sent rows older than a week are deleted: the row eight days old goes and the row six
            // days old stays.
            QueueEntry vecchia = new QueueEntry { Tipo = Plugin_Tornerix.Plugin.ID, Status = "S", UserIdMw = Globals.User.IdMw, DateUpd = DateTime.Now.AddDays(-8) };
            QueueEntry recente = new QueueEntry { Tipo = Plugin_Tornerix.Plugin.ID, Status = "S", UserIdMw = Globals.User.IdMw, DateUpd = DateTime.Now.AddDays(-6) };
            using (QueueConsumerDao dao = new QueueConsumerDao(plugin.Connection))
            {
                dao.Insert(vecchia);
                dao.Insert(recente);
            }

            plugin.Cleanup();

            Assert.Throws<InvalidOperationException>(() => Riga(vecchia));
            Assert.Equal("S", Riga(recente).Status);
            // Cleanup also leaves a log database in the log folder.
            Assert.True(File.Exists(Path.Combine("log", "TORNERIX_LOG.db3")));
        }
    }
}
