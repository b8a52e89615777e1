// Stand-in for the host's LACN types: a patient of the 59bis activity flows (art. 59bis of the
// national agreement) with the visits, admissions and PPIP services the host recorded.
using System;
using System.Collections.Generic;
using Beans;

namespace LACN
{
    public class Assistito59Bis
    {
        public IdMwPaziente IdMw { get; set; } = new IdMwPaziente();
        public string CodiceFiscale { get; set; }
        public List<Visita> Visite { get; set; } = new List<Visita>();
        public List<Ricovero> Ricoveri { get; set; } = new List<Ricovero>();
        public List<PPIP> Ppips { get; set; } = new List<PPIP>();
    }

    public enum Tipologia
    {
        PrelievoLabAnalisi,
        PsRiacutizzazioniPs,
        RadiologiaRx,
        UltrasuoniEco,
        VisiteSpecialistiche,
        Oss
    }

    public class Visita
    {
        public DateTime DataEffettuazione { get; set; }
        public Tipologia Tipologia { get; set; }
    }

    public class Ricovero
    {
        public DateTime DataEffettuazione { get; set; }
    }

    public class PPIP
    {
        public DateTime DataEffettuazione { get; set; }
        public string Codice { get; set; }
    }
}
