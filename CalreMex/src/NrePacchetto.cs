/*
 * Groups six string values in one object with plain read-write properties and no logic. Nothing
 * checks their format or how they relate, so PrimoNrePacchetto and UltimoNrePacchetto are stored
 * as text and never compared or ordered.
 */
namespace CalreMex
{
    public class NrePacchetto
    {
        /// <summary>
        /// Every field stays null until its property is set, since no constructor assigns them.
        /// </summary>
        private string m_codRegione;
        private string m_codRagPacchetto;
        private string m_identificativoPacchetto;
        private string m_codPacchetto;
        private string m_primoNrePacchetto;
        private string m_ultimoNrePacchetto;

        public string CodRegione
        {
            get { return m_codRegione; }
            set { m_codRegione = value; }
        }

        public string CodRagPacchetto
        {
            get { return m_codRagPacchetto; }
            set { m_codRagPacchetto = value; }
        }

        public string IdentificativoPacchetto
        {
            get { return m_identificativoPacchetto; }
            set { m_identificativoPacchetto = value; }
        }

        public string CodPacchetto
        {
            get { return m_codPacchetto; }
            set { m_codPacchetto = value; }
        }

        public string PrimoNrePacchetto
        {
            get { return m_primoNrePacchetto; }
            set { m_primoNrePacchetto = value; }
        }

        public string UltimoNrePacchetto
        {
            get { return m_ultimoNrePacchetto; }
            set { m_ultimoNrePacchetto = value; }
        }
    }
}
