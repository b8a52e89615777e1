// Stand-in for the host's contract (Millennium.Millewin.Contract): what the host program offers to
// its plug-ins, the 59bis sender's contract, and Millewin, a plain stand-in for the host that holds
// its options, professionals and patients' private ids in memory, as a test or the example fills
// them, and exports prescriptions from the files in Impegnative/ (embedded). Its list of a doctor's
// projects is a licence: it always answers none.
using System.Collections.Generic;
using System.IO;
using Beans;
using Eu.Dedalus.MilleCommons.Beans.Beans;
using LACN;

namespace Millennium.Millewin.Contract
{
    public enum TipoOpzione
    {
        Globale,
        Risorsa
    }

    public interface IMillewin
    {
        User User { get; }
        string GetOpzione(TipoOpzione tipo, string nome);
        string GetIdPrivatoMedTrackPaziente(string partner, string idAssistitoMw);
        List<string> GetListaProgetti(string cfMedico);
        void GeneraXmlImpegnativa(string idAssistitoMw, string idImpegnativaMw, string filePath);
        User GetProfessionista(IdMwUser idMw);
    }

    public interface I59BisSender
    {
        void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin);
    }

    public class Millewin : IMillewin
    {
        public User User { get; set; }

        public Dictionary<string, string> Opzioni { get; } = new Dictionary<string, string>();

        /// <summary>Private ids by partner and patient ("partner|idAssistitoMw").</summary>
        public Dictionary<string, string> IdPrivati { get; } = new Dictionary<string, string>();

        /// <summary>The host's professionals by their host id.</summary>
        public Dictionary<string, User> Professionisti { get; } = new Dictionary<string, User>();

        public string GetOpzione(TipoOpzione tipo, string nome)
        {
            string value;
            return Opzioni.TryGetValue(tipo + "|" + nome, out value) ? value : "";
        }

        public string GetIdPrivatoMedTrackPaziente(string partner, string idAssistitoMw)
        {
            string value;
            if (idAssistitoMw != null && IdPrivati.TryGetValue(partner + "|" + idAssistitoMw, out value))
                return value;
            return "<Eccezioni><Eccezione>Paziente non presente in EsaPartner</Eccezione></Eccezioni>";
        }

        public List<string> GetListaProgetti(string cfMedico)
        {
            return new List<string>();
        }

        /// <summary>Writes the export of that prescription to filePath; nothing for an unknown one.</summary>
        public void GeneraXmlImpegnativa(string idAssistitoMw, string idImpegnativaMw, string filePath)
        {
            using (Stream s = typeof(Millewin).Assembly.GetManifestResourceStream("Stubs.Impegnative." + idImpegnativaMw + ".xml"))
            {
                if (s == null) return;
                using (FileStream f = File.Create(filePath))
                    s.CopyTo(f);
            }
        }

        public User GetProfessionista(IdMwUser idMw)
        {
            User user;
            return Professionisti.TryGetValue(idMw.IdEsa, out user) ? user : null;
        }
    }
}
