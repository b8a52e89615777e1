// Stand-in for the host's Beans: a professional (the logged-in user or one of the host's records)
// and a patient's host ids.
using System.Collections.Generic;
using Beans.Commons;
using Eu.Dedalus.MilleCommons.Beans.Beans;

namespace Beans
{
    public class User
    {
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string CodiceRegionale { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegione { get; set; }
        public TipoUtente Tipo { get; set; }
        public List<string> TitolariAssociati { get; set; } = new List<string>();
        public IdMwUser IdMw { get; set; }
    }

    public class IdMwPaziente
    {
        public string IdEsa { get; set; }
    }
}
