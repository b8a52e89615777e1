// The example: does the host's part for one part of the back end, chosen by the argument, against
// the replacement regional services (stubs/RegionServer) and the virtual smart card.
using System;
using Stubs;

namespace Esempio
{
    static class Program
    {
        const string Medico = "RSSMRA70A01H501S";

        static int Main(string[] args)
        {
            string parte = args.Length > 0 ? args[0] : "";
            using (RegionServer server = new RegionServer())
            {
                switch (parte)
                {
                    case "calremex": CalreMexDemo(server); return 0;
                }
            }
            Console.WriteLine("Uso: Esempio.exe calremex");
            return 1;
        }

        static void Print(string titolo, object valore)
        {
            Console.WriteLine("== " + titolo);
            Console.WriteLine(valore);
        }

        static void CalreMexDemo(RegionServer server)
        {
            DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.Set("NRE_WEBSERVICE_URL", "", server.UrlOf("https://apimed.regione.tornerix.it/InvioEventiGestioneNreMMG/v1"));
            // The host creates the COM class by its ProgId; here it is created directly.
            CalreMex.CalreMex com = new CalreMex.CalreMex();
            string[] pazienti = { "BNCGNN80A41H501U", "VRDLGU52C15L219X" };
            Print("ContaLettori / CardPresent", com.ContaLettori + " / " + com.CardPresent);
            Print("GetCertificate", com.GetCertificate(Medico, false));
            Print("GetListaPazienti (scelti)", com.GetListaPazienti(Medico, null, null, CalreMex.StatoPazienti.Scelto, server.UrlOf(CalreMex.TornerixManager.URL_LISTAPAZIENTI), false, 10000, null, null, null));
            foreach (string cf in pazienti)
            {
                Print("GetAnagraficaPaziente " + cf, com.GetAnagraficaPaziente(Medico, cf, null, server.UrlOf(CalreMex.TornerixManager.URL_ANAGRAFICA), false, 10000, null, null, null));
                Print("GetEsenzioniPaziente " + cf, com.GetEsenzioniPaziente(Medico, cf, server.UrlOf(CalreMex.TornerixManager.URL_ESENZIONI), false, 10000, null, null, null));
                Print("GetLibrettoVaccinalePaziente " + cf, com.GetLibrettoVaccinalePaziente(Medico, Medico, cf, server.UrlOf(CalreMex.TornerixManager.URL_VACCINI_SERVIZIO), false, 10000, null, null, null));
            }
            Print("GetAnagraficaPazienteById TX0000102", com.GetAnagraficaPazienteById(Medico, "TX0000102", server.UrlOf(CalreMex.TornerixManager.URL_ANAGRAFICA), false, 10000, null, null, null));
            Print("GetNre AL", com.GetNre(Medico, "AL", null, false, 10000, null, null, null));
            Print("GetNre DM", com.GetNre(Medico, "DM", null, false, 10000, null, null, null));
            foreach (CalreMex.NrePacchetto p in new CalreMex.TornerixManager().GetListaNreAssegnati(Medico, null, false, 10000, null, null, null, false, null, "VerificaPackNRE"))
                Print("NRE assegnato", p.CodRegione + " " + p.CodRagPacchetto + " " + p.IdentificativoPacchetto + " " + p.CodPacchetto + " " + p.PrimoNrePacchetto);
            Print("InviaPatientSummary", com.InviaPatientSummary(Medico, "<ClinicalDocument><recordTarget>" + pazienti[0] + "</recordTarget></ClinicalDocument>", server.UrlOf(CalreMex.TornerixManager.URL_PATSUM), false, 10000, null, null, null));
            CalreMex.HistoryManager history = new CalreMex.HistoryManager(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history.db3"));
            history.Write(Medico, pazienti[0], "GetEsenzioniPaziente", "richiesta", "risposta");
            Print("HistoryManager.Find (oggi)", history.Find(Medico, DateTime.Today, DateTime.Today, null).Count + " voci");
        }
    }
}
