// Stand-in for the host's contract (Millennium.Millewin.Contract): what the host program offers to
// its plug-ins, the 59bis sender's contract, and Millewin, a plain stand-in for the host that holds
// its options and patients' private ids in memory, as a test or the example fills them.
using System.Collections.Generic;
using Beans;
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
        string GetOpzione(TipoOpzione tipo, string nome);
        string GetIdPrivatoMedTrackPaziente(string partner, string idAssistitoMw);
    }

    public interface I59BisSender
    {
        void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin);
    }

    public class Millewin : IMillewin
    {
        public Dictionary<string, string> Opzioni { get; } = new Dictionary<string, string>();

        /// <summary>Private ids by partner and patient ("partner|idAssistitoMw").</summary>
        public Dictionary<string, string> IdPrivati { get; } = new Dictionary<string, string>();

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
    }
}
