// The example: does the host's part for one part of the back end, chosen by the argument, against
// the replacement regional services (stubs/RegionServer) and the virtual smart card.
using System;
using System.Linq;
using Stubs;

namespace Esempio
{
    /// <summary>
    /// Every demo takes the RegionServer created in Main and passes server.UrlOf(endpoint) wherever
    /// the back end takes a service address.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The doctor's fiscal code: the caller in every demo and the owner of the batches and
        /// queue entries.
        /// </summary>
        const string Medico = "RSSMRA70A01H501S";

        static int Main(string[] args)
        {
            // With no argument parte is empty; no case matches it, so the usage line is printed
            // and 1 returned.
            string parte = args.Length > 0 ? args[0] : "";
            // The using disposes the server also when a case returns from inside the block.
            using (RegionServer server = new RegionServer())
            {
                // The NRE service's endpoint is a setting of the host.
                DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.Set("NRE_WEBSERVICE_URL", "", server.UrlOf("https://apimed.regione.tornerix.it/InvioEventiGestioneNreMMG/v1"));
                // Each matching case returns 0 at once; anything else falls out of the switch, and
                // the server is disposed before the usage message.
                switch (parte)
                {
                    case "calremex": CalreMexDemo(server); return 0;
                    case "59bis": Flussi59BisDemo(server); return 0;
                    case "lotti": LottiDemo(server); return 0;
                    case "plugin": PluginDemo(server); return 0;
                }
            }
            Console.WriteLine("Uso: Esempio.exe calremex|59bis|lotti|plugin");
            return 1;
        }

        /// <summary>
        /// Every demo reports through this: a title line, then the value's ToString.
        /// </summary>
        static void Print(string titolo, object valore)
        {
            Console.WriteLine("== " + titolo);
            Console.WriteLine(valore);
        }

        static void CalreMexDemo(RegionServer server)
        {
            // The host creates the COM class by its ProgId; here it is created directly.
            CalreMex.CalreMex com = new CalreMex.CalreMex();
            // The loop below looks up both patients in turn; the first one also goes into the
            // Patient Summary.
            string[] pazienti = { "BNCGNN80A41H501U", "VRDLGU52C15L219X" };
            Print("ContaLettori / CardPresent", com.ContaLettori + " / " + com.CardPresent);
            Print("GetCertificate", com.GetCertificate(Medico, false));
            // The same closing sequence, false, 10 and three nulls, ends every call here; only the
            // endpoint and the query arguments differ.
            Print("GetListaPazienti (scelti)", com.GetListaPazienti(Medico, null, null, CalreMex.StatoPazienti.Scelto, server.UrlOf(CalreMex.TornerixManager.URL_LISTAPAZIENTI), false, 10, null, null, null));
            foreach (string cf in pazienti)
            {
                Print("GetAnagraficaPaziente " + cf, com.GetAnagraficaPaziente(Medico, cf, null, server.UrlOf(CalreMex.TornerixManager.URL_ANAGRAFICA), false, 10, null, null, null));
                Print("GetEsenzioniPaziente " + cf, com.GetEsenzioniPaziente(Medico, cf, server.UrlOf(CalreMex.TornerixManager.URL_ESENZIONI), false, 10, null, null, null));
                // Medico goes in both of the first two positions.
                Print("GetLibrettoVaccinalePaziente " + cf, com.GetLibrettoVaccinalePaziente(Medico, Medico, cf, server.UrlOf(CalreMex.TornerixManager.URL_VACCINI_SERVIZIO), false, 10, null, null, null));
            }
            Print("GetAnagraficaPazienteById TX0000102", com.GetAnagraficaPazienteById(Medico, "TX0000102", server.UrlOf(CalreMex.TornerixManager.URL_ANAGRAFICA), false, 10, null, null, null));
            // Two GetNre calls that differ only in the code, AL and DM, with a null endpoint
            // argument unlike the calls above; Main has already set NRE_WEBSERVICE_URL as a host
            // property.
            Print("GetNre AL", com.GetNre(Medico, "AL", null, false, 10, null, null, null));
            Print("GetNre DM", com.GetNre(Medico, "DM", null, false, 10, null, null, null));
            // Calls TornerixManager directly rather than through the COM class, and prints one
            // line per assigned package.
            foreach (CalreMex.NrePacchetto p in new CalreMex.TornerixManager().GetListaNreAssegnati(Medico, null, false, 10, null, null, null, false, null, "VerificaPackNRE"))
                Print("NRE assegnato", p.CodRegione + " " + p.CodRagPacchetto + " " + p.IdentificativoPacchetto + " " + p.CodPacchetto + " " + p.PrimoNrePacchetto);
            // A minimal document whose recordTarget holds only the first patient's fiscal code.
            Print("InviaPatientSummary", com.InviaPatientSummary(Medico, "<ClinicalDocument><recordTarget>" + pazienti[0] + "</recordTarget></ClinicalDocument>", server.UrlOf(CalreMex.TornerixManager.URL_PATSUM), false, 10, null, null, null));
            // history.db3 sits next to the program and, unlike the lotti and coda folders, is not
            // deleted before use.
            CalreMex.HistoryManager history = new CalreMex.HistoryManager(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history.db3"));
            history.Write(Medico, pazienti[0], "GetEsenzioniPaziente", "richiesta", "risposta");
            // Today as both ends of the range covers the entry just written; the count of entries
            // found is printed.
            Print("HistoryManager.Find (oggi)", history.Find(Medico, DateTime.Today, DateTime.Today, null).Count + " voci");
        }
    
        static void Flussi59BisDemo(RegionServer server)
        {
            // The two service addresses go in as host options under the Risorsa|mw_gate\TORNERIX
            // section.
            Millennium.Millewin.Contract.Millewin host = new Millennium.Millewin.Contract.Millewin();
            host.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_anagrafica"] = server.UrlOf(CalreMex.TornerixManager.URL_ANAGRAFICA);
            host.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_flussi59bis"] = server.UrlOf(CalreMex.TornerixManager.URL_FLUSSI59BIS);
            // Maps host id 101 to a regional id; bianchi's IdEsa "101" matches it, while verdi has
            // no IdEsa set.
            host.IdPrivati["tornerix|101"] = "TX0000101";
            LACN.Assistito59Bis bianchi = new LACN.Assistito59Bis { CodiceFiscale = "BNCGNN80A41H501U" };
            bianchi.IdMw.IdEsa = "101";
            // bianchi carries one visit and one PPIP record and verdi one Ricoveri entry, so the
            // send covers three kinds of record.
            bianchi.Visite.Add(new LACN.Visita { DataEffettuazione = new DateTime(2025, 3, 12, 10, 0, 0), Tipologia = LACN.Tipologia.PrelievoLabAnalisi });
            bianchi.Ppips.Add(new LACN.PPIP { DataEffettuazione = new DateTime(2025, 4, 2, 16, 30, 0), Codice = "ModelloA" });
            LACN.Assistito59Bis verdi = new LACN.Assistito59Bis { CodiceFiscale = "VRDLGU52C15L219X" };
            verdi.Ricoveri.Add(new LACN.Ricovero { DataEffettuazione = new DateTime(2025, 2, 20, 8, 15, 0) });

            // The sender asks for the card's PIN: the user types it into the dialog.
            Millennium.Security.UserAtKeyboard.AnswerPin(Millennium.Security.SmartcardLibrary.CertificateManager.CardPin);
            new CalreMex.Tornerix59BisSender().send(new System.Collections.Generic.List<LACN.Assistito59Bis> { bianchi, verdi }, new Beans.User { CodiceFiscale = Medico }, host);
            // Prints each flow the server received, as its key=value pairs joined by commas.
            foreach (var flusso in server.Flussi59Bis)
                Print("Flusso ricevuto", string.Join(", ", flusso.Select(kv => kv.Key + "=" + kv.Value)));
        }
    
        static void LottiDemo(RegionServer server)
        {
            // Batch requests use the address stored under section mw_gate, key sac_nre_url.
            DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.Set("mw_gate", "sac_nre_url", server.UrlOf("https://mirservice.sanita.finanze.it/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort"));
            string cartella = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lotti");
            // Deleting and recreating the folder hands LottiNreManager an empty folder on every
            // run.
            if (System.IO.Directory.Exists(cartella)) System.IO.Directory.Delete(cartella, true);
            System.IO.Directory.CreateDirectory(cartella);
            Millennium.LottiNre.LottiNreManager lotti = new Millennium.LottiNre.LottiNreManager("", cartella);
            lotti.PrendiLottoSAC(Medico, "120", "1", null, "LOTTIUSR", "Segreta1", null, false);
            // Three DammiNre calls in a row, each result printed as returned.
            for (int i = 0; i < 3; i++)
                Print("DammiNre", lotti.DammiNre(Medico));
            // Rimaste goes into the title, and the XML report is printed under it.
            Millennium.LottiNre.InfoLotto info = lotti.GetInfoLotto(Medico);
            Print("GetInfoLotto (rimaste " + info.Rimaste + ")", info.Xml);
        }
    
        /// <summary>What the host does with a plug-in once its licence allows it: here, one pass.</summary>
        class PluginDietroLicenza : Plugin_Tornerix.Plugin
        {
            /// <summary>
            /// Init runs in the constructor and Passata exposes DoWork, so a pass can run without
            /// Start.
            /// </summary>
            public PluginDietroLicenza() { Init(); }
            public void Passata() { DoWork(); }
        }

        static void PluginDemo(RegionServer server)
        {
            // IdMw is built from "MED1", the same key under which the host's Professionisti holds
            // this user below.
            Beans.User medico = new Beans.User { CodiceFiscale = Medico, Cognome = "ROSSI", Nome = "MARIO", CodiceRegionale = "MMG0042", CodiceAsl = "101", CodiceRegione = "090", IdMw = Eu.Dedalus.MilleCommons.Beans.Beans.IdMwUser.GetIdMw("MED1") };
            Millennium.Millewin.Contract.Millewin host = new Millennium.Millewin.Contract.Millewin { User = medico };
            host.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_eprescription"] = server.UrlOf("https://apimed.regione.tornerix.it/InvioEventiePrescriptionMMG/v1");
            host.Professionisti["MED1"] = medico;
            // The queue consumer's globals point to the same user and host object.
            Millennium.Queue.Consumer.Globals.User = medico;
            Millennium.Queue.Consumer.Globals.Millewin = host;
            string cartella = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "coda");
            if (System.IO.Directory.Exists(cartella)) System.IO.Directory.Delete(cartella, true);
            System.IO.Directory.CreateDirectory(cartella);
            // The queue database lives in the coda folder, emptied just above, so each run starts
            // with no entries.
            string connessione = "Data Source=" + System.IO.Path.Combine(cartella, "queue.db3");

            Plugin_Tornerix.Plugin avviato = new Plugin_Tornerix.Plugin { Connection = connessione };
            // When Start returns false, the name of MainInterface's background colour is printed
            // as the plug-in's status.
            Print("Avvio del plug-in", avviato.Start() ? "licenza accettata" : "licenza rifiutata: il plug-in non parte (stato " + avviato.MainInterface.BackColor.Name + ")");

            // Behind the licence check: one pass sends IMP0001, the next cancels it under its NRE.
            string nre = System.Xml.Linq.XElement.Parse(new CalreMex.TornerixManager().GetNre(Medico, "AL", null, false, 10, null, null, null, false, null, "")).Value;
            // A second instance on the same queue connection, used for the passes.
            PluginDietroLicenza plugin = new PluginDietroLicenza { Connection = connessione };
            foreach (var voce in new[] {
                new MilleBridge.Queue.QueueEntry { Subtype = "I", PrescriptionId = "IMP0001", DataSend = "<parameter name=\"IdImpegnativaMw\">IMP0001</parameter><parameter name=\"IdAssistitoMw\">101</parameter><parameter name=\"Nre\">" + nre + "</parameter>" },
                new MilleBridge.Queue.QueueEntry { Subtype = "D", PrescriptionId = "IMP0001", Data = nre } })
            {
                // Tipo Plugin.ID and status N match the filters of the read-back below.
                voce.Tipo = Plugin_Tornerix.Plugin.ID;
                voce.Status = "N";
                voce.UserIdMw = medico.IdMw;
                voce.DateUpd = DateTime.Now;
                // A new queue DAO for each insert and each read, each disposed right after use.
                using (var coda = new MilleBridge.Queue.QueueConsumerDao(connessione))
                    coda.Insert(voce);
                // Cleared so that the printout holds only this pass's notifications.
                plugin.Notifications.Clear();
                plugin.Passata();
                using (var coda = new MilleBridge.Queue.QueueConsumerDao(connessione))
                    foreach (var letta in coda.Get(new System.Collections.Generic.List<string> { Plugin_Tornerix.Plugin.ID }, new System.Collections.Generic.List<string> { "N", "E", "W", "S" }, null, null, null, new System.Collections.Generic.List<string> { "date_upd" }, null, null).Where(v => v.Subtype == voce.Subtype))
                        Print("Voce " + letta.Id + " (" + (voce.Subtype == "D" ? "annullamento" : "invio") + ")", "stato " + letta.Status + ": " + letta.Response);
                foreach (var notifica in plugin.Notifications)
                    Print("Notifica (" + notifica.Type + ")", notifica.Message);
                // Prescrizioni is keyed by NRE; when the server holds no document under it,
                // nessuno is printed.
                Print("CDA tenuto dalla Regione per NRE " + nre, server.Prescrizioni.ContainsKey(nre) ? server.Prescrizioni[nre].OuterXml : "nessuno");
            }
        }
    }
}
